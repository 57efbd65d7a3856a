// Stand-in for the Unity engine's rendering components and settings (UnityEngine, UnityEngine.Rendering):
// renderers whose world bounds come from their meshes, CPU skinning for SkinnedMeshRenderer, Camera with
// a real perspective projection (Render draws nothing), Light, LineRenderer, LODGroup, AudioSource (no
// sound device), GL (no-op) and the static render, quality and graphics settings.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    /// <summary>The built-in pipeline: no render pipeline asset.</summary>
    public static class GraphicsSettings
    {
        public static RenderPipelineAsset renderPipelineAsset { get; set; }
    }
}

namespace UnityEngine
{
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static Material skybox { get; set; }
    }

    public static class QualitySettings
    {
        /// <summary>
        /// Settable in this stub. In Unity this property is read-only, and the color space comes
        /// from the player settings.
        /// </summary>
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Gamma;
    }

    /// <summary>Nothing is drawn here, so the immediate-mode calls do nothing.</summary>
    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }

    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials = new Material[0];
        [NonSerialized] private List<Material> m_Instances;

        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        /// <summary>
        /// In this stub, this only checks that the renderer is enabled and its object is active in
        /// the hierarchy. Unity reports whether any camera currently sees the renderer, including
        /// shadow casting, so an enabled renderer outside every view is not visible there.
        /// </summary>
        public bool isVisible => m_Enabled && gameObject != null && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        /// <summary>
        /// Fixed at false in this stub. Unity reports true for a renderer combined by static
        /// batching.
        /// </summary>
        public bool isPartOfStaticBatch => false;
        public int subMeshStartIndex => 0;

        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }
        /// <summary>Reading gives a copy of the slots and writing stores a copy.</summary>
        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = (Material[])(value ?? new Material[0]).Clone(); }
        }
        /// <summary>The first read gives this renderer its own copy of the shared material, kept in its slot.</summary>
        public Material material { get { return Own(0); } set { sharedMaterial = value; } }
        public Material[] materials
        {
            get { for (int i = 0; i < m_Materials.Length; i++) Own(i); return sharedMaterials; }
            set { sharedMaterials = value; }
        }
        private Material Own(int i)
        {
            if (i >= m_Materials.Length || m_Materials[i] == null) return null;
            if (m_Instances == null) m_Instances = new List<Material>();
            if (!m_Instances.Any(m => ReferenceEquals(m, m_Materials[i])))
            {
                var copy = new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" };
                m_Instances.Add(copy);
                m_Materials[i] = copy;
            }
            return m_Materials[i];
        }

        /// <summary>The world-space box around what the renderer draws.</summary>
        public Bounds bounds => WorldBounds();
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        /// <summary>The axis-aligned box around the eight corners of b taken through m.</summary>
        internal static Bounds Through(Bounds b, Matrix4x4 m)
        {
            Vector3 e = b.extents;
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
                corners[i] = m.MultiplyPoint3x4(b.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
            return Enclose(corners);
        }
        internal static Bounds Enclose(IList<Vector3> points)
        {
            Vector3 lo = points[0], hi = points[0];
            foreach (var p in points) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
            return new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds WorldBounds()
        {
            var mf = GetComponent<MeshFilter>();
            return mf != null && mf.sharedMesh != null ? Through(mf.sharedMesh.bounds, transform.localToWorldMatrix) : base.WorldBounds();
        }
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;
        [NonSerialized] private bool m_Own;

        public Mesh sharedMesh { get { return m_Mesh; } set { m_Mesh = value; m_Own = false; } }
        /// <summary>The first read gives this filter its own copy of the shared mesh.</summary>
        public Mesh mesh
        {
            get
            {
                if (m_Mesh != null && !m_Own)
                {
                    var copy = Instantiate(m_Mesh);
                    copy.name = m_Mesh.name + " Instance";
                    m_Mesh = copy;
                    m_Own = true;
                }
                return m_Mesh;
            }
            set { sharedMesh = value; }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Mesh m_Mesh;
        [SerializeField] private Transform[] m_Bones = new Transform[0];
        [SerializeField] private Transform m_RootBone;
        [SerializeField] private Bounds m_AABB;
        [SerializeField] private bool m_HasAABB;

        public Mesh sharedMesh { get { return m_Mesh; } set { m_Mesh = value; } }
        public Transform[] bones { get { return (Transform[])m_Bones.Clone(); } set { m_Bones = (Transform[])(value ?? new Transform[0]).Clone(); } }
        public Transform rootBone { get { return m_RootBone; } set { m_RootBone = value; } }
        public bool updateWhenOffscreen { get; set; }
        /// <summary>The box around the skinned mesh in the root bone's space; the mesh's own bounds until set.</summary>
        public Bounds localBounds
        {
            get { return m_HasAABB ? m_AABB : (m_Mesh != null ? m_Mesh.bounds : default(Bounds)); }
            set { m_AABB = value; m_HasAABB = true; }
        }

        /// <summary>From the set local bounds through the root bone; otherwise around the skinned vertices.</summary>
        internal override Bounds WorldBounds()
        {
            if (m_Mesh == null) return base.WorldBounds();
            if (m_HasAABB && !updateWhenOffscreen) return Through(m_AABB, (m_RootBone != null ? m_RootBone : transform).localToWorldMatrix);
            Vector3[] n;
            var v = Skin(out n);
            return v.Length > 0 ? Enclose(v) : base.WorldBounds();
        }

        /// <summary>The current pose of the mesh, in the renderer's position and rotation but not its scale,
        /// as the engine bakes by default.</summary>
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (m_Mesh == null) { mesh.triangles = new int[0]; mesh.vertices = new Vector3[0]; return; }
            Vector3[] n;
            var v = Skin(out n);
            Matrix4x4 inv = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            for (int i = 0; i < v.Length; i++) v[i] = inv.MultiplyPoint3x4(v[i]);
            for (int i = 0; i < n.Length; i++) n[i] = inv.MultiplyVector(n[i]).normalized;
            mesh.Bake(m_Mesh, v, n);
        }

        /// <summary>World positions and normals: each vertex through the weighted sum of bone x bindpose
        /// matrices; a mesh without weights or bones follows the renderer's transform.</summary>
        private Vector3[] Skin(out Vector3[] normals)
        {
            Vector3[] v = m_Mesh.vertices, n = m_Mesh.normals;
            BoneWeight[] w = m_Mesh.boneWeights;
            Matrix4x4[] bind = m_Mesh.bindposes;
            Matrix4x4 rigid = transform.localToWorldMatrix;
            var mats = new Matrix4x4[m_Bones.Length];
            for (int i = 0; i < mats.Length; i++)
                mats[i] = m_Bones[i] != null && i < bind.Length ? m_Bones[i].localToWorldMatrix * bind[i] : rigid;
            bool skinned = mats.Length > 0 && w.Length == v.Length;
            for (int i = 0; i < v.Length; i++)
            {
                Matrix4x4 m = skinned ? Blend(mats, w[i]) : rigid;
                v[i] = m.MultiplyPoint3x4(v[i]);
                if (n.Length == v.Length) n[i] = m.MultiplyVector(n[i]).normalized;
            }
            normals = n.Length == v.Length ? n : new Vector3[0];
            return v;
        }
        private static Matrix4x4 Blend(Matrix4x4[] m, BoneWeight w)
        {
            var r = new Matrix4x4();
            Add(ref r, m, w.boneIndex0, w.weight0);
            Add(ref r, m, w.boneIndex1, w.weight1);
            Add(ref r, m, w.boneIndex2, w.weight2);
            Add(ref r, m, w.boneIndex3, w.weight3);
            return r;
        }
        private static void Add(ref Matrix4x4 r, Matrix4x4[] m, int bone, float weight)
        {
            if (weight == 0f || bone < 0 || bone >= m.Length) return;
            for (int k = 0; k < 16; k++) r[k] += m[bone][k] * weight;
        }
    }

    public class LineRenderer : Renderer
    {
        [SerializeField] private Vector3[] m_Positions = { Vector3.zero, Vector3.forward };
        [SerializeField] private AnimationCurve m_WidthCurve = new AnimationCurve(new Keyframe(0f, 1f));

        public int positionCount
        {
            get { return m_Positions.Length; }
            set { Array.Resize(ref m_Positions, Math.Max(0, value)); }
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            m_Positions[index] = position;
        }
        public Vector3 GetPosition(int index)
        {
            if (index < 0 || index >= m_Positions.Length) { Debug.LogError("LineRenderer.GetPosition index out of bounds!"); return Vector3.zero; }
            return m_Positions[index];
        }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        /// <summary>Reading gives a copy of the curve; writing stores a copy.</summary>
        public AnimationCurve widthCurve
        {
            get { return new AnimationCurve(m_WidthCurve.keys); }
            set { m_WidthCurve = new AnimationCurve(value != null ? value.keys : new[] { new Keyframe(0f, 1f) }); }
        }
        public Color startColor { get; set; } = Color.white;

        internal override Bounds WorldBounds()
        {
            if (m_Positions.Length == 0) return base.WorldBounds();
            Matrix4x4 m = useWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix;
            return Enclose(m_Positions.Select(p => m.MultiplyPoint3x4(p)).ToArray());
        }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        // Kept as a list of arrays so a copy of the object points at its own renderers.
        [SerializeField] private float[] m_Heights = new float[0];
        [SerializeField] private List<Renderer[]> m_Renderers = new List<Renderer[]>();

        public LOD[] GetLODs() => m_Heights.Select((h, i) => new LOD(h, (Renderer[])m_Renderers[i].Clone())).ToArray();
        public void SetLODs(LOD[] lods)
        {
            m_Heights = lods.Select(l => l.screenRelativeTransitionHeight).ToArray();
            m_Renderers = lods.Select(l => (Renderer[])(l.renderers ?? new Renderer[0]).Clone()).ToList();
        }
    }

    public class Camera : Behaviour
    {
        [SerializeField] private float m_Aspect;

        /// <summary>The first enabled camera on an active object tagged "MainCamera", or null.</summary>
        public static Camera main => LiveOf<Camera>().Where(c => c.isActiveAndEnabled && c.gameObject.tag == "MainCamera").OrderBy(c => c.m_id).FirstOrDefault();

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0f);
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        /// <summary>
        /// This stub always resolves UsePlayerSettings to Forward. Unity takes the path from the
        /// player or graphics settings, which can be deferred, and falls back when the hardware
        /// lacks support.
        /// </summary>
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;

        private int PixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        private int PixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        /// <summary>Width over height of the target (the screen unless a texture is set), until set.</summary>
        public float aspect { get { return m_Aspect > 0f ? m_Aspect : (float)PixelWidth / PixelHeight; } set { m_Aspect = value; } }

        /// <summary>Nothing is drawn here.</summary>
        public void Render() { }

        /// <summary>x, y in 0..1 across the view, z the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(0.5f + 0.5f * p.x / (p.z * t * aspect), 0.5f + 0.5f * p.y / (p.z * t), p.z);
        }
        /// <summary>The ray from the near plane through the viewport point.</summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 d = transform.rotation * new Vector3((position.x * 2f - 1f) * t * aspect, (position.y * 2f - 1f) * t, 1f);
            return new Ray(transform.position + d * nearClipPlane, d);
        }
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(new Vector3(position.x / PixelWidth, position.y / PixelHeight, position.z));
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    /// <summary>No sound device: sources exist and can be switched, nothing is heard.</summary>
    public class AudioSource : Behaviour
    {
        /// <summary>
        /// Empty in this stub. Unity creates a temporary object with an AudioSource at the
        /// position, plays the clip at that volume, and destroys the object when the clip ends.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
    }
}
