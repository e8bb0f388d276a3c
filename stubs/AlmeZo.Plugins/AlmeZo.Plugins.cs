// Stand-in for the AlmeZo.Plugins namespace: BattleUIManager, HistoryHandle and ParseHandle import it
// and use nothing from it.
namespace AlmeZo.Plugins
{
    internal class NamespaceMarker
    {
    }
}
