// Stand-in for the Unity engine: physics in its plainest working form. Rigidbodies move by their
// velocity each frame, slowed by drag (Rigidbody2D also falls by gravityScale); a NavMeshAgent moves
// straight toward its destination at its speed. Colliders are spheres: after FixedUpdate each frame,
// live colliders that overlap (one of them with a Rigidbody on it or above it) get OnCollisionEnter /
// OnTriggerEnter (a trigger in the pair) once when they meet and the Exit message when they part,
// sent to the collider's object and its Rigidbody's. No forces push them apart.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Behaviour
    {
        public bool isTrigger;

        public Rigidbody attachedRigidbody
        {
            get { return GetComponentInParent<Rigidbody>(); }
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
    }

    internal static class Collisions
    {
        static HashSet<KeyValuePair<SphereCollider, SphereCollider>> contacts = new HashSet<KeyValuePair<SphereCollider, SphereCollider>>();

        internal static void Reset()
        {
            contacts.Clear();
        }

        internal static void Step()
        {
            var live = Engine.components.OfType<SphereCollider>().Where(Engine.Live)
                .Select(c => new { c, body = c.attachedRigidbody, at = c.transform.position + c.center }).ToList();
            var now = new HashSet<KeyValuePair<SphereCollider, SphereCollider>>();
            for (int i = 0; i < live.Count; i++)
            {
                var a = live[i];
                if (a.body == null)
                    continue;
                for (int j = 0; j < live.Count; j++)
                {
                    var b = live[j];
                    float reach = a.c.radius + b.c.radius;
                    // A pair of two bodies is seen from its first one.
                    if (a.body != b.body && (b.body == null || i < j) && (a.at - b.at).sqrMagnitude < reach * reach)
                        now.Add(i < j ? new KeyValuePair<SphereCollider, SphereCollider>(a.c, b.c) : new KeyValuePair<SphereCollider, SphereCollider>(b.c, a.c));
                }
            }
            foreach (var pair in now.Where(p => !contacts.Contains(p)).ToList())
                Send(pair, "Enter");
            foreach (var pair in contacts.Where(p => !now.Contains(p) && p.Key.isActiveAndEnabled && p.Value.isActiveAndEnabled).ToList())
                Send(pair, "Exit");
            contacts = now;
        }

        static void Send(KeyValuePair<SphereCollider, SphereCollider> pair, string when)
        {
            bool trigger = pair.Key.isTrigger || pair.Value.isTrigger;
            Send(pair.Key, pair.Value, trigger, when);
            Send(pair.Value, pair.Key, trigger, when);
        }

        static void Send(Collider self, Collider other, bool trigger, string when)
        {
            object arg = trigger ? (object)other : new Collision { collider = other };
            string message = (trigger ? "OnTrigger" : "OnCollision") + when;
            var body = self.attachedRigidbody;
            self.gameObject.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
            if (body != null && body.gameObject != self.gameObject)
                body.gameObject.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
        }
    }

    /// <summary>
    /// Unity's 2D colliders raise OnCollisionEnter2D and OnTriggerEnter2D; these never collide, as
    /// Collisions.Step only handles SphereCollider.
    /// </summary>
    public class Collider2D : Behaviour
    {
    }

    public class BoxCollider2D : Collider2D
    {
    }

    public class Collision
    {
        public Collider collider;

        public GameObject gameObject
        {
            get { return collider.gameObject; }
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public float drag;

        /// <summary>
        /// Unity divides the force by the body's mass and applies it at the physics step; this stub
        /// has no mass and adds x, y, z times Time.deltaTime to the velocity at once.
        /// </summary>
        public void AddForce(float x, float y, float z)
        {
            velocity += new Vector3(x, y, z) * Time.deltaTime;
        }

        /// <summary>
        /// No gravity is applied here, while a Unity Rigidbody falls under gravity by default.
        /// </summary>
        void FixedUpdate()
        {
            velocity *= 1 / (1 + drag * Time.deltaTime);
            transform.position += velocity * Time.deltaTime;
        }
    }

    public class Rigidbody2D : Component
    {
        public Vector2 velocity;
        public float gravityScale = 1;

        void FixedUpdate()
        {
            velocity += new Vector2(0, -9.81f) * (gravityScale * Time.deltaTime);
            transform.position += (Vector3)(velocity * Time.deltaTime);
        }
    }

    public enum ObstacleAvoidanceType { NoObstacleAvoidance, GoodQualityObstacleAvoidance }

    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f;
        public bool autoBraking = true;
        public ObstacleAvoidanceType obstacleAvoidanceType;
        public Vector3 velocity;
        Vector3 target;
        bool stopped;

        /// <summary>
        /// These are fixed values in this stub; Unity gives false off a baked NavMesh and true
        /// while a path is still being computed.
        /// </summary>
        public bool isOnNavMesh { get { return true; } }
        public bool pathPending { get { return false; } }
        public bool hasPath { get; private set; }
        public float remainingDistance { get { return hasPath ? (target - transform.position).magnitude : 0; } }

        public Vector3 destination
        {
            get { return target; }
            set { SetDestination(value); }
        }

        public bool SetDestination(Vector3 t)
        {
            target = t;
            hasPath = true;
            return true;
        }

        public void Stop()
        {
            stopped = true;
        }

        public void Resume()
        {
            stopped = false;
        }

        /// <summary>
        /// Moves in a straight line at full speed and never reads autoBraking, unlike Unity's
        /// agent, which accelerates and brakes.
        /// </summary>
        void Update()
        {
            if (!hasPath || stopped)
                return;
            var from = transform.position;
            transform.position = Vector3.MoveTowards(from, target, speed * Time.deltaTime);
            velocity = Time.deltaTime > 0 ? (transform.position - from) / Time.deltaTime : Vector3.zero;
            if (transform.position == target)
            {
                hasPath = false;
                velocity = Vector3.zero;
            }
        }
    }
}
