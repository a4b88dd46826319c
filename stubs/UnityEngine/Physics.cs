// Stand-in for the Unity engine's physics queries: colliders with their shapes, sphere overlaps and
// raycasts against enabled colliders (layer mask and trigger rule honoured), ignored collision pairs,
// and OnTriggerEnter sent in the physics step when a trigger starts to overlap another collider.
// Rigidbody only holds its values; no dynamics are simulated. LayerMask uses a fixed table of names.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Holds the query options, the hit data and the layer masks, then colliders that work out
    /// their world bounds and closest points from their transforms. Physics filters the live
    /// colliders for overlap, raycast and trigger checks, and keys collider pairs by their two
    /// instance IDs.
    /// </summary>
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public struct LayerMask
    {
        /// <summary>
        /// The layer names are fixed here; in Unity they come from the project's tag and layer
        /// settings.
        /// </summary>
        private static readonly string[] s_layerNames = new string[32];

        static LayerMask()
        {
            s_layerNames[0] = "Default";
            s_layerNames[2] = "Ignore Raycast";
            s_layerNames[8] = "Interactable";
            s_layerNames[9] = "Environment";
            s_layerNames[10] = "NoCol";
        }

        public int value;

        public static int NameToLayer(string layerName)
        {
            return Array.IndexOf(s_layerNames, layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }

        public static implicit operator int(LayerMask mask) { return mask.value; }
        public static implicit operator LayerMask(int value) { return new LayerMask { value = value }; }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public bool isKinematic;
        public bool detectCollisions = true;
    }

    public abstract class Collider : Component
    {
        private bool m_enabled = true;
        public bool isTrigger;

        public bool enabled
        {
            get { return m_enabled; }
            set { m_enabled = value; }
        }

        /// <summary>The rigidbody on this object or the nearest parent.</summary>
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }

        public abstract Bounds bounds { get; }

        /// <summary>The point of the collider nearest to <paramref name="position"/>; the point itself when inside.</summary>
        public abstract Vector3 ClosestPoint(Vector3 position);

        /// <summary>Distance along the ray to the first hit, or a negative value for a miss.</summary>
        internal virtual float Raycast(Vector3 origin, Vector3 direction)
        {
            // Sphere, capsule and mesh colliders use this, so a ray hits them as their world
            // bounding box and not their exact shape, unlike Unity.
            Bounds b = bounds;
            return Physics.RaySlab(origin, direction, b.min, b.max);
        }

        protected static Bounds BoundsOfLocalBox(Transform t, Vector3 center, Vector3 size)
        {
            Bounds b = new Bounds(t.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = center + new Vector3((i & 1) == 0 ? -size.x : size.x, (i & 2) == 0 ? -size.y : size.y, (i & 4) == 0 ? -size.z : size.z) * 0.5f;
                b.Encapsulate(t.TransformPoint(corner));
            }
            return b;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        public override Bounds bounds { get { return BoundsOfLocalBox(transform, center, size); } }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position) - center;
            Vector3 half = size * 0.5f;
            local = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
            return transform.TransformPoint(local + center);
        }

        internal override float Raycast(Vector3 origin, Vector3 direction)
        {
            Vector3 localOrigin = transform.InverseTransformPoint(origin);
            Vector3 localEnd = transform.InverseTransformPoint(origin + direction);
            float t = Physics.RaySlab(localOrigin, localEnd - localOrigin, center - size * 0.5f, center + size * 0.5f);
            return t;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;

        private float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Mathf.Max(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
            }
        }

        public override Bounds bounds
        {
            get { return new Bounds(transform.TransformPoint(center), Vector3.one * (WorldRadius * 2f)); }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = transform.TransformPoint(center);
            Vector3 d = position - c;
            float r = WorldRadius;
            return d.magnitude <= r ? position : c + d.normalized * r;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        public float height = 2f;
        /// <summary>0, 1 or 2 for the X, Y or Z axis.</summary>
        public int direction = 1;

        private void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float axisScale = Math.Abs(s[direction]);
            float otherScale = direction == 0 ? Mathf.Max(Math.Abs(s.y), Math.Abs(s.z)) : direction == 2 ? Mathf.Max(Math.Abs(s.x), Math.Abs(s.y)) : Mathf.Max(Math.Abs(s.x), Math.Abs(s.z));
            r = radius * otherScale;
            float half = Mathf.Max(0f, height * axisScale * 0.5f - r);
            Vector3 c = transform.TransformPoint(center);
            Vector3 worldAxis = transform.TransformDirection(axis);
            a = c - worldAxis * half;
            b = c + worldAxis * half;
        }

        public override Bounds bounds
        {
            get
            {
                Vector3 a, b;
                float r;
                Segment(out a, out b, out r);
                Bounds bb = new Bounds(a, Vector3.one * (2f * r));
                bb.Encapsulate(b + Vector3.one * r);
                bb.Encapsulate(b - Vector3.one * r);
                return bb;
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 a, b;
            float r;
            Segment(out a, out b, out r);
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(position - a, ab) / ab.sqrMagnitude) : 0f;
            Vector3 onAxis = a + ab * t;
            Vector3 d = position - onAxis;
            return d.magnitude <= r ? position : onAxis + d.normalized * r;
        }
    }

    public class MeshCollider : Collider
    {
        public bool convex;

        /// <summary>The stand-in holds no mesh: the collider is the point at its transform.</summary>
        public override Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }

        public override Vector3 ClosestPoint(Vector3 position) { return bounds.ClosestPoint(position); }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        private static readonly HashSet<long> s_ignoredPairs = new HashSet<long>();
        private static HashSet<long> s_triggerContacts = new HashSet<long>();

        internal static void ResetState()
        {
            gravity = new Vector3(0f, -9.81f, 0f);
            s_ignoredPairs.Clear();
            s_triggerContacts.Clear();
        }

        private static long PairKey(Collider a, Collider b)
        {
            long x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x << 32) | y : (y << 32) | x;
        }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) s_ignoredPairs.Add(PairKey(a, b));
            else s_ignoredPairs.Remove(PairKey(a, b));
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) { return s_ignoredPairs.Contains(PairKey(a, b)); }

        private static List<Collider> QueryColliders(int layerMask, QueryTriggerInteraction triggers)
        {
            // UseGlobal counts as Collide here. That matches Unity only while its
            // queriesHitTriggers setting is on, which is its default.
            bool hitTriggers = triggers != QueryTriggerInteraction.Ignore;
            List<Collider> list = new List<Collider>();
            foreach (Collider c in Resources.FindObjectsOfTypeAll<Collider>())
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && !hitTriggers) continue;
                list.Add(c);
            }
            return list;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int count = 0;
            foreach (Collider c in QueryColliders(layerMask, queryTriggerInteraction))
            {
                if (count >= results.Length) break;
                if (Vector3.Distance(c.ClosestPoint(position), position) <= radius) results[count++] = c;
            }
            return count;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 dir = direction.normalized;
            int count = 0;
            foreach (Collider c in QueryColliders(layerMask, queryTriggerInteraction))
            {
                if (count >= results.Length) break;
                // A ray that starts inside a collider hits it at distance 0 here; Unity does not
                // report colliders that contain the ray's origin.
                float t = c.Raycast(origin, dir);
                if (t < 0f || t > maxDistance) continue;
                results[count++] = new RaycastHit { collider = c, distance = t, point = origin + dir * t };
            }
            return count;
        }

        /// <summary>Ray against an axis-aligned box; the entry distance, 0 when starting inside, or -1.</summary>
        internal static float RaySlab(Vector3 origin, Vector3 direction, Vector3 min, Vector3 max)
        {
            float tMin = 0f, tMax = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(direction[i]) < 1e-8f)
                {
                    if (origin[i] < min[i] || origin[i] > max[i]) return -1f;
                    continue;
                }
                float t1 = (min[i] - origin[i]) / direction[i];
                float t2 = (max[i] - origin[i]) / direction[i];
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; }
                tMin = Math.Max(tMin, t1);
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax) return -1f;
            }
            return tMin;
        }

        /// <summary>The physics step: OnTriggerEnter for each trigger pair that started to overlap.</summary>
        internal static void Step()
        {
            List<Collider> all = QueryColliders(~0, QueryTriggerInteraction.Collide);
            HashSet<long> contacts = new HashSet<long>();
            List<KeyValuePair<Collider, Collider>> entered = new List<KeyValuePair<Collider, Collider>>();
            for (int i = 0; i < all.Count; i++)
            {
                for (int j = i + 1; j < all.Count; j++)
                {
                    Collider a = all[i], b = all[j];
                    // Unlike Unity, neither collider needs a rigidbody here, and a pair counts as
                    // touching when their bounding boxes overlap, not their exact shapes.
                    if (!a.isTrigger && !b.isTrigger) continue;
                    if (a.transform.root == b.transform.root || GetIgnoreCollision(a, b)) continue;
                    if (!a.bounds.Intersects(b.bounds)) continue;
                    long key = PairKey(a, b);
                    contacts.Add(key);
                    if (!s_triggerContacts.Contains(key)) entered.Add(new KeyValuePair<Collider, Collider>(a, b));
                }
            }
            s_triggerContacts = contacts;
            // Only OnTriggerEnter is sent here. Unity also sends OnTriggerStay and OnTriggerExit,
            // and OnCollisionEnter for solid pairs.
            foreach (KeyValuePair<Collider, Collider> pair in entered)
            {
                SendTrigger(pair.Key, pair.Value);
                SendTrigger(pair.Value, pair.Key);
            }
        }

        /// <summary>Sends OnTriggerEnter(other) to the collider's object and to its rigidbody's object.</summary>
        private static void SendTrigger(Collider receiver, Collider other)
        {
            if (receiver == null || other == null) return;
            receiver.gameObject.SendMessage("OnTriggerEnter", other);
            Rigidbody rb = receiver.attachedRigidbody;
            if (rb != null && rb.gameObject != receiver.gameObject) rb.gameObject.SendMessage("OnTriggerEnter", other);
        }
    }
}
