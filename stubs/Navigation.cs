// Stand-in for Unity's navigation: the ground plane y = 0 is the whole NavMesh. SamplePosition
// projects onto it; an enabled agent on it walks straight to its destination at `speed`.
// Leaves out: baked meshes, obstacles, areas, path finding around geometry, avoidance, off-mesh links.
using System;

namespace UnityEngine.AI
{
    /// <summary>
    /// NavMesh.SamplePosition ignores areaMask here, while Unity only returns points on the areas
    /// that the mask includes.
    /// </summary>
    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
        public bool hit;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit();
            if (Math.Abs(sourcePosition.y) > maxDistance) return false;
            hit = new NavMeshHit { position = new Vector3(sourcePosition.x, 0f, sourcePosition.z), distance = Math.Abs(sourcePosition.y), hit = true };
            return true;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f;
        public bool isStopped;
        public bool updateRotation = true;
        private Vector3 _destination;
        private bool _hasPath;

        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy && Math.Abs(transform.position.y) < 0.5f;
        public bool hasPath => _hasPath;
        /// <summary>
        /// pathPending is always false in this stub, while Unity's agent reports true while a
        /// requested path is still being computed.
        /// </summary>
        public bool pathPending => false;
        public float remainingDistance => _hasPath ? Flat(_destination - transform.position).magnitude : 0f;

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh)
            {
                Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh.");
                return false;
            }
            _destination = new Vector3(target.x, 0f, target.z);
            _hasPath = true;
            return true;
        }

        internal override void EnabledChanged(bool value) { _hasPath = false; }

        internal override void Tick(float dt)
        {
            if (!_hasPath || isStopped || !isOnNavMesh) return;
            Vector3 to = Flat(_destination - transform.position);
            // The stub moves at full speed from the first tick and never turns the object,
            // whatever updateRotation says; Unity's agent accelerates toward speed and, with
            // updateRotation on, turns to face its path.
            float step = speed * dt;
            if (to.magnitude <= step)
            {
                transform.position = new Vector3(_destination.x, transform.position.y, _destination.z);
                _hasPath = false;
            }
            else transform.position += to.normalized * step;
        }

        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}
