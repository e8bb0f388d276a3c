/*
 * Abstract base adding a tag and reward strings, which start as an empty array.
 */
using System.Xml.Serialization;

public abstract class RewardHolder : RequirementHolder
{

public string Tag;

    public string[] Rewards = new string[0];
}
