// Stand-in for the btm2d namespace: ConditionManager imports it and uses nothing from it.
namespace btm2d
{
    internal class NamespaceMarker
    {
    }
}
