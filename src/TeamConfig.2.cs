/*
 * Holds the room's team count (2 or 4), along with the active team list and the team names and
 * colors, and keeps the FourTeams plugin's four-team mode in step with that count. On the host,
 * HostSetCount moves players off teams that become inactive, writes the count to a room custom
 * property and broadcasts it; clients take it in through ApplyRemote. Both paths call
 * FourTeamsBridge.SyncNow, which clears the throttle so the next Tick from the per-frame runner
 * toggles the plugin during placement. FourTeamsInterop blocks the plugin's ToggleMode during a
 * network session unless the call comes through Toggle.
 */
using System.Linq;
using Photon.Bolt;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.GameState;

namespace Caldalin
{
    /// <summary>
    /// 最多四队。队伍数量由主机写入房间自定义属性并广播给客户端。
    /// </summary>
    static class TeamConfig
    {
        /// <summary>
        /// Yellow and Purple are the game's own Team values, used as the third and fourth teams.
        /// </summary>
        public const Team Yellow = Team.TeamYellow;
        public const Team Purple = Team.TeamPurple;
        /// <summary>
        /// The room custom property key that carries the team count.
        /// </summary>
        public const string RoomKey = "MP16_Teams";

        private static readonly Team[] TwoTeams = { Team.TeamRed, Team.TeamBlue };
        private static readonly Team[] FourTeams = { Team.TeamRed, Team.TeamBlue, Yellow, Purple };

        /// <summary>
        /// Starts at 2, and Reset returns it to 2; the other writers only ever store 2 or 4.
        /// </summary>
        public static int Count { get; private set; } = 2;
        /// <summary>仅经典/战役模式允许四队。</summary>
        public static bool ModeAllowsFour => GameRoomModeState.Current == GameRoomMode.Classic || GameRoomModeState.Current == GameRoomMode.Campaign;
        /// <summary>
        /// A stored 4 still reads as two teams when the room mode does not allow four. Example:
        /// with Count 4 in a mode other than Classic or Campaign, ActiveTeams is red and blue.
        /// </summary>
        public static bool IsFour => Count == 4 && ModeAllowsFour;
        public static Team[] ActiveTeams => IsFour ? FourTeams : TwoTeams;
        public static bool CanUseFour => FourTeamsBridge.Available;

        public static void Reset() { Count = 2; }

        public static void HostSetCount(int count)
        {
            // Only the server may change the count, 4 needs both the plugin and a mode that allows
            // it, any value other than 2 or 4 is ignored, and an unchanged count returns before
            // anything is rebroadcast.
            if (!BoltNetwork.IsServer || (count == 4 && (!CanUseFour || !ModeAllowsFour)) || (count != 2 && count != 4) || count == Count)
                return;
            // Count is set first, so IsActive already reflects two teams when picking which
            // players to move and when HostAssign validates red and blue.
            Count = count;
            if (count == 2)
            {
                // Players on yellow or purple are handed out red, blue, red, and so on, in the
                // mapping's order. The keys are copied to a list before HostAssign changes the
                // mapping.
                int index = 0;
                foreach (uint connectionId in PlayerTeamMapping.GetAllPlayerTeams()
                    .Where(kv => !IsActive(kv.Value))
                    .Select(kv => kv.Key)
                    .ToList())
                {
                    HostAssign(connectionId, index++ % 2 == 0 ? Team.TeamRed : Team.TeamBlue);
                }
            }
            RoomPasswordSystem.SetCurrentRoomCustomPropertyPublic(RoomKey, count);
            GameRoomModeState.BroadcastToClients();
            FourTeamsBridge.SyncNow();
            Debug.Log($"[Caldalin] 队伍数量设置为 {count}");
        }

        public static void ApplyRemote(int count)
        {
            // Invalid counts are dropped, and a repeated count changes nothing and starts no
            // resync.
            if (count != 2 && count != 4) return;
            if (Count != count) { Count = count; Debug.Log($"[Caldalin] 收到房间队伍数量: {count}"); FourTeamsBridge.SyncNow(); }
        }

        public static bool IsActive(Team team) => System.Array.IndexOf(ActiveTeams, team) >= 0;
        public static Team Next(Team team)
        {
            var teams = ActiveTeams;
            int index = System.Array.IndexOf(teams, team);
            // Wraps around the active teams. Example: with two teams, Blue gives Red; a team that
            // is not active gives index -1, so Next returns the first team, Red.
            return teams[(index + 1) % teams.Length];
        }

        /// <summary>
        /// 主机更改任意在场玩家的队伍，并向指定玩家下发 Change_Team 事件。
        /// </summary>
        public static bool HostAssign(uint connectionId, Team team)
        {
            // Refuses on clients, for inactive teams, and in campaign room mode.
            if (!BoltNetwork.IsServer || !IsActive(team) || GameRoomModeState.IsCampaign) return false;
            Team original = PlayerTeamMapping.GetPlayerTeam(connectionId);
            // If the mapping rejects the change, no Change_Team event is sent.
            if (!PlayerTeamMapping.SetPlayerTeam(connectionId, team, false)) return false;

            PlayerTeamChangePatches.SendChangeTeamEvent(connectionId, team);

            // For connection id 0, the local team and the host placement UI are also updated
            // directly.
            if (connectionId == 0)
            {
                PlayerTeamMapping.SetLocalTeam(team);
                PlacementHostUIPatches.RefreshForLocalTeam();
            }
            Debug.Log($"[Caldalin] 主机更改玩家队伍: ConnectionId={connectionId}, {original} -> {team}");
            return true;
        }

