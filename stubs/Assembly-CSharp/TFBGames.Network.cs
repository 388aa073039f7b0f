// Stand-in for the game's Assembly-CSharp (not the real game code), written for this project: only what the plug-in uses.
// TFBGames online service: sessions over Bolt's Photon platform, join codes, room properties, helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Landfall.TABS;
using Photon.Bolt;
using Photon.Bolt.Matchmaking;
using UdpKit;
using UdpKit.Platform;
using UdpKit.Platform.Photon;
using UnityEngine;

namespace TFBGames
{
    public enum NetworkErrorCode
    {
        None, SystemIsRunning, StateNotRunning, StillConnecting, UserCancelled, CannotConnectToGame,
        FailedToConnectToPlatformSession, FailedToConnectToSession, FailedToCreateSession, FailedToGetJoinData, GameIsNotResponding,
    }

    public class NetworkException : Exception
    {
        public NetworkErrorCode ErrorCode { get; }
        public NetworkException(NetworkErrorCode errorCode, Exception innerException = null) : base(errorCode.ToString(), innerException) { ErrorCode = errorCode; }
    }

    public delegate void CreateSessionCallback(NetworkSession session, NetworkException exception);
    public delegate void JoinSessionCallback(NetworkSession session, NetworkException exception);
    public delegate void GetSessionsCallback(NetworkSession[] sessions, NetworkException exception);
    public delegate void ShutdownCallback(NetworkException exception);

    public class NetworkSession
    {
        public string Id { get; set; }
        public bool IsOpen { get; set; }
        public bool IsVisible { get; set; }
        public MultiplayerSessionMetadata Metadata { get; set; }
    }

    public class CreateSessionProperties
    {
        public MapAsset.MapType MapType { get; }
        public int MapIndex { get; }
        public bool IsPublic { get; }
        public bool IsQuickGame { get; }
        public CreateSessionProperties(MapAsset.MapType mapType, int mapIndex, bool isPublic, bool isQuickGame)
        {
            MapType = mapType; MapIndex = mapIndex; IsPublic = isPublic; IsQuickGame = isQuickGame;
        }
    }

    public class JoinSessionProperties
    {
        public string SessionId { get; }
        public string RegionCode { get; }
        public JoinSessionProperties(string sessionId, string regionCode) { SessionId = sessionId; RegionCode = regionCode; }
    }

    public interface INetworkService
    {
        bool IsRunning { get; }
        bool IsServer { get; }
        bool IsClient { get; }
        string RegionCode { get; }
        string CurrentSessionId { get; }
        int GetConnectionsCount();
        NetworkSession GetCurrentSession();
        void CreateSessionAsync(CreateSessionProperties properties, CreateSessionCallback callback);
        void JoinSessionAsync(bool isQuickGame, JoinSessionProperties properties, JoinSessionCallback callback);
        void GetSessionsAsync(GetSessionsCallback callback);
        void ShutdownAsync(ShutdownCallback callback);
        byte[] GetDataBufferFromSessionInfo(string sessionId, string regionCode);
        void GetSessionInfoFromDataBuffer(byte[] buffer, ref string sessionId, ref string regionCode);
    }

    // Hosts, lists and joins sessions through Bolt on the Photon platform and reports back through callbacks.
    public class NetworkService : GlobalEventListener, INetworkService
    {
        enum ServiceState { Idle, CreatingSession, JoiningSession, InSession }

        ServiceState state;
        List<NetworkSession> cachedSessions = new List<NetworkSession>();
        CreateSessionCallback createCallback;
        JoinSessionCallback joinCallback;

        public event Action JoinedSession, LeftSession;

        public string RegionCode { get; private set; } = "eu";
        public bool IsRunning => BoltNetwork.IsRunning;
        public bool IsServer => BoltNetwork.IsServer;
        public bool IsClient => BoltNetwork.IsClient;
        public string CurrentSessionId => BoltMatchmaking.CurrentSession?.HostName;
        public int GetConnectionsCount() => BoltNetwork.Connections.Count();
        public NetworkSession GetCurrentSession() => NetworkSessionHelper.ConvertSession(BoltMatchmaking.CurrentSession);

