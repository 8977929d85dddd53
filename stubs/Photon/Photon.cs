// Stand-in for Photon PUN (assembly PhotonUnityNetworking). No server and no other client run in this
// process: the host sets InRoom and IsMasterClient; an event for the others is kept in SentEvents, an
// event for all is also handed to this client's EventReceived, as is an event the host feeds to
// LoadBalancingClient.OnEvent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;

        public object CustomData { get; set; }
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup
    {
        Others = 0,
        All = 1
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        public void OnEvent(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }
}

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        Others
    }

    public static class PhotonNetwork
    {
        public static readonly LoadBalancingClient NetworkingClient = new LoadBalancingClient();

        // Stand-in only: the events raised for other clients, oldest first.
        public static readonly List<EventData> SentEvents = new List<EventData>();

        public static bool InRoom { get; set; }

        public static bool IsMasterClient { get; set; }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            EventData data = new EventData { Code = eventCode, CustomData = eventContent };
            SentEvents.Add(data);
            if (raiseEventOptions != null && raiseEventOptions.Receivers == ReceiverGroup.All)
                NetworkingClient.OnEvent(data);
            return true;
        }

        public static void Destroy(GameObject targetGo) => UnityEngine.Object.Destroy(targetGo);
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }

        public static PhotonView Find(int viewID)
        {
            return UnityEngine.Object.FindObjectsOfType(typeof(PhotonView)).Cast<PhotonView>().FirstOrDefault(v => v.ViewID == viewID);
        }

        // For a target that includes this client, the method of that name runs on this object's
        // components; the others are not in this process.
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.Others) return;
            foreach (MonoBehaviour component in gameObject.GetComponents<MonoBehaviour>())
            {
                MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                method?.Invoke(component, parameters);
            }
        }
    }
}
