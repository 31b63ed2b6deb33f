// Stand-in for the engine's rendering, collider and cloth components (UnityEngine): they keep their settings; nothing is drawn or simulated.
using System;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        /// <summary>With no cameras, a renderer on an active object counts as seen.</summary>
        public bool isVisible => gameObject.activeInHierarchy;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;
    }

    public sealed class CapsuleCollider : Collider { }

    public struct ClothSkinningCoefficient
    {
        public float maxDistance;
        public float collisionSphereDistance;
    }

    /// <summary>
    /// Keeps its settings and reports the skinned mesh it sits beside as its simulated surface, unmoved: no
    /// particle ever moves. The engine's own defaults are the starting values.
    /// </summary>
    public sealed class Cloth : Component
    {
        // Arrays are only ever replaced, never changed in place.
        private ClothSkinningCoefficient[] _coefficients = new ClothSkinningCoefficient[0];
        private CapsuleCollider[] _capsules = new CapsuleCollider[0];

        public bool enabled { get; set; } = true;
        public bool useGravity { get; set; } = true;
        public float stretchingStiffness { get; set; } = 1f;
        public float bendingStiffness { get; set; } = 0f;
        public float damping { get; set; } = 0f;
        public float friction { get; set; } = 0.5f;
        public float collisionMassScale { get; set; } = 0f;
        public float worldVelocityScale { get; set; } = 0.5f;
        public float worldAccelerationScale { get; set; } = 1f;
        public bool useTethers { get; set; } = true;
        public float sleepThreshold { get; set; } = 0.1f;
        public float clothSolverFrequency { get; set; } = 120f;

        /// <summary>Get hands a copy, set keeps a copy.</summary>
        public CapsuleCollider[] capsuleColliders { get => (CapsuleCollider[])_capsules.Clone(); set => _capsules = (CapsuleCollider[])value.Clone(); }

        /// <summary>The skinned mesh's current vertices, in local space; empty when there is none.</summary>
        public Vector3[] vertices => Skinned() is Mesh m ? m.vertices : new Vector3[0];
        public Vector3[] normals => Skinned() is Mesh m ? m.normals : new Vector3[0];

        /// <summary>
        /// One per vertex of the skinned mesh, unpinned (maxDistance = float.MaxValue) until set. Get hands a copy; set
        /// keeps a copy and refuses an array of the wrong length.
        /// </summary>
        public ClothSkinningCoefficient[] coefficients
        {
            get => (ClothSkinningCoefficient[])Sized().Clone();
            set
            {
                int n = VertexCount();
                if (value.Length != n) throw new ArgumentException($"Cloth.coefficients needs one entry per vertex: {value.Length} given for {n}.");
                _coefficients = (ClothSkinningCoefficient[])value.Clone();
            }
        }

        private Mesh Skinned()
        {
            SkinnedMeshRenderer smr = GetComponent<SkinnedMeshRenderer>();
            return smr && smr.sharedMesh ? smr.sharedMesh : null;
        }

        private int VertexCount() => Skinned() is Mesh m ? m.vertexCount : 0;

        // Follows the vertex count: kept entries stay, new ones start unpinned.
        private ClothSkinningCoefficient[] Sized()
        {
            int n = VertexCount();
            if (_coefficients.Length == n) return _coefficients;
            var c = new ClothSkinningCoefficient[n];
            for (int i = 0; i < n; i++)
                c[i] = i < _coefficients.Length ? _coefficients[i] : new ClothSkinningCoefficient { maxDistance = float.MaxValue, collisionSphereDistance = 0f };
            return _coefficients = c;
        }
    }
}
