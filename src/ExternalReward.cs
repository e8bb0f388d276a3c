/// <summary>
/// Reward holder adding one flag, ActivateEachTime, to inherited tag, rewards and requirements.
/// </summary>
public class ExternalReward : RewardHolder
{
    public bool ActivateEachTime;


}
