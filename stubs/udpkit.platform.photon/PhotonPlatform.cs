// Stand-in for Photon Bolt's Photon Cloud platform (udpkit.platform.photon), written for this project: only what the plug-in uses.
// The "cloud" is the poller's LoadBalancingClient: hosting creates its CurrentRoom, joining looks rooms up in its RoomList.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Bolt;
using Photon.Realtime;
using UdpKit.Platform.Photon;

namespace UdpKit.Platform
{
    /// <summary>
    /// Imitates the Photon cloud platform in memory: one shared poller's LoadBalancingClient holds
    /// the current room and the room list, hosting turns the session's token into room options, and
    /// joining checks that list. Each result callback runs before the call returns, where the real
    /// Photon cloud answers later with a server response.
    /// </summary>
    public class PhotonPlatformConfig
    {
        public bool UsePunchThrough;
        public string Region;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitDefaults() { UsePunchThrough = false; Region = "eu"; }
    }

    public class PhotonPlatform : UdpPlatform
    {
        public PhotonPlatformConfig PhotonConfig { get; }

        // Starts the platform's poller (PhotonPoller.Instance) with the given config, or the defaults.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PhotonPlatform(PhotonPlatformConfig config)
        {
            if (config == null) { config = new PhotonPlatformConfig(); config.InitDefaults(); }
            PhotonConfig = config;
            PhotonPoller.Instance ??= new PhotonPoller(); // one poller per process, so a listed room stays listed
        }

        public override UdpSession CreateSession(string hostName, IProtocolToken token, int connectionsMax) =>
            new PhotonSession(hostName, token as PhotonRoomProperties ?? new PhotonRoomProperties(), connectionsMax);
        public override void SetHostInfo(UdpSession session, Action<bool, UdpSessionError> result) => PhotonPoller.Instance.SetHostInfo(session, result);
        public override void JoinSession(UdpSession session, IProtocolToken token, Action<bool, UdpSessionError> result) =>
            PhotonPoller.Instance.JoinSessionRoutine(session, token, result, null);

        protected override IEnumerable<UdpSession> ListSessions()
        {
            foreach (Room room in PhotonPoller.Instance.LoadBalancerClient.RoomList.Values) yield return PhotonSession.FromRoom(room);
        }
    }
}

namespace UdpKit.Platform.Photon
{
    // The room token: IsOpen/IsVisible plus custom room properties.
    public class PhotonRoomProperties : IProtocolToken
    {
        internal readonly Hashtable _properties = new Hashtable();
        public bool IsOpen { get; set; } = true;
        public bool IsVisible { get; set; } = true;

        public object this[string key]
        {
            get => _properties.TryGetValue(key, out object v) ? v : null;
            set => _properties[key] = value;
        }

        public bool AddRoomProperty(string key, object value, bool showInLobby)
        {
            if (string.IsNullOrEmpty(key) || value == null) return false;
            _properties[key] = value;
            return true;
        }

        public void SetValue(string key, object value) => _properties[key] = value;
        public T GetValue<T>(string key) => _properties.TryGetValue(key, out object v) && v is T t ? t : default(T);
        public void Read(UdpPacket packet) { }
        public void Write(UdpPacket packet) { }
    }

    public class PhotonSessionMetadata
    {
        readonly PhotonRoomProperties token;
        internal PhotonSessionMetadata(PhotonRoomProperties token) { this.token = token; }
        public bool HostRoomIsPublic { get => !(token["HostRoomIsPublic"] is bool b) || b; set => token["HostRoomIsPublic"] = value; }
    }

    public class PhotonSession : UdpSessionImpl
    {
        public Hashtable Properties { get; } = new Hashtable();
        public PhotonSession(string hostName, PhotonRoomProperties token, int connectionsMax) : base(hostName, token, connectionsMax) { }

        // Republishes the room with this token.
        public void UpdateProperties(IProtocolToken token) => global::Photon.Bolt.Matchmaking.BoltMatchmaking.UpdateSession(token);

        // The session's metadata, read and written through the room's "HostRoomIsPublic" property.
        public PhotonSessionMetadata Metadata => new PhotonSessionMetadata(GetProtocolToken() as PhotonRoomProperties ?? new PhotonRoomProperties());

        internal static PhotonSession FromRoom(Room room)
        {
            var token = new PhotonRoomProperties { IsOpen = room.IsOpen, IsVisible = room.IsVisible };
            var s = new PhotonSession(room.Name, token, room.MaxPlayers) { ConnectionsCurrent = room.PlayerCount };
            foreach (var kv in room.CustomProperties) { s.Properties[kv.Key] = kv.Value; token._properties[kv.Key] = kv.Value; }
            return s;
        }
    }

