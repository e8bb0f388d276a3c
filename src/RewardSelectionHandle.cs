/// <summary>
/// The Story Builder's reward editor for the selected node, one reward a line, as the requirement
/// editor.
/// </summary>
public class RewardSelectionHandle : RequirementSelectorHandle
{
    public void SetUp(RewardHolder holder)
    {
        this.holder = holder;
        Show(holder.Rewards);
    }

    protected override void Add(string item)
    {
        Singleton<StoryBuilderMasterHandle>.Instance.NodeBuilderScene.AddReward(item);
        Show(((RewardHolder)holder).Rewards);
    }

    protected override void Write(string[] list)
    {
        Singleton<StoryBuilderMasterHandle>.Instance.NodeBuilderScene.ChangeReward(list);
    }
}
