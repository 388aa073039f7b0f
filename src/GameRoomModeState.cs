/*
 * Tracks the room's game mode as two values: Selected, which the host picked, and Current, which
 * is the mode in effect. The host stores Selected in a room custom property and pushes Current,
 * plus the team count, to Bolt connections as a six-byte PlayerInfoEvent. Clients pick the mode up
 * from either the session property or that packet. Whenever Current becomes Campaign, all players
 * are forced onto the Red team. Reset keeps the host's choice only while a room is being created.
 */
using System;
using Photon.Bolt;
using UnityEngine;

namespace Caldalin
{
    /// <summary>房主选择的对局模式；Reset 时建房/换图/断开会回到沙盒默认。</summary>
    internal static class GameRoomModeState
    {
        internal const string ROOM_MODE_KEY = "MP16_Mode";
        /// <summary>
        /// Fills bytes 0–3 of the packet built in SendToConnection. The mode byte and the team
        /// count come after it.
        /// </summary>
        internal const uint MODE_MARKER = 0xCAFE000A;

        public static GameRoomMode Current { get; set; } = GameRoomMode.Sandbox;
        public static GameRoomMode Selected { get; private set; } = GameRoomMode.Sandbox;
        public static bool IsSandbox => Current == GameRoomMode.Sandbox;

        /// <summary>
        /// Unlike IsSandbox, these checks also need a running Bolt session. With Current set to
        /// Classic and no session, both IsClassic and IsSandbox are false.
        /// </summary>
        public static bool IsClassic =>
            BoltNetwork.IsRunning && Current == GameRoomMode.Classic;

        public static bool IsPlunder =>
            BoltNetwork.IsRunning && Current == GameRoomMode.Plunder;

        public static bool IsCampaign =>
            BoltNetwork.IsRunning && Current == GameRoomMode.Campaign;

        /// <summary>经典式预算（征服/战役）。</summary>
        public static bool UsesVanillaBudget => IsClassic || IsCampaign;

        /// <summary>经典式仓库/选色（征服/战役）。</summary>
        public static bool UsesClassicClientPlace => IsClassic || IsCampaign;

        public static string DisplayName => GetDisplayName(Current);

        public static string GetDisplayName(GameRoomMode mode)
        {
            switch (mode)
            {
                case GameRoomMode.Classic: return ModL10n.T("mode_classic");
                case GameRoomMode.Plunder: return ModL10n.T("mode_plunder");
                case GameRoomMode.Campaign: return ModL10n.T("mode_campaign");
                default: return ModL10n.T("mode_sandbox");
            }
        }

        /// <summary>
        /// Any other string, including "0", null or "4", yields Sandbox.
        /// </summary>
        public static GameRoomMode ParseMode(string v)
        {
            switch (v)
            {
                case "1": return GameRoomMode.Classic;
                case "2": return GameRoomMode.Plunder;
                case "3": return GameRoomMode.Campaign;
                default: return GameRoomMode.Sandbox;
            }
        }

        /// <summary>
        /// Both values are set so the choice takes effect locally before WriteToSession publishes
        /// it.
        /// </summary>
        public static void Select(GameRoomMode mode)
        {
            Selected = mode;
            Current = mode;
            if (mode == GameRoomMode.Campaign)
                PlayerTeamMapping.ForceAllPlayersTeam(Landfall.TABS.Team.Red);
        }

        public static void Reset()
        {
            // 建房前的 StartSession→Reset 不能冲掉多队设置（否则恢复建房立刻缩成 1 队）。
            TeamConfig.Reset();
            // While a room is being created, Current is restored from Selected, so the host's pick
            // survives the Reset that precedes session start.
            if (RoomPasswordSystem.IsCreatingRoom)
                Current = Selected;
            else
            {
                Selected = GameRoomMode.Sandbox;
                Current = GameRoomMode.Sandbox;
            }
        }

