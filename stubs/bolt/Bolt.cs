// Stand-in for Photon Bolt (bolt.dll), written for this project: only what the plug-in uses.
// Everything runs in one process: no real network. Connections and incoming events come from BoltStandIn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Photon.Bolt.Internal;
using Photon.Bolt.Matchmaking;
using Photon.Bolt.SceneManagement;
using UdpKit;
using UnityEngine;

namespace Photon.Bolt
{
    public enum GlobalTargets : byte { Everyone, Others, OnlyServer, AllClients, OnlySelf }
    public enum EntityTargets : byte { Everyone, OnlyOwner, OnlyController, EveryoneExceptOwnerAndController }
    public enum ReliabilityModes : byte { Unreliable, ReliableOrdered }

    public interface IProtocolToken
    {
        void Read(UdpPacket packet);
        void Write(UdpPacket packet);
    }

    public class BoltConfig
    {
        public int serverConnectionLimit = 1;
        public int connectionTimeout = 10000;
        public int connectionRequestAttempts = 20;
        public int connectionLocalRequestAttempts = 2;
    }

    public class BoltRuntimeSettings
    {
        public static BoltRuntimeSettings instance { get; } = new BoltRuntimeSettings();
        public bool photonUsePunch;
        public bool overrideTimeScale;
    }

    public struct NetworkId
    {
        public ulong PackedValue;
        public NetworkId(ulong packedValue) { PackedValue = packedValue; }
        public override string ToString() => "[NetworkId " + PackedValue + "]";
    }

    public class BoltConnection
    {
        internal Channel.EntityChannel _entityChannel = new Channel.EntityChannel();
        public uint ConnectionId { get; }
        public UdpConnectionType ConnectionType { get; set; } = UdpConnectionType.P2P;
        public UdpConnectionDisconnectReason DisconnectReason { get; internal set; }
        public UdpEndPoint RemoteEndPoint { get; }
        public bool CanReceiveEntities { get; private set; } = true;
        internal BoltConnection(uint connectionId) { ConnectionId = connectionId; RemoteEndPoint = new UdpEndPoint(0x7F000000u | connectionId, 27000); }

        // True while the local scene is still being loaded.
        public bool IsLoadingMap
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { SceneLoadState s = BoltCore._localSceneLoading; return s != null && s.State < SceneLoadState.STATE_LOADING_DONE; }
        }

