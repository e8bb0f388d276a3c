// Stand-in for the Unity engine: inspector attributes (inert, but SerializeField and
// HideInInspector steer SceneData).
using System;

namespace UnityEngine
{
    public class HideInInspector : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    public class AddComponentMenu : Attribute
    {
        public AddComponentMenu(string menuName)
        {
        }
    }
}

// The game only imports these namespaces. A namespace exists in another assembly only if it holds a
// type, so each holds an internal marker.
namespace UnityEngine.SceneManagement
{
    internal class NamespaceMarker
    {
    }
}

namespace UnityEngine.EventSystems
{
    internal class NamespaceMarker
    {
    }
}
