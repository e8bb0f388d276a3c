// The toolkit's namespaces that MapGenerator imports; its singleton, pool, extension and Google2u
// helpers live in the global namespace (Singleton, ObjectPoolExtensions, MyExtensions).
namespace ManyTools.Singleton
{
    internal class NamespaceMarker
    {
    }
}

namespace ManyTools.ObjectPool
{
    internal class NamespaceMarker
    {
    }
}

namespace ManyTools.Extensions
{
    internal class NamespaceMarker
    {
    }
}

namespace ManyTools.Google2u
{
    internal class NamespaceMarker
    {
    }
}