        public void SetCanReceiveEntities(bool canReceiveEntities) => CanReceiveEntities = canReceiveEntities;
        /// <summary>
        /// Disconnect removes the connection and raises Disconnected before it returns, while in
        /// Bolt the disconnect goes over the network and the callback comes on a later frame.
        /// </summary>
        public void Disconnect() { DisconnectReason = UdpConnectionDisconnectReason.Disconnected; if (BoltNetwork._connections.Contains(this)) BoltStandIn.RemoveConnection(ConnectionId); }
        public override string ToString() => "[Connection " + ConnectionId + " " + RemoteEndPoint + "]";
    }

    public class Channel
    {
        // Which entities have been created on the remote end of one connection, and how often each was force-synced.
        public class EntityChannel : Channel
        {
            public readonly HashSet<Entity> Created = new HashSet<Entity>();
            public readonly Dictionary<Entity, int> ForceSyncs = new Dictionary<Entity, int>();
            public void CreateOnRemote(Entity entity) => Created.Add(entity);
            public void ForceSync(Entity entity) { ForceSyncs.TryGetValue(entity, out int n); ForceSyncs[entity] = n + 1; }
        }
    }

    public class NetworkTransform
    {
        public Transform Transform { get; set; }
        public Vector3 Position { get; set; }
        public Quaternion Rotation { get; set; }
    }

    // Bolt's internal side of an attached BoltEntity.
    public class Entity
    {
        public BoltEntity UnityObject { get; }
        internal Entity(BoltEntity unityObject) { UnityObject = unityObject; }
    }

    // The networked object on a GameObject. The game stand-in sets its ownership, id and state directly.
    public class BoltEntity : MonoBehaviour
    {
        internal Entity _entity;
        internal bool _alwaysProxy;
        public bool IsOwner { get; set; } = true;
        public bool HasControl { get; set; }
        public bool IsFrozen { get; set; }
        public NetworkId NetworkId { get; set; }
        public BoltConnection Source { get; set; }
        public BoltConnection Controller { get; set; }
        public object State { get; set; }
        public T GetState<T>() => (T)State;
        public bool StateIs<T>() => State is T;

        // Attaching creates the internal entity and calls Attached() on the GameObject's entity behaviours.
        public bool IsAttached
        {
            get => _entity != null;
            set
            {
                if (value == IsAttached) return;
                _entity = value ? new Entity(this) : null;
                if (value) foreach (var b in GetComponents<EntityBehaviour>()) b.Attached();
            }
        }
    }

    public class EntityBehaviour : MonoBehaviour
    {
        public BoltEntity entity => GetComponent<BoltEntity>();
        public virtual void Attached() { }
    }

    // Base of every Bolt event. Send() records it in BoltStandIn.Outbox and raises it here when this peer is a target.
    public abstract class Event
    {
        public const byte ToConnection = 255;
        public GlobalTargets? Targets { get; private set; }
        public BoltConnection TargetConnection { get; private set; }
        public BoltEntity TargetEntity { get; private set; }
        public EntityTargets EntityTargets { get; private set; }
        public ReliabilityModes Reliability { get; private set; }
        public BoltConnection RaisedBy { get; internal set; }
        public bool FromSelf { get; internal set; }
        public bool IsGlobalEvent => TargetEntity == null;

        protected static T Init<T>(T ev, byte targets, BoltConnection connection, ReliabilityModes reliability) where T : Event
        {
            if (targets != ToConnection) ev.Targets = (GlobalTargets)targets;
            ev.TargetConnection = connection;
            ev.Reliability = reliability;
            return ev;
        }

        protected static T Init<T>(T ev, BoltEntity entity, EntityTargets targets) where T : Event
        {
            ev.TargetEntity = entity ?? throw new ArgumentNullException(nameof(entity));
            ev.EntityTargets = targets;
            ev.Reliability = ReliabilityModes.ReliableOrdered;
            return ev;
        }

        public void Send() => BoltStandIn.Send(this);

        internal bool TargetsLocalPeer()
        {
            if (TargetEntity != null)
            {
                switch (EntityTargets)
                {
                    case EntityTargets.OnlyOwner: return TargetEntity.IsOwner;
                    case EntityTargets.OnlyController: return TargetEntity.HasControl;
                    case EntityTargets.EveryoneExceptOwnerAndController: return !TargetEntity.IsOwner && !TargetEntity.HasControl;
                    default: return true;
                }
            }
            if (Targets == null) return TargetConnection == null && BoltNetwork.IsServer;
            switch (Targets.Value)
            {
                case GlobalTargets.Others: return false;
                case GlobalTargets.OnlyServer: return BoltNetwork.IsServer;
                case GlobalTargets.AllClients: return BoltNetwork.IsClient;
                default: return true;
            }
        }
    }

    // Base of bolt.user's GlobalEventListener: Bolt raises its callbacks on every enabled, active instance.
    public abstract class GlobalEventListenerBase : MonoBehaviour { }

    public static class BoltLauncher
    {
        internal static UdpPlatform _platform;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetUdpPlatform(UdpPlatform platform) => _platform = platform;

        public static void StartServer(BoltConfig config = null) => Start(true, config);
        public static void StartClient(BoltConfig config = null) => Start(false, config);
        public static void Shutdown() => BoltNetwork.Shutdown();

        /// <summary>
        /// Start finishes within the call: the flags are set and BoltStartDone is raised before
        /// StartServer or StartClient returns, while Bolt itself starts over later frames and
        /// raises BoltStartDone then.
        /// </summary>
        static void Start(bool server, BoltConfig config)
        {
            if (BoltNetwork.IsRunning) BoltNetwork.Shutdown();
            BoltCore._config = config ?? new BoltConfig();
            BoltNetwork._udpSocket = new UdpSocket(_platform);
            BoltNetwork.IsServer = server;
            BoltNetwork.IsClient = !server;
            BoltNetwork.IsRunning = true;
            // The server's scene counts as loaded; a client loads the server's scene (LoadSceneSync).
            BoltCore._localSceneLoading = new SceneLoadState { Scene = new Scene(0, 0), State = server ? SceneLoadState.STATE_CALLBACK_INVOKED : SceneLoadState.STATE_LOADING };
            BoltStandIn.Raise("BoltStartDone");
        }
    }

    public static class BoltNetwork
    {
        internal static Dictionary<Guid, UdpSession> _sessionList = new Dictionary<Guid, UdpSession>();
        internal static UdpSocket _udpSocket;
        internal static readonly List<BoltConnection> _connections = new List<BoltConnection>();

        public static bool IsServer { get; internal set; }
        public static bool IsClient { get; internal set; }
        public static bool IsRunning { get; internal set; }
        public static bool IsConnected => IsRunning && (IsServer || Server != null);
        public static bool CanReceiveEntities { get; private set; } = true;
        public static IEnumerable<BoltConnection> Connections => _connections.ToArray();
        public static IEnumerable<BoltConnection> Clients => IsServer ? _connections.ToArray() : Array.Empty<BoltConnection>();
        public static BoltConnection Server => IsClient ? _connections.FirstOrDefault() : null;
        public static Dictionary<Guid, UdpSession> SessionList => _sessionList;
        public static IEnumerable<BoltEntity> Entities => UnityEngine.Object.FindObjectsOfType<BoltEntity>().Where(e => e.IsAttached).ToArray();

        public static bool FindConnection(uint connectionId, ref BoltConnection connection)
        {
            BoltConnection found = _connections.FirstOrDefault(c => c.ConnectionId == connectionId);
            if (found != null) connection = found;
            return found != null;
        }

        public static void SetCanReceiveEntities(bool canReceiveEntities) => CanReceiveEntities = canReceiveEntities;

        public static void Destroy(GameObject gameObject)
        {
            BoltEntity e = gameObject != null ? gameObject.GetComponent<BoltEntity>() : null;
            if (e != null) e.IsAttached = false;
            UnityEngine.Object.Destroy(gameObject);
        }

        // A client takes over the server's scene: in one process the load completes at once.
        public static void LoadSceneSync()
        {
            if (BoltCore._localSceneLoading == null) BoltCore._localSceneLoading = new SceneLoadState { Scene = new Scene(0, 0) };
            BoltCore._localSceneLoading.State = SceneLoadState.STATE_CALLBACK_INVOKED;
        }

        // Raises BoltShutdownBegin on the live listeners, then drops connections, session and socket.
        public static void Shutdown()
        {
            if (!IsRunning) return;
            BoltStandIn.Raise("BoltShutdownBegin");
            IsServer = IsClient = IsRunning = false;
            _connections.Clear();
            _udpSocket = null;
            BoltCore._localSceneLoading = null;
        }
    }

    // Stand-in-only controls for the host and the tests.
    public static class BoltStandIn
    {
        public static List<Event> Outbox { get; } = new List<Event>();

        // On a server a new client connection; on a client the server connection. Raises Connected (after ConnectRequest on a server).
        public static BoltConnection AddConnection(uint connectionId)
        {
            if (!BoltNetwork.IsRunning) throw new InvalidOperationException("Bolt is not running");
            if (BoltNetwork._connections.Any(c => c.ConnectionId == connectionId)) throw new InvalidOperationException("connection " + connectionId + " exists");
            if (BoltNetwork.IsClient && BoltNetwork._connections.Count > 0) throw new InvalidOperationException("a client has only one (server) connection");
            var connection = new BoltConnection(connectionId);
            if (BoltNetwork.IsServer) Raise("ConnectRequest", connection.RemoteEndPoint, null);
            BoltNetwork._connections.Add(connection);
            UpdateSessionCount();
            Raise("Connected", connection);
            return connection;
        }

        public static void RemoveConnection(uint connectionId)
        {
            BoltConnection connection = BoltNetwork._connections.FirstOrDefault(c => c.ConnectionId == connectionId);
            if (connection == null) return;
            BoltNetwork._connections.Remove(connection);
            UpdateSessionCount();
            Raise("Disconnected", connection);
        }

        // Delivers an event that came in over connection N to the listeners.
        public static void Deliver(Event ev, uint fromConnectionId)
        {
            BoltConnection from = BoltNetwork._connections.FirstOrDefault(c => c.ConnectionId == fromConnectionId);
            if (from == null) throw new InvalidOperationException("no connection " + fromConnectionId);
            ev.RaisedBy = from;
            ev.FromSelf = false;
            RaiseEvent(ev);
        }

        public static void Reset()
        {
            BoltNetwork.IsServer = BoltNetwork.IsClient = BoltNetwork.IsRunning = false;
            BoltNetwork._connections.Clear();
            BoltNetwork._sessionList.Clear();
            BoltNetwork._udpSocket = null;
            BoltNetwork.SetCanReceiveEntities(true);
            BoltLauncher._platform = null;
            BoltCore._config = null;
            BoltCore._localSceneLoading = null;
            Outbox.Clear();
        }

        internal static void Send(Event ev)
        {
            if (!BoltNetwork.IsRunning) throw new InvalidOperationException("Bolt is not running");
            Outbox.Add(ev);
            if (!ev.TargetsLocalPeer()) return;
            ev.RaisedBy = null;
            ev.FromSelf = true;
            RaiseEvent(ev);
        }

        static void UpdateSessionCount()
        {
            UdpSession s = BoltMatchmaking.CurrentSession;
            if (s != null && BoltNetwork.IsServer) s.ConnectionsCurrent = 1 + BoltNetwork._connections.Count;
        }

        // Global events go to the live GlobalEventListeners, entity events to the entity's own behaviours.
        static void RaiseEvent(Event ev)
        {
            IEnumerable<MonoBehaviour> targets = ev.TargetEntity != null
                ? ev.TargetEntity.GetComponents<MonoBehaviour>()
                : UnityEngine.Object.FindObjectsOfType<GlobalEventListenerBase>();
            foreach (MonoBehaviour b in targets.Where(b => b.enabled).ToArray())
            {
                MethodInfo m = b.GetType().GetMethod("OnEvent", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { ev.GetType() }, null);
                if (m != null) Invoke(b, m, ev);
            }
        }

        internal static void Raise(string callback, params object[] args)
        {
            foreach (GlobalEventListenerBase l in UnityEngine.Object.FindObjectsOfType<GlobalEventListenerBase>().Where(l => l.enabled).ToArray())
            {
                MethodInfo m = l.GetType().GetMethods().FirstOrDefault(x => x.Name == callback && x.GetParameters().Length == args.Length);
                if (m != null) Invoke(l, m, args);
            }
        }

        static void Invoke(object target, MethodInfo m, params object[] args)
        {
            try { m.Invoke(target, args); }
            catch (TargetInvocationException e) { UnityEngine.Debug.LogException(e.InnerException ?? e); }
        }
    }
}

