// Stand-in for Photon PUN: a room that lives in this process only. An RPC runs the [PunRPC] method of
// that name on the view's object, with the sending player in its PhotonMessageInfo.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public string UserId { get; }

        public Player(string userId) => UserId = userId;
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public Player Sender;
        public PhotonView photonView;
    }

    public static class PhotonNetwork
    {
        public static bool InRoom;
        public static Player LocalPlayer;
        public static Player MasterClient;
        public static List<Player> PlayerList = new List<Player>();

        public static bool IsMasterClient => InRoom && LocalPlayer == MasterClient;
    }

    public class PhotonView : MonoBehaviour
    {
        public Player Owner;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            // There is no other machine: only the calls that run on this one are made.
            if (target == RpcTarget.All || (target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient))
            {
                Receive(PhotonNetwork.LocalPlayer, methodName, parameters);
            }
        }

        // An RPC that reaches this machine from the sender.
        public void Receive(Player sender, string methodName, params object[] parameters)
        {
            var info = new PhotonMessageInfo { Sender = sender, photonView = this };
            foreach (var component in gameObject.GetComponents<MonoBehaviour>())
            {
                var method = component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == methodName && m.GetCustomAttribute<PunRPC>() != null);
                method?.Invoke(component, parameters.Append(info).ToArray());
            }
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }
}