    public class PhotonPoller
    {
        const int OpJoinGame = 226, OpCreateGame = 227;
        public static PhotonPoller Instance { get; internal set; }
        internal LoadBalancingClient _lbClient = new LoadBalancingClient();
        Action<bool, UdpSessionError> _hostResult, _joinResult;
        public LoadBalancingClient LoadBalancerClient => _lbClient;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetHostInfo(UdpSession session, Action<bool, UdpSessionError> result) => SetHostInfoRoutine(session, null, result);

        // Builds the room options from the session (MaxPlayers = ConnectionsMax) and creates or updates the room.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetHostInfoRoutine(UdpSession session, Action startTimer, Action<bool, UdpSessionError> result)
        {
            startTimer?.Invoke();
            int maxPlayers = session.ConnectionsMax;
            if (maxPlayers > 255) maxPlayers = 255;
            var token = session.GetProtocolToken() as PhotonRoomProperties;
            RoomOptions options = new RoomOptions();
            options.MaxPlayers = (byte)maxPlayers;
            options.IsOpen = token == null || token.IsOpen;
            options.IsVisible = token == null || token.IsVisible;
            if (token != null) foreach (var kv in token._properties) options.CustomRoomProperties[kv.Key] = kv.Value;
            if (session is PhotonSession ps) foreach (var kv in options.CustomRoomProperties) ps.Properties[kv.Key] = kv.Value;

            if (_lbClient.CurrentRoom != null && _lbClient.CurrentRoom.Name == session.HostName)
            {
                _lbClient.CurrentRoom.Apply(options);
                result?.Invoke(true, UdpSessionError.Ok);
                return;
            }
            _hostResult = result;
            _lbClient.CurrentRoom = new Room(session.HostName, options);
            _lbClient.CurrentRoom.Players[1] = new Player(1, session.HostName);
            // The create response is made up at once with return code 0, so creating a room never
            // fails in this stub.
            HandlerOperationResponse(new OperationResponse { OperationCode = OpCreateGame });
        }

        // Joins the listed room named by the session's HostName; Photon's error codes when it is missing, closed or full.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void JoinSessionRoutine(UdpSession session, object token, Action<bool, UdpSessionError> result, Action startTimer)
        {
            startTimer?.Invoke();
            _joinResult = result;
            var response = new OperationResponse { OperationCode = OpJoinGame };
            // These return codes are Photon's error codes for a game that does not exist, is
            // closed or is full, but here the checks are made against the local room list, not by
            // a Photon server.
            if (!_lbClient.RoomList.TryGetValue(session.HostName, out Room room)) { response.ReturnCode = 32758; response.DebugMessage = "Game does not exist"; }
            else if (!room.IsOpen) { response.ReturnCode = 32764; response.DebugMessage = "Game closed"; }
            else if (room.MaxPlayers > 0 && room.PlayerCount >= room.MaxPlayers) { response.ReturnCode = 32765; response.DebugMessage = "Game full"; }
            else _lbClient.CurrentRoom = room;
            HandlerOperationResponse(response);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandlerOperationResponse(OperationResponse response)
        {
            bool ok = response.ReturnCode == 0;
            if (response.OperationCode == OpCreateGame)
            {
                if (ok) OnCreatedRoom();
                else Finish(ref _hostResult, false, UdpSessionError.Failed);
            }
            else if (response.OperationCode == OpJoinGame)
            {
                if (ok) Finish(ref _joinResult, true, UdpSessionError.Ok);
                else OnJoinRoomFailed(response.ReturnCode, response.DebugMessage);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCreatedRoom() => Finish(ref _hostResult, true, UdpSessionError.Ok);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnJoinRoomFailed(short returnCode, string message)
        {
            _lbClient.CurrentRoom = null;
            UdpSessionError error = returnCode == 32765 ? UdpSessionError.GameFull : returnCode == 32764 ? UdpSessionError.GameClosed
                : returnCode == 32758 ? UdpSessionError.GameDoesNotExist : UdpSessionError.Failed;
            Finish(ref _joinResult, false, error);
        }

        static void Finish(ref Action<bool, UdpSessionError> pending, bool ok, UdpSessionError error)
        {
            Action<bool, UdpSessionError> r = pending;
            pending = null;
            r?.Invoke(ok, error);
        }
    }
}
