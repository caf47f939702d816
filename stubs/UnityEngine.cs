/*
 * Stand-in for the Unity engine, which cannot run here: MonoBehaviour with SendMessage, through
 * which the host sends the messages the engine would (Awake, Update, OnDestroy and the rest), and
 * Time, whose values the host sets.
 */
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        /// <summary>
        /// Calls this object's method of that name, public or not; does nothing when it has none.
        /// </summary>
        public void SendMessage(string methodName)
        {
            var method = GetType().GetMethod(methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null) method.Invoke(this, null);
        }
    }

    public static class Time
    {
        public static float unscaledDeltaTime { get; set; }
        public static float unscaledTime { get; set; }
        public static float realtimeSinceStartup { get; set; }
    }
}

namespace Unity.Netcode
{
    public class NetworkManager
    {
        public static NetworkManager Singleton { get; set; }
        public ulong LocalClientId { get; set; }
    }

    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        public bool IsLocalPlayer { get; set; }
        public ulong OwnerClientId { get; set; }
    }
}
