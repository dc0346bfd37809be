// Stand-in for Photon PUN, written for this project: one machine, an offline host by default, or a
// non-host client when the host says so. RPCs run the [PunRPC] method on the same GameObject at once.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    public static class PhotonNetwork
    {
        private static int s_lastViewId;

        public static bool InRoom { get; private set; }
        public static bool IsMasterClient { get; private set; } = true;

        /// The host switches the session: a non-host client in a room, or the offline host again.
        public static void SetClient(bool client)
        {
            InRoom = client;
            IsMasterClient = !client;
        }

        public static bool AllocateViewID(PhotonView view)
        {
            view.ViewID = ++s_lastViewId;
            return true;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        [SerializeField] private int viewIdField;
        [SerializeField] private bool isMineField = true;

        public int ViewID { get => viewIdField; set => viewIdField = value; }
        public bool IsMine { get => isMineField; set => isMineField = value; }

        public void RefreshRpcMonoBehaviourCache() { }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            bool local = target != RpcTarget.Others && target != RpcTarget.OthersBuffered
                && (target != RpcTarget.MasterClient || PhotonNetwork.IsMasterClient);
            if (!local) return;
            parameters = parameters ?? new object[0];
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
            {
                MethodInfo method = behaviour.GetType()
                    .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == methodName && m.IsDefined(typeof(PunRPC), true)
                        && m.GetParameters().Length == parameters.Length);
                if (method == null) continue;
                try { method.Invoke(behaviour, parameters); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                return;
            }
            Debug.LogError("PhotonView with ID " + ViewID + " has no RPC method '" + methodName + "' taking " + parameters.Length + " argument(s).");
        }
    }
}
