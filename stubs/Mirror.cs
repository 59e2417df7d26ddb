// Stand-in for the Mirror networking library: the server/client flags a host sets, and the
// behaviour base class with its local-player flag and identity. No transport.
using UnityEngine;

namespace Mirror
{
    public static class NetworkServer
    {
        public static bool active { get; set; }
    }

    public static class NetworkClient
    {
        public static bool active { get; set; }
    }

    public sealed class NetworkIdentity : MonoBehaviour { }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool isLocalPlayer { get; set; }
        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();
    }
}
