// Stand-in for the Unity engine: UnityEngine.Object. Names, Unity's "fake null" (a destroyed object
// equals null), Destroy deferred to the end of the frame, Instantiate and object search.
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private string objectName = "";
        internal bool destroyed;
        // The Resources path an asset was loaded from (written back by SaveState).
        internal string resourcePath;

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value; }
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed;
            bool bNull = (object)b == null || b.destroyed;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return o != null;
        }

        public override bool Equals(object other)
        {
            return base.Equals(other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        /// <summary>Queued; the object goes at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj != null && !Engine.destroyQueue.Contains(obj))
                Engine.destroyQueue.Add(obj);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Engine.Clone(original);
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return FindObjectsOfType<T>().FirstOrDefault();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Engine.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
        }

        /// <summary>The root of the target's hierarchy survives scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            Engine.Root(target as GameObject ?? ((Component)target).gameObject).persistent = true;
        }

        internal Object MemberwiseCopy()
        {
            var copy = (Object)MemberwiseClone();
            copy.resourcePath = null;
            return copy;
        }
    }
}
