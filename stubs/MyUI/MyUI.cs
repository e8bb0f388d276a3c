// Stand-in for the MyUI namespace: EncounterDatabase imports it and uses nothing from it.
namespace MyUI
{
    internal class NamespaceMarker
    {
    }
}
