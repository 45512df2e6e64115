// Part of the stand-in for the Unity engine: URP's volume overrides and camera data. They hold values and draw nothing.
namespace UnityEngine.Rendering.Universal
{
    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter intensity { get; } = new MinFloatParameter(0f, 0f);
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public AntialiasingMode antialiasing { get; set; }
    }

    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing }

    public enum UpscalingFilterSelection { Auto, Linear, Point }

    public class UniversalRenderPipelineAsset : ScriptableObject
    {
        public float renderScale { get; set; } = 1f;
        public UpscalingFilterSelection upscalingFilter { get; set; }
    }
}
