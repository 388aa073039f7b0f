/*
 * Holds the room's team count (two or four) and maps teams to names, colours and cycling order,
 * while FourTeamsBridge mirrors that count onto a separately loaded FourTeams plugin found by
 * reflection. The host changes the count through HostSetCount, which reassigns players on hidden
 * teams, stores the value as a room property and requests a sync; clients receive it through
 * ApplyRemote. Both paths reset the bridge's timer. FourTeamsSyncRunner's Update calls Tick, which
 * runs its checks at most every half second and, during placement, toggles the plugin until
 * FourEnabled matches TeamConfig.IsFour.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// 可选的四队伍配置。
    ///
    /// 在红/蓝之外增加黄/紫两队，队伍数量由主机设置并写入房间属性。
    /// </summary>
    internal static class TeamConfig
    {
        /// <summary>
        /// Yellow and Purple are cast from the Team enum's underlying values rather than named
        /// members.
        /// </summary>
        public const Team Yellow = (Team)3;
        public const Team Purple = (Team)4;

        public const string RoomKey = "MP16_Teams";
        /// <summary>
        /// Count is only ever 2 or 4. IsFour also requires a mode that allows four teams, so a
        /// stored 4 in a campaign still yields two active teams.
        /// </summary>
        public static int Count { get; private set; } = 2;

        /// <summary>
        /// 标准/经典模式允许4队；战役不允许任何队伍数量改变。
        /// </summary>
        public static bool ModeAllowsFour => GameRoomModeState.Current == GameRoomMode.Sandbox || GameRoomModeState.Current == GameRoomMode.Classic;
        public static bool IsFour => Count == 4 && ModeAllowsFour;
        private static readonly Team[] TwoTeams = { Team.Red, Team.Blue };
        private static readonly Team[] FourTeams = { Team.Red, Team.Blue, Yellow, Purple };
        /// <summary>
        /// ActiveTeams returns the shared static arrays; IsActive and Next read these same
        /// instances.
        /// </summary>
        public static Team[] ActiveTeams => IsFour ? FourTeams : TwoTeams;
        public static bool CanUseFour => FourTeamsBridge.Available;

        public static void Reset() => Count = 2;

        public static void HostSetCount(int count)
        {
            // These cases return with no change: calls made off the server, 4 when the FourTeams
            // plugin is absent or the mode forbids it, any value other than 2 or 4, and the
            // current count.
            if (!Photon.Bolt.BoltNetwork.IsServer || count == 4 && (!CanUseFour || !ModeAllowsFour)
                || (count != 2 && count != 4) || count == Count) return;
            Count = count;
            if (count == 2)
            {
                // Count is already 2 here, so IsActive uses the two-team set. Players on inactive
                // teams alternate Red, Blue in enumeration order; for example, three players on
                // Yellow or Purple become Red, Blue, Red. The list is built first because
                // HostAssign edits the mapping being enumerated.
                int n = 0;
                foreach (uint connectionId in PlayerTeamMapping.GetAllPlayerTeams().Where(kv => !IsActive(kv.Value)).Select(kv => kv.Key).ToList())
                    HostAssign(connectionId, n++ % 2 == 0 ? Team.Red : Team.Blue);
            }
            // The count goes into the room property under RoomKey, then clients are notified and
            // the bridge is told to sync on its next tick.
            RoomPasswordSystem.SetCurrentRoomCustomPropertyPublic(RoomKey, count);
            GameRoomModeState.BroadcastToClients();
            FourTeamsBridge.SyncNow();
            UnityEngine.Debug.Log($"[Caldalin] 队伍数量设置为 {count}");
        }

        public static void ApplyRemote(int count)
        {
            // Invalid or unchanged counts are ignored; unlike HostSetCount, no server or mode
            // check is made here.
            if (count != 2 && count != 4 || Count == count) return;
            Count = count;
            UnityEngine.Debug.Log($"[Caldalin] 收到房间队伍数量: {count}");
            FourTeamsBridge.SyncNow();
        }

        /// <summary>
        /// The result depends on Count and the room mode, so the same team can switch between
        /// active and inactive.
        /// </summary>
        public static bool IsActive(Team team) => Array.IndexOf(ActiveTeams, team) >= 0;
        /// <summary>
        /// 按当前激活队伍顺序切换一队；传入黄/紫这类隐藏队伍时，会回到当前模式的第一队。
        /// </summary>
        public static Team Next(Team team)
        {
            Team[] teams = ActiveTeams;
            // A team not in the active list gives index -1, which wraps to 0: Next(Yellow) in
            // two-team mode returns Red, and Next(Purple) in four-team mode gives (3 + 1) % 4 = 0,
            // also Red.
            int index = Array.IndexOf(teams, team);
            return teams[(index + 1) % teams.Length];
        }

        /// <summary>
        /// 使用已存在的红/蓝/黄/紫写入服务器总表，并通知客户端。
        /// </summary>
        public static bool HostAssign(uint connectionId, Team team)
        {
            // Refuses on clients, for inactive teams and in campaign rooms; the mapping is written
            // before the change event is sent, so a failed write sends nothing.
            if (!Photon.Bolt.BoltNetwork.IsServer || !IsActive(team) || GameRoomModeState.IsCampaign) return false;
            Team oldTeam = PlayerTeamMapping.GetPlayerTeam(connectionId);
            if (!PlayerTeamMapping.SetPlayerTeam(connectionId, team, false)) return false;
            PlayerTeamChangePatches.SendChangeTeamEvent(connectionId, team);
            // For connection id 0, the local team is also set and the placement UI is refreshed.
            if (connectionId == 0u) { PlayerTeamMapping.SetLocalTeam(team); PlacementHostUIPatches.RefreshForLocalTeam(); }
            UnityEngine.Debug.Log($"[Caldalin] 主机更改玩家队伍: ConnectionId={connectionId}, {oldTeam} -> {team}");
            return true;
        }

        // 使用显式黄/紫分支避免在稳定版依赖中要求更高LandfallAPI枚举名。
        public static string Name(Team team)
        {
            if (team == Team.Red) return ModL10n.T("team_red_name");
            if (team == Team.Blue) return ModL10n.T("team_blue_name");
            if (team == Yellow) return ModL10n.T("team_yellow_name");
            if (team == Purple) return ModL10n.T("team_purple_name");
            // Any other team falls back to a formatted name built from its numeric value.
            return ModL10n.F("team_n_fmt", (int)team);
        }

        public static string ColumnTitle(Team team)
        {
            if (team == Team.Red) return ModL10n.T("team_red");
            if (team == Team.Blue) return ModL10n.T("team_blue");
            if (team == Yellow) return ModL10n.T("team_yellow");
            if (team == Purple) return ModL10n.T("team_purple");
            return Name(team);
        }

        public static Color ColorOf(Team team)
        {
            if (team == Team.Red) return new Color(1f, 0.28f, 0.28f);
            if (team == Team.Blue) return new Color(0.32f, 0.58f, 1f);
            if (team == Yellow) return new Color(1f, 0.84f, 0.18f);
            if (team == Purple) return new Color(0.72f, 0.40f, 0.95f);
            // Teams other than the four named ones are drawn white.
            return Color.white;
        }
    }

    /// <summary>
    /// 与 FourTeams 插件的桥接：通过反射检测插件，并把房间的四队伍设置同步到它的开关上。
    /// </summary>
    internal static class FourTeamsBridge
    {
        /// <summary>
        /// Reflection handles are filled once by Resolve; Available needs all four to be found.
        /// </summary>
        private static System.Type pluginType;
        private static System.Reflection.FieldInfo instanceField;
        private static System.Reflection.PropertyInfo fourEnabledProperty;
        private static System.Reflection.MethodInfo toggleMethod;   // ToggleMode()

        // calling：本模组自己调用 ToggleMode 时放行
        private static bool resolved, calling;
        /// <summary>
        /// Tick does nothing before this unscaled time; SyncNow sets it to zero so the next Tick
        /// proceeds.
        /// </summary>
        private static float nextSync;

        public static bool Available
        {
            get { Resolve(); return pluginType != null && instanceField != null && fourEnabledProperty != null && toggleMethod != null; }
        }

        private static void Resolve()
        {
            // Resolution runs at most once; resolved is set before the lookups, so a missing
            // plugin or an exception is not retried.
            if (resolved) return;
            resolved = true;
            try
            {
                pluginType = AccessTools.TypeByName("Lilzalupa.FourTeams.Plugin");
                if (pluginType == null) return;
                instanceField = AccessTools.Field(pluginType, "Instance");
                fourEnabledProperty = AccessTools.Property(pluginType, "FourEnabled");
                toggleMethod = AccessTools.Method(pluginType, "ToggleMode");
            }
            catch (Exception ex) { UnityEngine.Debug.LogWarning($"[Caldalin] FourTeams 检测失败: {ex.Message}"); }
        }

        public static void ApplyPatches()
        {
            if (!Available) { UnityEngine.Debug.Log("[Caldalin] 未检测到 FourTeams，四队伍选项不可用"); return; }

            var harmony = new Harmony("Caldalin.FourTeamsBridge");
            // Only ToggleMode is patched, and only when all plugin members were found.
            harmony.Patch(toggleMethod, prefix: new HarmonyMethod(typeof(FourTeamsBridge), nameof(ToggleModePrefix)));

            MainThreadDispatch.Init();
            // A hidden object kept across scene loads carries the runner, so Tick keeps firing
            // after a scene change.
            var go = new GameObject("MP16_FourTeamsSync");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<FourTeamsSyncRunner>();
            UnityEngine.Debug.Log("[Caldalin] FourTeams 联机同步已启用");
        }

        /// <summary>
        /// 联机中只允许本模组切换 FourTeams 开关。
        /// </summary>
        private static bool ToggleModePrefix() { return calling || !Photon.Bolt.BoltNetwork.IsRunning; }

        public static bool IsEnabled()
        {
            // Any reflection or cast failure reads as disabled.
            try
            { object instance = instanceField?.GetValue(null); return instance != null && (bool)fourEnabledProperty.GetValue(instance, null); }
            catch { return false; }
        }

        public static void SyncNow() { nextSync = 0f; }

        /// <summary>
        /// 每0.5秒把我们的4队伍状态套到FourTeams上（客户端靠这个获得房间下发的状态）。
        /// 只在联机运行中、非主菜单场景且处于布置阶段时切换。
        /// </summary>
        internal static void Tick()
        {
            // The timer is advanced before the other checks, so a tick that returns early still
            // waits another 0.5 seconds unless SyncNow resets it.
            if (Time.unscaledTime < nextSync) return;
            nextSync = Time.unscaledTime + 0.5f;
            if (!Photon.Bolt.BoltNetwork.IsRunning || !Available) return;

            // 同步只发生在布置阶段
            var gsm = ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>();
            if (gsm == null || gsm.GameState != Landfall.TABS.GameState.GameState.PlacementState
                || TABSSceneManager.IsInMainMenuScene()) return;

            bool want = TeamConfig.IsFour;
            // ToggleMode flips the plugin's state, so it is called only when the current and
            // wanted states differ.
            if (want == IsEnabled()) return;

            object instance = instanceField.GetValue(null);
            if (instance == null) return;
            // calling is raised around the invoke so ToggleModePrefix lets this call through while
            // Bolt is running; finally clears it even when the invoke throws.
            calling = true;
            try { toggleMethod.Invoke(instance, null); }
            catch (Exception ex) { UnityEngine.Debug.LogWarning($"[Caldalin] 切换 FourTeams 区域失败: {ex.Message}"); }
            finally { calling = false; }
            // The state is read again because the toggle may have thrown or not taken effect; a
            // remaining mismatch is retried on a later tick.
            if (IsEnabled() == want)
                UnityEngine.Debug.Log($"[Caldalin] FourTeams 区域已{(want ? "开启" : "关闭")}");
        }
    }

    /// <summary>挂在常驻物体上把 <see cref="FourTeamsBridge.Tick"/> 接进Unity更新循环。</summary>
    internal class FourTeamsSyncRunner : MonoBehaviour
    {
        private void Update() { FourTeamsBridge.Tick(); }
    }
}
