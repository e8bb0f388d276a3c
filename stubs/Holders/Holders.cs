// Stand-in for the Holders namespace: StoryBuilderHandle imports it and uses nothing from it.
namespace Holders
{
    internal class NamespaceMarker
    {
    }
}
