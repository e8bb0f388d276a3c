// Stand-in for the Unity engine: physics in its plainest working form. Rigidbodies move by their
// velocity each frame (Rigidbody2D also falls by gravityScale); a NavMeshAgent moves straight toward
// its destination at its speed. No collision detection.

namespace UnityEngine
{
    public class Collider : Behaviour
    {
    }

    public class SphereCollider : Collider
    {
    }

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
        public float mass = 1;

        public void AddForce(float x, float y, float z)
        {
            velocity += new Vector3(x, y, z) * (Time.deltaTime / mass);
        }

        void FixedUpdate()
        {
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

    public enum ObstacleAvoidanceType { NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance, GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance }

    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f;
        public bool autoBraking = true;
        public ObstacleAvoidanceType obstacleAvoidanceType;
        public Vector3 velocity;
        Vector3 target;
        bool stopped;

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
