// Stand-in for the Universal Render Pipeline's post-processing overrides: values only, no image.
using UnityEngine.Rendering;

namespace UnityEngine.Rendering.Universal
{
    public enum FilmGrainLookup { Thin1, Thin2, Medium1 }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new();
        /// <summary>
        /// No clamping here, while URP clamps contrast and saturation to -100..100.
        /// </summary>
        public FloatParameter contrast = new();
        public ColorParameter colorFilter = new() { value = Color.white };
        public FloatParameter saturation = new();
    }

    public sealed class FilmGrain : VolumeComponent
    {
        public VolumeParameter<FilmGrainLookup> type = new();
        public FloatParameter intensity = new();
    }
}
