// Stand-in for the DynamicMusic namespace: EncounterDatabase imports it and uses nothing from it.
namespace DynamicMusic
{
    internal class NamespaceMarker
    {
    }
}