        public static string Name(Team team)
        {
            if (team == Team.TeamRed) return ModL10n.T("team_red_name");
            if (team == Team.TeamBlue) return ModL10n.T("team_blue_name");
            if (team == Yellow) return ModL10n.T("team_yellow_name");
            if (team == Purple) return ModL10n.T("team_purple_name");
            // Any other team falls back to a formatted name that uses its numeric enum value.
            return ModL10n.F("team_n_fmt", (int)team);
        }
        public static string ColumnTitle(Team team)
        {
            if (team == Team.TeamRed) return ModL10n.T("team_red");
            if (team == Team.TeamBlue) return ModL10n.T("team_blue");
            if (team == Yellow) return ModL10n.T("team_yellow");
            if (team == Purple) return ModL10n.T("team_purple");
            return Name(team);
        }
        public static Color ColorOf(Team team)
        {
            if (team == Team.TeamRed) return new Color(1f, .28f, .28f);
            if (team == Team.TeamBlue) return new Color(.32f, .58f, 1f);
            if (team == Yellow) return new Color(1f, .84f, .18f);
            if (team == Purple) return new Color(.72f, .4f, .95f);
            // Teams other than the four known ones are drawn white.
            return Color.white;
        }
    }

    /// <summary>
    /// FourTeams 插件的联机同步桥接：在布置阶段按房间队伍数量切换其四队模式。
    /// </summary>
    static class FourTeamsBridge
    {
        /// <summary>
        /// The plugin is detected by this id in the BepInEx chainloader's loaded plugins.
        /// </summary>
        private const string FourTeamsGuid = "lilzalupa.tabs.fourteams";
        /// <summary>
        /// An unscaled-time deadline for the next sync; SyncNow sets it to 0, so the next Tick acts
        /// at once.
        /// </summary>
        private static float nextSync;

        public static bool Available => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(FourTeamsGuid);

        /// <summary>
        /// 存在 FourTeams 时安装 ToggleMode 补丁并创建常驻同步对象。
        /// </summary>
        public static void ApplyPatches()
        {
            // Without the plugin, no patch is installed and no runner is created, so Tick is never
            // driven.
            if (!Available)
            {
                Debug.Log("[Caldalin] 未检测到 FourTeams，四队伍选项不可用");
                return;
            }
            var harmony = new HarmonyLib.Harmony("Caldalin.FourTeamsBridge");
            FourTeamsInterop.Patch(harmony);
            // A hidden object that survives scene loads, so the runner keeps calling Tick across
            // scenes.
            var go = new GameObject("MP16_FourTeamsSync");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<FourTeamsSyncRunner>();
            Debug.Log("[Caldalin] FourTeams 联机同步已启用");
        }
        public static bool IsEnabled() => Available && FourTeamsInterop.IsEnabled();
        public static void SyncNow() => nextSync = 0f;
        internal static void Tick()
        {
            // Runs at most every 0.5 seconds of unscaled time, so a paused or slowed time scale
            // does not stop syncing.
            if (Time.unscaledTime < nextSync) return;
            nextSync = Time.unscaledTime + .5f;
            if (!BoltNetwork.IsRunning || !Available) return;
            var gameState = ServiceLocator.GetService<GameStateManager>();
            // Acts only while a Bolt session is running, during placement, outside the main menu.
            if (gameState == null || gameState.GameState != GameState.PlacementState || TABSSceneManager.IsInMainMenuScene()) return;
            bool wanted = TeamConfig.IsFour;
            // Toggle flips the mode, so it is called only when the current state differs from the
            // wanted one, and the log confirms the state only if the flip landed.
            if (wanted != FourTeamsInterop.IsEnabled()) { FourTeamsInterop.Toggle(); if (FourTeamsInterop.IsEnabled() == wanted) Debug.Log($"[Caldalin] FourTeams 区域已{(wanted ? "开启" : "关闭")}"); }
            var scene = SceneSettings.Instance;
            // While four-team mode is on, the scene's team edge is forced to the circle layout.
            if (wanted && FourTeamsInterop.IsEnabled() && scene != null && scene.m_EdgeType != TeamEdge.EdgeType.Circle)
            {
                scene.SetType(TeamEdge.EdgeType.Circle);
                Debug.Log("[Caldalin] FourTeams 区域布局已统一为圆形四象限");
            }
        }
    }

    /// <summary>联机运行时只允许本桥接调用 ToggleMode。</summary>
    static class FourTeamsInterop
    {
        /// <summary>
        /// True only while Toggle is calling ToggleMode, which lets the prefix tell its own calls
        /// apart.
        /// </summary>
        private static bool calling;
        /// <summary>
        /// NoInlining keeps the plugin type references inside these small methods, which callers
        /// reach only after checking Available.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Patch(HarmonyLib.Harmony harmony)
        {
            harmony.Patch(HarmonyLib.AccessTools.Method(typeof(Lilzalupa.FourTeams.Plugin), "ToggleMode"),
                new HarmonyLib.HarmonyMethod(typeof(FourTeamsInterop), nameof(ToggleModePrefix)));
        }
        /// <summary>
        /// ToggleMode runs when no Bolt session is active or when Toggle is calling it; otherwise
        /// the prefix skips it.
        /// </summary>
        private static bool ToggleModePrefix() => calling || !BoltNetwork.IsRunning;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool IsEnabled() { var p = Lilzalupa.FourTeams.Plugin.Instance; return p != null && p.FourEnabled; }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Toggle() { var p = Lilzalupa.FourTeams.Plugin.Instance; if (p == null) return; calling = true; try { p.ToggleMode(); } finally { calling = false; } }
    }

    /// <summary>每帧驱动 FourTeams 同步。</summary>
    class FourTeamsSyncRunner : MonoBehaviour { private void Update() => FourTeamsBridge.Tick(); }
}
