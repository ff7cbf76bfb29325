// Stand-in for Unity's physics: colliders are world-space axis-aligned boxes (a capsule is its
// bounding box; rotation is ignored), queries (OverlapSphere, Raycast, RaycastAll, SphereCast) are
// computed from the live colliders, OnTriggerEnter fires when a collider starts to overlap a
// trigger, a non-kinematic Rigidbody falls under gravity and stops on the ground (y = 0), and
// CharacterController.Move moves its object. Leaves out: collision response, joints, friction,
// rotation, continuous detection, OnCollision/OnTriggerStay/Exit messages.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public enum RigidbodyConstraints { None = 0, FreezeRotation = 112 }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public abstract class Collider : Component
    {
        [SerializeField] private bool _enabled = true;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isTrigger;

        /// <summary>The world-space box this collider stands for.</summary>
        public abstract Bounds bounds { get; }

        internal bool InWorld => !destroyed && _enabled && gameObject.activeInHierarchy;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public override Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return new Bounds(transform.TransformPoint(center), new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)));
            }
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public override Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                float r = radius * Math.Max(Math.Abs(s.x), Math.Abs(s.z));
                float h = Math.Max(height * Math.Abs(s.y), 2f * r);
                return new Bounds(transform.TransformPoint(center), new Vector3(2f * r, h, 2f * r));
            }
        }
    }

    public class CharacterController : CapsuleCollider
    {
        public CharacterController() { center = new Vector3(0f, 1f, 0f); }
        /// <summary>
        /// Move here adds motion with no collision or sliding and returns nothing, while Unity's
        /// Move stops at colliders and returns CollisionFlags.
        /// </summary>
        public void Move(Vector3 motion) { transform.position += motion; }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
        public Vector3 linearVelocity;
        public RigidbodyConstraints constraints;

        internal override void Tick(float dt)
        {
            // Gravity ends at an implied floor at y = 0, whatever colliders exist, and constraints
            // are never read; Unity has no floor that is not a collider.
            if (isKinematic) return;
            if (useGravity) linearVelocity += Physics.gravity * dt;
            Vector3 p = transform.position + linearVelocity * dt;
            if (p.y <= 0f && linearVelocity.y <= 0f)
            {
                p.y = 0f;
                linearVelocity = Vector3.zero;
            }
            transform.position = p;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        private static HashSet<(Collider, Collider)> _touching = new HashSet<(Collider, Collider)>();

        private static List<Collider> _colliders = new List<Collider>();
        private static int _version = -1;

        private static IEnumerable<Collider> World
        {
            get
            {
                if (_version != Engine.LiveVersion)
                {
                    _colliders = Engine.Live.OfType<Collider>().ToList();
                    _version = Engine.LiveVersion;
                }
                return _colliders.Where(c => c.InWorld);
            }
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius) =>
            World.Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = Cast(origin, direction, 0f, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal).FirstOrDefault();
            return hitInfo.collider != null;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query) =>
            Cast(origin, direction, 0f, maxDistance, layerMask, query).ToArray();

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = Cast(origin, direction, radius, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal).FirstOrDefault();
            return hitInfo.collider != null;
        }

        /// <summary>Hits nearest first; a collider already holding the origin is not hit.</summary>
        private static IEnumerable<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            Vector3 dir = direction.normalized;
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider c in World)
            {
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && query == QueryTriggerInteraction.Ignore) continue;
                Bounds b = c.bounds;
                b.size += Vector3.one * (2f * radius);
                if (b.Contains(origin) || !Enter(b, origin, dir, out float t, out Vector3 normal) || t > maxDistance) continue;
                hits.Add(new RaycastHit { point = origin + dir * t - normal * radius, normal = normal, distance = t, collider = c });
            }
            return hits.OrderBy(h => h.distance);
        }

        private static bool Enter(Bounds b, Vector3 o, Vector3 d, out float tEnter, out Vector3 normal)
        {
            tEnter = 0f;
            normal = Vector3.zero;
            float tExit = float.MaxValue;
            float[] oo = { o.x, o.y, o.z }, dd = { d.x, d.y, d.z }, mn = { b.min.x, b.min.y, b.min.z }, mx = { b.max.x, b.max.y, b.max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dd[i]) < 1e-8f)
                {
                    if (oo[i] < mn[i] || oo[i] > mx[i]) return false;
                    continue;
                }
                float t1 = (mn[i] - oo[i]) / dd[i], t2 = (mx[i] - oo[i]) / dd[i];
                float sign = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1f; }
                if (t1 > tEnter)
                {
                    tEnter = t1;
                    normal = new Vector3(i == 0 ? sign : 0f, i == 1 ? sign : 0f, i == 2 ? sign : 0f);
                }
                tExit = Math.Min(tExit, t2);
                if (tEnter > tExit) return false;
            }
            return normal != Vector3.zero;
        }

        /// <summary>OnTriggerEnter(other) on the trigger's behaviours when an overlap starts.</summary>
        internal static void DetectTriggers()
        {
            Collider[] all = World.ToArray();
            HashSet<(Collider, Collider)> now = new HashSet<(Collider, Collider)>();
            foreach (Collider trigger in all.Where(c => c.isTrigger))
            {
                Bounds tb = trigger.bounds;
                foreach (Collider other in all)
                {
                    if (other.gameObject == trigger.gameObject || !tb.Intersects(other.bounds)) continue;
                    now.Add((trigger, other));
                    if (_touching.Contains((trigger, other))) continue;
                    foreach (MonoBehaviour mb in trigger.gameObject.components.OfType<MonoBehaviour>().ToArray())
                        if (mb.isActiveAndEnabled) Engine.Send(mb, "OnTriggerEnter", other);
                }
            }
            _touching = now;
        }
    }
}
