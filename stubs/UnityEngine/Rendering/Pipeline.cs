// Stand-in for the engine: the render pipeline's types; nothing renders, so no callback is ever raised.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    [Flags]
    public enum CopyTextureSupport
    {
        None = 0,
        Basic = 1,
    }

    [Flags]
    public enum MeshUpdateFlags
    {
        Default = 0,
        DontRecalculateBounds = 8,
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
    }

    public static class RenderPipelineManager
    {
#pragma warning disable CS0067
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;
#pragma warning restore CS0067
    }

    public struct ScriptableRenderContext
    {
        public void ExecuteCommandBuffer(CommandBuffer commandBuffer) { }
    }

    public struct RenderTargetIdentifier
    {
        private readonly RenderTexture _texture;

        private RenderTargetIdentifier(RenderTexture texture) { _texture = texture; }

        public static implicit operator RenderTargetIdentifier(RenderTexture tex) => new RenderTargetIdentifier(tex);
    }

    /// <summary>Commands are accepted and never executed.</summary>
    public class CommandBuffer
    {
        public string name { get; set; }

        public void Clear() { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) { }
        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }
    }

    public class SortingGroup : Behaviour
    {
        public int sortingOrder { get; set; }
    }

    public class Volume : Behaviour
    {
        public VolumeProfile sharedProfile { get; set; }
        public bool isGlobal { get; set; }
        public float priority { get; set; }
    }

    public class VolumeProfile : ScriptableObject
    {
        private readonly List<VolumeComponent> _components = new List<VolumeComponent>();

        /// <summary>
        /// The overrides argument is ignored, and a second component of a type already in the
        /// profile is simply added; in Unity, true turns on every parameter's overrideState, and
        /// adding a type the profile already has throws an InvalidOperationException.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var component = CreateInstance<T>();
            _components.Add(component);
            return component;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
    }

    public class VolumeParameter<T>
    {
        public T value { get; set; }
        public bool overrideState { get; set; }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public class BoolParameter : VolumeParameter<bool> { }
    /// <summary>
    /// No limits are kept or applied, where Unity's min and clamped parameters take their bounds in
    /// the constructor and clamp each value set.
    /// </summary>
    public class MinFloatParameter : VolumeParameter<float> { }
    public class ClampedFloatParameter : VolumeParameter<float> { }
    public class ClampedIntParameter : VolumeParameter<int> { }
}

namespace UnityEngine.Rendering.Universal
{
    public enum BloomDownscaleMode
    {
        Half = 0,
        Quarter = 1,
    }

    public class Bloom : VolumeComponent
    {
        /// <summary>
        /// Each parameter starts at its type's default, where Unity's Bloom gives several of them
        /// nonzero defaults.
        /// </summary>
        public MinFloatParameter threshold = new MinFloatParameter();
        public MinFloatParameter intensity = new MinFloatParameter();
        public ClampedFloatParameter scatter = new ClampedFloatParameter();
        public MinFloatParameter clamp = new MinFloatParameter();
        public BoolParameter highQualityFiltering = new BoolParameter();
        public VolumeParameter<BloomDownscaleMode> downscale = new VolumeParameter<BloomDownscaleMode>();
        public ClampedIntParameter maxIterations = new ClampedIntParameter();
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
    }

    public static class CameraExtensions
    {
        /// <summary>The camera's pipeline settings, added the first time they are asked for.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.gameObject.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}