namespace Photon.Bolt.Internal
{
    public static class BoltCore
    {
        internal static BoltConfig _config;
        internal static SceneLoadState _localSceneLoading;
    }

    public static class BoltNetworkInternal
    {
        public static Func<string, int> GetSceneIndex;
    }
}

namespace Photon.Bolt.SceneManagement
{
    public struct Scene
    {
        public int Index, Token;
        public Scene(int index, int token) { Index = index; Token = token; }
    }

    public class SceneLoadState
    {
        public const int STATE_LOADING = 1, STATE_LOADING_DONE = 2, STATE_CALLBACK_INVOKED = 3;
        public Scene Scene;
        public int State;
    }
}

namespace Photon.Bolt.Matchmaking
{
    public static class BoltMatchmaking
    {
        public static UdpSession CurrentSession => BoltNetwork._udpSocket?.sessionManager.CurrentSession;

        // Server: makes the session (through the platform) current and publishes it; the limit comes from BoltConfig.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateSession(string sessionID, IProtocolToken token = null, string sceneToLoad = null, IProtocolToken sceneToken = null)
        {
            if (!BoltNetwork.IsServer) throw new InvalidOperationException("only a running server can create a session");
            UdpSocket socket = BoltNetwork._udpSocket;
            int max = (BoltCore._config ?? new BoltConfig()).serverConnectionLimit;
            socket.sessionManager.CurrentSession = socket.platform.CreateSession(sessionID, token, max);
            socket.SetHostInfo(sessionID, false, token, null);
        }