        public static void ReadFromSession()
        {
            try
            {
                // A missing or unknown value reaches ParseMode and becomes Sandbox. If the lookup
                // throws, the catch leaves Current unchanged.
                var s = RoomPasswordSystem.GetCurrentRoomCustomString(ROOM_MODE_KEY);
                switch (s)
                {
                    case "1": Current = GameRoomMode.Classic; break;
                    case "2": Current = GameRoomMode.Plunder; break;
                    case "3": Current = GameRoomMode.Campaign; break;
                    case "0": Current = GameRoomMode.Sandbox; break;
                    default:  Current = ParseMode(s); break;
                }
                if (Current == GameRoomMode.Campaign)
                    PlayerTeamMapping.ForceAllPlayersTeam(Landfall.TABS.Team.Red);

                // Only clients adopt the team count from the session; the server keeps its own
                // TeamConfig.
                if (!Photon.Bolt.BoltNetwork.IsServer &&
                    int.TryParse(RoomPasswordSystem.GetCurrentRoomCustomString("MP16_Teams"), out var tc))
                    TeamConfig.ApplyRemote(tc);
            }
            catch { }
        }

        public static void WriteToSession()
        {
            if (!Photon.Bolt.BoltNetwork.IsServer) return;
            Current = Selected;
            // The value is stored as an int and read back as a string in ReadFromSession. For
            // example, Plunder stored as 2 reads back as "2".
            RoomPasswordSystem.SetCurrentRoomCustomPropertyPublic(ROOM_MODE_KEY, (int)Selected);
            if (Current == GameRoomMode.Campaign)
                PlayerTeamMapping.ForceAllPlayersTeam(Landfall.TABS.Team.Red);
            BroadcastToClients();
        }

        public static void ApplyFromPacket(byte[] data)
        {
            // Layout is bytes 0–3 marker, byte 4 mode, byte 5 team count. A five-byte packet
            // changes the mode but leaves the teams as they are.
            if (data == null || data.Length < 5) return;
            Current = data[4] == 1 ? GameRoomMode.Classic
                    : data[4] == 2 ? GameRoomMode.Plunder
                    : data[4] == 3 ? GameRoomMode.Campaign
                    : GameRoomMode.Sandbox;
            if (Current == GameRoomMode.Campaign)
                PlayerTeamMapping.ForceAllPlayersTeam(Landfall.TABS.Team.Red);
            if (data.Length >= 6) TeamConfig.ApplyRemote(data[5]);
            // Runs after the team settings change, so the placement UI reflects the new mode and
            // team count.
            PlacementHostUIPatches.RefreshForLocalTeam();
        }

        public static void BroadcastToClients()
        {
            // Sending requires a running server with a connection list. Null entries are skipped
            // one by one.
            if (!Photon.Bolt.BoltNetwork.IsServer || !Photon.Bolt.BoltNetwork.IsRunning || Photon.Bolt.BoltNetwork.Connections == null)
                return;
            foreach (var c in Photon.Bolt.BoltNetwork.Connections)
                if (c != null) SendToConnection(c);
        }

        public static void SendToConnection(Photon.Bolt.BoltConnection dest)
        {
            if (!Photon.Bolt.BoltNetwork.IsServer || dest == null) return;
            try
            {
                var evt = Photon.Bolt.PlayerInfoEvent.Create(dest, Photon.Bolt.ReliabilityModes.ReliableOrdered);
                if (evt != null)
                {
                    // PlayerInfoEvent is reused as the carrier, marked by this name and the marker
                    // bytes.
                    evt.PlayerName = "ROOM_MODE";
                    var data = new byte[6];
                    BitConverter.GetBytes(MODE_MARKER).CopyTo(data, 0);
                    data[4] = (byte)Current;
                    // The team count travels as a single byte. For example, 3 teams gives data[5]
                    // = 3.
                    data[5] = (byte)TeamConfig.Count;
                    evt.BinaryData = data;
                    evt.Send();
                }
            }
            catch (Exception ex) { UnityEngine.Debug.LogWarning($"[Caldalin] 发送房间模式失败: {ex.Message}"); }
        }
    }
}
