// The maker's own toolkit namespaces. MapGenerator imports them; its singleton, pool, extension and
// Google2u helpers live in the global namespace (Singleton, ObjectPoolExtensions, MyExtensions), so
// each namespace only holds a marker that makes it exist.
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
