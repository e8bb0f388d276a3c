// Stand-in for the AnimationStates namespace: AnalyticsManager imports it and uses nothing from it.
namespace AnimationStates
{
    internal class NamespaceMarker
    {
    }
}
