// Stand-in for the ZoneTimeless.Pools namespace: MapGenerator imports it and uses nothing from it.
namespace ZoneTimeless.Pools
{
    internal class NamespaceMarker
    {
    }
}
