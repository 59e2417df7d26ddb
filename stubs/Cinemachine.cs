// Stand-in for Unity's Cinemachine package: a virtual camera keeps its priority and lens.
using UnityEngine;

namespace Unity.Cinemachine
{
    public struct LensSettings
    {
        public float FieldOfView;
        public float NearClipPlane;
        public float FarClipPlane;
    }

    public sealed class CinemachineCamera : MonoBehaviour
    {
        public int Priority { get; set; }
        public LensSettings Lens { get; set; } = new() { FieldOfView = 60f, NearClipPlane = 0.1f, FarClipPlane = 5000f };
    }
}
