// Stands in for the engine's rendering side: Camera, Renderer, Material, Shader, Light, LODGroup, layers, quality, device, screen and frame timing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Direct3D11 = 2, Vulkan = 21, Direct3D12 = 18 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
}

namespace UnityEngine
{
    public enum LightShadows { None, Hard, Soft }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender, onPostRender;
        internal static IEnumerable<Camera> all => FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.enabled);
        public float farClipPlane = 1000f;
        /// <summary>The first enabled camera on an active MainCamera-tagged object, else the first enabled camera.</summary>
        public static Camera main
        {
            get => all.FirstOrDefault(c => c.CompareTag("MainCamera")) ?? all.FirstOrDefault();
        }
        /// <summary>One frame's camera steps: the three events, in the engine's order.</summary>
        internal void Render() { FireOnPreCull(this); FireOnPreRender(this); FireOnPostRender(this); }
        [MethodImpl(MethodImplOptions.NoInlining)] static void FireOnPreCull(Camera cam) => onPreCull?.Invoke(cam);
        [MethodImpl(MethodImplOptions.NoInlining)] static void FireOnPreRender(Camera cam) => onPreRender?.Invoke(cam);
        [MethodImpl(MethodImplOptions.NoInlining)] static void FireOnPostRender(Camera cam) => onPostRender?.Invoke(cam);
    }

    /// <summary>Render-thread plug-in events: the callback runs at once, on the calling thread.</summary>
    public static class GL
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void RenderEvent(int eventId);
        public static void IssuePluginEvent(IntPtr callback, int eventID)
        {
            if (callback != IntPtr.Zero) Marshal.GetDelegateForFunctionPointer<RenderEvent>(callback)(eventID);
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal static readonly Dictionary<int, Texture> globals = new Dictionary<int, Texture>();
        public static int warmups;
        /// <summary>
        /// An unknown name makes and keeps a new shader here, so this never gives null, unlike
        /// Unity, which returns null when no shader has that name.
        /// </summary>
        public static Shader Find(string name) => byName.TryGetValue(name, out var s) ? s : byName[name] = new Shader { name = name };
        public static int PropertyToID(string n) => ids.TryGetValue(n, out var i) ? i : ids[n] = ids.Count + 1;
        public static void SetGlobalTexture(int id, Texture t) => globals[id] = t;
        public static Texture GetGlobalTexture(int id) => globals.TryGetValue(id, out var t) ? t : null;
        /// <summary>Nothing to compile here; counts the calls.</summary>
        public static void WarmupAllShaders() => warmups++;
    }

    public class Material : Object
    {
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        int queue = -1;
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
        /// <summary>-1 means the shader's own queue, geometry (2000) here.</summary>
        public int renderQueue { get => queue < 0 ? 2000 : queue; set => queue = value; }
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        public void SetTexture(string name, Texture t) => textures[name] = t;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
        /// <summary>
        /// Only tags set through SetOverrideTag are seen here and searchFallbacks is ignored, while
        /// Unity also reads the tags the shader itself declares.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => tags.TryGetValue(tag, out var v) ? v : defaultValue;
    }

    /// <summary>
    /// Carries no property values here, unlike Unity's block, and a renderer only records whether
    /// one was assigned.
    /// </summary>
    public class MaterialPropertyBlock { }

    public class Renderer : Component
    {
        MaterialPropertyBlock block;
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = sharedMaterials.Length > 0 ? sharedMaterials.Select((m, i) => i == 0 ? value : m).ToArray() : new[] { value };
        }
        public void SetPropertyBlock(MaterialPropertyBlock b) => block = b;
        public bool HasPropertyBlock() => block != null;
        internal virtual Mesh DrawnMesh => GetComponent<MeshFilter>()?.sharedMesh;
        /// <summary>World box of the drawn mesh; a renderer with no mesh sits as a point at its position.</summary>
        public Bounds bounds
        {
            get { var m = DrawnMesh; return m != null ? m.bounds.Transformed(transform.localToWorldMatrix) : new Bounds(transform.position, Vector3.zero); }
        }
        /// <summary>Drawn by some camera: on, in an active object, and within an enabled camera's far plane.</summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy && !StandInLoop.Server
            && Camera.all.Any(c => Vector3.Distance(c.transform.position, bounds.center) <= c.farClipPlane);
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Mesh DrawnMesh => sharedMesh;
    }

    public class Light : Behaviour
    {
        float[] cull = new float[32];
        public LightShadows shadows { get; set; }
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        /// <summary>Like the engine, reads and writes go through copies.</summary>
        public float[] layerShadowCullDistances { get => (float[])cull.Clone(); set => cull = (float[])value.Clone(); }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
    }

    public class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        public bool enabled { get; set; } = true;
        public float size { get; set; } = 1f;
        public int lodCount => lods.Length;
        public LOD[] GetLODs() => (LOD[])lods.Clone();
        public void SetLODs(LOD[] l) => lods = (LOD[])l.Clone();
        /// <summary>Size becomes the largest side of the box around all its renderers, in the group's own scale.</summary>
        public void RecalculateBounds()
        {
            var rs = lods.SelectMany(l => l.renderers ?? new Renderer[0]).Where(r => r != null).ToList();
            if (rs.Count == 0) return;
            var b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            var s = transform.lossyScale;
            size = Mathf.Max(b.size.x, b.size.y, b.size.z) / Mathf.Max(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
        }
    }

    /// <summary>Layer names by number; the game's own layers are named by the game.</summary>
    public static class LayerMask
    {
        public static readonly string[] names = new string[32];
        static LayerMask()
        {
            names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI";
            names[8] = "piece"; names[9] = "piece_nonsolid";
        }
        public static int NameToLayer(string n) => Array.IndexOf(names, n);
        public static string LayerToName(int i) => names[i] ?? "";
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
        public static float shadowDistance { get; set; } = 150f;
        public static bool streamingMipmapsActive { get; set; }
        public static bool streamingMipmapsAddAllCameras { get; set; } = true;
        public static float streamingMipmapsMemoryBudget { get; set; } = 512f;
    }

    /// <summary>Device facts: a plain machine with no GPU vendor; a dedicated server has no device.</summary>
    public static class SystemInfo
    {
        static GraphicsDeviceType device = GraphicsDeviceType.Direct3D11;
        public static GraphicsDeviceType graphicsDeviceType { get => StandInLoop.Server ? GraphicsDeviceType.Null : device; set => device = value; }
        public static int graphicsDeviceVendorID { get; set; }
        public static int graphicsMemorySize { get; set; } = 4096;
        public static int systemMemorySize { get; set; } = 16384;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        /// <summary>
        /// This is the process's working directory here, while in Unity it points at the game's
        /// data folder, or the Assets folder in the editor.
        /// </summary>
        public static string dataPath { get; set; } = Environment.CurrentDirectory;
        public static bool isBatchMode => StandInLoop.Server;
        public static bool isFocused { get; set; } = true;
    }

    public struct FrameTiming
    {
        public double cpuFrameTime, gpuFrameTime;
    }

    /// <summary>Timings of the last finished frame, from the frame loop's frame time (CPU and GPU alike); none without a device.</summary>
    public static class FrameTimingManager
    {
        static FrameTiming last;
        static bool have;
        public static bool IsFeatureEnabled() => !StandInLoop.Server;
        public static void CaptureFrameTimings()
        {
            have = IsFeatureEnabled() && Time.frameCount > 0;
            double ms = Time.unscaledDeltaTime * 1000.0;
            last = new FrameTiming { cpuFrameTime = ms, gpuFrameTime = ms };
        }
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings)
        {
            // At most one frame is ever given back here, whatever numFrames asks for, while Unity
            // can return several recent frames.
            if (!have || numFrames == 0 || timings.Length == 0) return 0;
            timings[0] = last;
            return 1;
        }
    }
}