        // The host plays Red (attacker), the client Blue (defender).
        public Team PlayerTeam
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => BoltNetwork.IsClient ? Team.Blue : Team.Red;
        }

        public Team RemotePlayerTeam
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => PlayerTeam == Team.Red ? Team.Blue : Team.Red;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        string GetPlatformRegion(string regionCode) => regionCode;

        // Sets up the Photon platform for the region and returns the Bolt config to start with.
        [MethodImpl(MethodImplOptions.NoInlining)]
        BoltConfig SetupPlatform(string regionCode)
        {
            RegionCode = regionCode;
            var platformConfig = new PhotonPlatformConfig();
            platformConfig.InitDefaults();
            platformConfig.Region = GetPlatformRegion(regionCode);
            platformConfig.UsePunchThrough = BoltRuntimeSettings.instance.photonUsePunch;
            BoltLauncher.SetUdpPlatform(new PhotonPlatform(platformConfig));
            return new BoltConfig();
        }

        public void CreateSessionAsync(CreateSessionProperties properties, CreateSessionCallback callback)
        {
            if (IsRunning) { callback?.Invoke(null, new NetworkException(NetworkErrorCode.SystemIsRunning)); return; }
            state = ServiceState.CreatingSession;
            createCallback = callback;
            BoltLauncher.StartServer(SetupPlatform(RegionCode));
            CreateSessionFromInfo(properties);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void CreateSessionFromInfo(CreateSessionProperties properties)
        {
            BoltMatchmaking.CreateSession(Guid.NewGuid().ToString("N"), NetworkSessionHelper.ConvertRoomProperties(properties, properties.IsPublic, true));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void JoinSessionAsync(bool isQuickGame, JoinSessionProperties properties, JoinSessionCallback callback)
        {
            if (IsServer) { callback?.Invoke(null, new NetworkException(NetworkErrorCode.SystemIsRunning)); return; }
            state = ServiceState.JoiningSession;
            joinCallback = callback;
            string region = properties.RegionCode ?? RegionCode;
            if (IsRunning && region != RegionCode) BoltLauncher.Shutdown();
            if (!IsRunning) BoltLauncher.StartClient(SetupPlatform(region));
            UdpSession session = BoltNetwork.SessionList.Values.FirstOrDefault(s => s.HostName == properties.SessionId)
                ?? new PhotonSession(properties.SessionId, new PhotonRoomProperties(), 0);
            BoltMatchmaking.JoinSession(session, null);
        }

        public void GetSessionsAsync(GetSessionsCallback callback)
        {
            if (IsServer) { callback?.Invoke(null, new NetworkException(NetworkErrorCode.SystemIsRunning)); return; }
            if (!IsRunning) BoltLauncher.StartClient(SetupPlatform(RegionCode));
            cachedSessions = BoltNetwork.SessionList.Values.Select(NetworkSessionHelper.ConvertSession).ToList();
            callback?.Invoke(cachedSessions.ToArray(), null);
        }

        public void ShutdownAsync(ShutdownCallback callback)
        {
            bool wasInSession = state == ServiceState.InSession;
            BoltLauncher.Shutdown();
            state = ServiceState.Idle;
            if (wasInSession) LeftSession?.Invoke();
            callback?.Invoke(null);
        }

        public byte[] GetDataBufferFromSessionInfo(string sessionId, string regionCode) => Encoding.UTF8.GetBytes(sessionId + "|" + regionCode);

        public void GetSessionInfoFromDataBuffer(byte[] buffer, ref string sessionId, ref string regionCode)
        {
            string[] parts = Encoding.UTF8.GetString(buffer ?? new byte[0]).Split('|');
            if (parts.Length != 2) return;
            sessionId = parts[0];
            regionCode = parts[1];
        }

        // The host's room was published: the pending create completes.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void SessionCreatedOrUpdated(UdpSession session)
        {
            if (state != ServiceState.CreatingSession) return;
            state = ServiceState.InSession;
            CreateSessionCallback callback = createCallback;
            createCallback = null;
            callback?.Invoke(NetworkSessionHelper.ConvertSession(session), null);
            JoinedSession?.Invoke();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void SessionConnected(UdpSession session, IProtocolToken token)
        {
            if (state != ServiceState.JoiningSession) return;
            state = ServiceState.InSession;
            JoinSessionCallback callback = joinCallback;
            joinCallback = null;
            callback?.Invoke(NetworkSessionHelper.ConvertSession(session), null);
            JoinedSession?.Invoke();
        }

        public override void SessionConnectFailed(UdpSession session, IProtocolToken token, UdpSessionError errorReason)
        {
            JoinSessionCallback callback = joinCallback;
            joinCallback = null;
            BoltLauncher.Shutdown();
            state = ServiceState.Idle;
            callback?.Invoke(null, new NetworkException(NetworkErrorCode.FailedToConnectToSession));
        }

        // A two-player game: once the opponent has connected, the host closes the room.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Connected(BoltConnection connection)
        {
            if (!BoltNetwork.IsServer) return;
            PhotonRoomProperties room = BoltMatchmaking.CurrentSession?.GetProtocolToken() as PhotonRoomProperties;
            if (room == null) return;
            room.IsOpen = false;
            BoltMatchmaking.UpdateSession(room);
        }
    }

    public static class NetworkSessionHelper
    {
        public const string MapTypeKey = "RoomMapType", MapIndexKey = "RoomMapIndex", PublicKey = "HostRoomIsPublic";

        public static NetworkSession ConvertSession(UdpSession session)
        {
            if (session == null) return null;
            PhotonRoomProperties token = session.GetProtocolToken() as PhotonRoomProperties;
            return new NetworkSession
            {
                Id = session.HostName,
                IsOpen = token == null || token.IsOpen,
                IsVisible = token == null || token.IsVisible,
                Metadata = new MultiplayerSessionMetadata
                {
                    RoomMapType = token?[MapTypeKey] is int t ? (MapAsset.MapType)t : MapAsset.MapType.Main,
                    RoomMapIndex = token?[MapIndexKey] is int i ? i : 0,
                    HostRoomIsPublic = !(token?[PublicKey] is bool p) || p,
                    HostPlayerDisplayName = token?[MultiplayerSessionMetadata.HostPlayerDisplayNameKey] as string,
                },
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static PhotonRoomProperties ConvertRoomProperties(CreateSessionProperties source, bool isVisible, bool isOpen)
        {
            var token = new PhotonRoomProperties { IsVisible = isVisible, IsOpen = isOpen };
            UpdateMap(token, source.MapType, source.MapIndex);
            token.AddRoomProperty(PublicKey, source.IsPublic, true);
            token.AddRoomProperty(MultiplayerSessionMetadata.HostPlayerDisplayNameKey, Steamworks.SteamFriends.GetPersonaName(), true);
            return token;
        }

        public static void UpdateMap(IProtocolToken token, MapAsset.MapType mapType, int mapIndex)
        {
            if (!(token is PhotonRoomProperties room)) return;
            room.AddRoomProperty(MapTypeKey, (int)mapType, true);
            room.AddRoomProperty(MapIndexKey, mapIndex, true);
        }
    }

    public static class MultiplayerHelper
    {
        public static NetworkUnit GetNetworkUnit(ulong networkId) => ServiceLocator.GetService<NetworkUnitsManager>().GetNetworkUnit(networkId);

        // Placement: a player may only edit its own side (the host the server team, the client the client team).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsCorrectTeamToEdit(Team team, bool forRemotePlayer, Team serverTeam, Team clientTeam)
        {
            bool editorIsServer = BoltNetwork.IsServer != forRemotePlayer;
            return team == (editorIsServer ? serverTeam : clientTeam);
        }

        // A position in centimetres, three ints.
        public static void WriteTabsPosition(UdpPacket packet, Vector3 position)
        {
            packet.WriteInt(Mathf.RoundToInt(position.x * 100f));
            packet.WriteInt(Mathf.RoundToInt(position.y * 100f));
            packet.WriteInt(Mathf.RoundToInt(position.z * 100f));
        }

        public static Vector3 ReadTabsPosition(UdpPacket packet) => new Vector3(packet.ReadInt() / 100f, packet.ReadInt() / 100f, packet.ReadInt() / 100f);
    }
}
