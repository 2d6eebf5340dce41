// Stands in for UnityEngine's physics and rendering components: Physics (no scene, so every query hits
// nothing), RaycastHit, the Collider family with bounds from shape and transform, Rigidbody, Renderer family,
// MeshFilter, Mesh and ParticleSystemForceField.
namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore }

    public struct RaycastHit
    {
        public Collider collider { get; }
        public Vector3 point { get; }
        public Vector3 normal { get; }
    }

    public static class Physics
    {
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) => 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            return false;
        }
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) => 0;
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) => 0;
        /// <summary>
        /// An empty body in this stub, unlike Unity, where it pushes pending Transform changes into
        /// the physics scene.
        /// </summary>
        public static void SyncTransforms() { }
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; }
    }

    public class Collider : Component
    {
        /// <summary>
        /// Read-only and always true in this stub, unlike Unity, where enabled can be set to switch
        /// a collider off.
        /// </summary>
        public bool enabled { get; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);
        // World-space box around the shape's local box.
        public Bounds bounds => World(transform, LocalBounds);
        static Bounds World(Transform t, Bounds local)
        {
            Matrix4x4 m = t.localToWorldMatrix;
            Vector3 min = local.min, max = local.max;
            var b = new Bounds(m.MultiplyPoint3x4(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
            return b;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; }
        public float radius { get; set; } = 0.5f;
        /// <summary>
        /// Unity sizes a sphere's bounds from its largest scale axis, but here the box corners go
        /// through the full matrix, so a rotated sphere gets a wider box.
        /// </summary>
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * (radius * 2f));
    }

    // Nothing here makes capsule or mesh colliders or meshes; the plug-in only tests for them.
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; }
        public float radius { get; }
        public float height { get; }
        public int direction { get; }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; } = true;
        public Material sharedMaterial { get; }
        // Nothing here makes meshes: a renderer's bounds are the point at its position.
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; }
    }

    public class ParticleSystemForceField : Behaviour
    {
        public float endRange { get; set; } = 5f;
    }
}