        // Server: replaces the current session's token and publishes it again.
        public static void UpdateSession(IProtocolToken token)
        {
            UdpSession s = CurrentSession;
            if (!BoltNetwork.IsServer || s == null) return;
            BoltNetwork._udpSocket.SetHostInfo(s.HostName, false, token, null);
        }

        // Client: joins through the platform; success makes the session current, connects to its host (connection 1) if not yet connected and raises SessionConnected.
        public static void JoinSession(UdpSession session, IProtocolToken token = null)
        {
            // The platform stub calls back before JoinSession returns, so SessionConnected or
            // SessionConnectFailed is raised within this call. In Bolt the join and the connection
            // to the host complete over the network on later frames.
            if (!BoltNetwork.IsClient) throw new InvalidOperationException("only a running client can join a session");
            UdpSocket socket = BoltNetwork._udpSocket;
            socket.platform.JoinSession(session, token, (ok, error) =>
            {
                if (!ok) { BoltStandIn.Raise("SessionConnectFailed", session, token, error); return; }
                socket.sessionManager.CurrentSession = session;
                // The server connection always gets id 1 here, the id the tests pass to Deliver.
                // Bolt assigns connection ids itself.
                if (BoltNetwork._connections.Count == 0) BoltStandIn.AddConnection(1);
                BoltStandIn.Raise("SessionConnected", session, token);
            });
        }
    }
}

namespace Photon.Bolt.Utils
{
    public static class BoltUtils
    {
        public static IProtocolToken GetProtocolToken(UdpSession session) => session?.GetProtocolToken();
    }
}
