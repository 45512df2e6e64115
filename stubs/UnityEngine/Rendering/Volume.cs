// Part of the stand-in for the Unity engine: post-processing volumes (Rendering core). They hold values and draw nothing.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class VolumeParameter<T>
    {
        public VolumeParameter(T value) { this.value = value; }
        public T value { get; set; }
    }

    public class MinFloatParameter : VolumeParameter<float>
    {
        public MinFloatParameter(float value, float min) : base(value) { }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
    }

    /// <summary>A profile: the volume components it holds.</summary>
    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components { get; } = new List<VolumeComponent>();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.Find(c => c is T) as T;
            return component != null;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public VolumeProfile sharedProfile { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public static class GraphicsSettings
    {
        /// <summary>The stand-in renders nothing, so no pipeline asset is set.</summary>
        public static ScriptableObject currentRenderPipeline => null;
    }
}
