// Stand-in for the PSX fog volume override of the retro rendering package: values only.
using UnityEngine.Rendering;

namespace PSX
{
    public sealed class Fog : VolumeComponent
    {
        public FloatParameter fogDensity = new();
        public FloatParameter fogDistance = new();
        public FloatParameter fogNear = new();
        public FloatParameter fogFar = new();
        public FloatParameter fogThinning = new();
        public FloatParameter noiseStrength = new();
    }
}
