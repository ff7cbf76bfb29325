// Stand-in for Netcode for GameObjects, in one process with no transport. StartHost makes this
// process server and client 0 at once, spawns the in-scene NetworkObjects and the host's player
// object; StartClient is a client-only start (in-scene objects appear spawned, as replication would
// show them). The host side can connect more clients, each with its own player object. An RPC is a
// plain method call; NetworkVariable.Value calls OnValueChanged when it changes. Leaves out:
// transports, serialization, permissions, ownership changes, scene management, prediction.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission { Everyone }
    public enum NetworkVariableWritePermission { Server }
    public enum SendTo { Server, ClientsAndHost }
    public enum RpcInvokePermission { Server, Everyone }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcAttribute(SendTo target) { }
        public RpcInvokePermission InvokePermission { get; set; }
    }
    [AttributeUsage(AttributeTargets.Method)] public class ClientRpcAttribute : Attribute { }

    public struct RpcReceiveParams { public ulong SenderClientId; }
    public struct RpcParams { public RpcReceiveParams Receive; }
    public struct ClientRpcSendParams { public IReadOnlyList<ulong> TargetClientIds; }
    public struct ClientRpcParams { public ClientRpcSendParams Send; }

    public abstract class NetworkVariableBase
    {
        internal abstract void CopyValueFrom(NetworkVariableBase other);
    }

    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;
        private T _value;

        /// <summary>
        /// Both permissions are ignored, so a client can set Value here; in Netcode, a write by a
        /// client without write permission to a server-only variable is refused.
        /// </summary>
        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            _value = value;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                T previous = _value;
                _value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }

        internal override void CopyValueFrom(NetworkVariableBase other) => _value = ((NetworkVariable<T>)other)._value;
    }

    public class NetworkConfig
    {
        public GameObject PlayerPrefab;
    }

    public class NetworkClient
    {
        public ulong ClientId;
        public NetworkObject PlayerObject;
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        internal ulong NextId = 1;
        public NetworkObject GetLocalPlayerObject() => NetworkManager.Singleton?.LocalClient?.PlayerObject;
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; internal set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening => IsServer || IsClient;
        public ulong LocalClientId { get; private set; }
        public NetworkClient LocalClient { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        private readonly List<NetworkClient> _clients = new List<NetworkClient>();
        public IReadOnlyList<NetworkClient> ConnectedClientsList => _clients;

        private void Awake()
        {
            if (Singleton == null) Singleton = this;
        }

        public bool StartHost()
        {
            if (IsListening) return false;
            IsServer = IsClient = true;
            LocalClientId = 0;
            SpawnInScene();
            LocalClient = ConnectClient();
            return true;
        }

        /// <summary>Client only: this process is client 1; the server's objects appear spawned.</summary>
        public bool StartClient()
        {
            if (IsListening) return false;
            IsClient = true;
            LocalClientId = 1;
            SpawnInScene();
            LocalClient = new NetworkClient { ClientId = 1, PlayerObject = SpawnPlayer(1) };
            return true;
        }

        /// <summary>Host side: one more client joins the server, with its own player object.</summary>
        public NetworkClient ConnectClient()
        {
            ulong id = _clients.Count == 0 ? 0 : _clients.Max(c => c.ClientId) + 1;
            NetworkClient client = new NetworkClient { ClientId = id };
            _clients.Add(client);
            client.PlayerObject = SpawnPlayer(id);
            return client;
        }

        private NetworkObject SpawnPlayer(ulong clientId)
        {
            if (NetworkConfig.PlayerPrefab == null) return null;
            NetworkObject player = Instantiate(NetworkConfig.PlayerPrefab).GetComponent<NetworkObject>();
            player.SpawnAsPlayerObject(clientId);
            return player;
        }

        private void SpawnInScene()
        {
            foreach (NetworkObject no in FindObjectsByType<NetworkObject>(FindObjectsSortMode.None))
                if (!no.IsSpawned) no.Spawn();
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }

        /// <summary>
        /// Spawn works on any listening process here, client-only included, and destroyWithScene is
        /// ignored; Netcode throws if a non-server calls Spawn.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => SpawnAs(0);
        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) => SpawnAs(clientId);

        private void SpawnAs(ulong owner)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (IsSpawned || nm == null || !nm.IsListening) return;
            NetworkObjectId = nm.SpawnManager.NextId++;
            OwnerClientId = owner;
            IsSpawned = true;
            nm.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            foreach (NetworkBehaviour b in Behaviours()) b.OnNetworkSpawn();
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            IsSpawned = false;
            NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            foreach (NetworkBehaviour b in Behaviours()) b.OnNetworkDespawn();
            if (destroy) Destroy(gameObject);
        }

        internal override void BeforeDestroy() => Despawn(false);

        private NetworkBehaviour[] Behaviours() =>
            GetComponentsInChildren<NetworkBehaviour>(true).Where(b => b.GetComponentInParent<NetworkObject>() == this).ToArray();
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsClient => NetworkManager.Singleton != null && NetworkManager.Singleton.IsClient;
        public bool IsOwner => IsSpawned && NetworkManager.Singleton != null && NetworkObject.OwnerClientId == NetworkManager.Singleton.LocalClientId;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }
    }
}

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        /// <summary>
        /// Sets the transform with no authority check; Netcode's NetworkTransform refuses a
        /// teleport on the side that has no authority over the object.
        /// </summary>
        public void Teleport(Vector3 newPosition, Quaternion newRotation, Vector3 newScale)
        {
            transform.position = newPosition;
            transform.rotation = newRotation;
            transform.localScale = newScale;
        }
    }
}
