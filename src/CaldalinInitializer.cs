/*
 * Plugin entry point for a multiplayer mod. When BepInEx loads it, it reads the Photon region
 * setting and then runs a fixed sequence of patch-installation and initialization calls, one per
 * subsystem, inside a single try block. The order matters where one step feeds another: the region
 * value is stored before any patches are applied, and the team mapping is set up before the
 * network service patches. A small static helper owns one persistent lobby UI object, creates it
 * on demand and forwards show and hide requests to it.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Caldalin;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// ModLobby UI 管理器（房间列表 / 大厅）
    /// </summary>
    internal static class ModLobbyUIManager
    {
        /// <summary>
        /// Host object for the lobby UI component, kept across scene loads. Its null state is what
        /// marks the manager as not yet initialized.
        /// </summary>
        private static GameObject uiObject;
        /// <summary>
        /// Cached reference to the component on uiObject, so the show and hide methods don't have
        /// to look it up each time.
        /// </summary>
        private static ModLobbyUI ui;

        /// <summary>
        /// Safe to call repeatedly: the guard on uiObject means later calls create nothing, so only
        /// one lobby UI object ever exists.
        /// </summary>
        public static void Initialize()
        {
            if (uiObject == null)
            {
                uiObject = new GameObject("Caldalin_ModLobbyUI");
                ui = uiObject.AddComponent<ModLobbyUI>();
                // Without this, the first scene change would destroy the UI object, leaving stale
                // references that later calls would have to notice.
                UnityEngine.Object.DontDestroyOnLoad(uiObject);
                Debug.Log("[Caldalin] ModLobbyUI 已初始化");
            }
        }

        public static void ShowRoomList()
        {
            // Creates the UI lazily if Awake has not run yet. If uiObject already exists but ui is
            // null, Initialize changes nothing, and the null-conditional call below does nothing.
            if (ui == null) Initialize();
            ui?.ShowList();
        }

        public static void ShowLobby()
        {
            if (ui == null) Initialize();
            ui?.ShowLobby();
        }

        public static void Hide()
        {
            // Does nothing when the UI was never created, so calling Hide before any Show is
            // harmless.
            ui?.Hide(false);
        }
    }

    /// <summary>
    /// Multiplayer 16 主初始化器
    /// 主机与房客使用完全相同的初始化逻辑和Mod，通过网络自动协调
    /// </summary>
    [BepInPlugin("Caldalin.Initializer", "Online Mod +", "1.0.0")]
    [BepInDependency("dorberel.tabs.fourteams", BepInDependency.DependencyFlags.SoftDependency)]
    internal class CaldalinInitializer : BaseUnityPlugin
    {
        /// <summary>
        /// Unity calls this once, when BepInEx adds the plugin component. Every subsystem is set up
        /// from here in one pass.
        /// </summary>
        private void Awake()
        {
            Logger.LogInfo("[Caldalin] 开始初始化16人联机Mod...");

            try
            {
                // Config.Bind creates the entry with the default "asia" if the config file lacks
                // it. The value is copied into the static field once at startup, so later changes
                // to the entry are not seen by this assignment. It is set before
                // RegionFixPatches.ApplyPatches runs further down.
                RegionFixPatches.DefaultRegion = Config.Bind(
                    "Network", "PhotonRegion", "asia",
                    "Photon region used to create and list rooms when the game has none set (e.g. asia, eu, us, usw, sa, jp, kr, in, au). Everyone who plays together must use the same value.").Value;

                // 初始化主线程调度机制（最先执行，确保其他Mod可以使用）
                MainThreadDispatch.Init();

                // 基础补丁
                Logger.LogInfo("[Caldalin] 应用Harmony补丁...");
                PhotonP2PPatches.ApplyPatches();
                ModL10n.ApplyPatches();
                RoomMaxPlayersPatches.ApplyPatches();
                RoomOpenPatches.ApplyPatches();
                // Infer each real player's team from its actor position — must run
                // BEFORE NetworkServicePatches (host scene load / client spawn reads this mapping)
                // so units always get the right team even if NetworkMainThread never runs.
                PlayerTeamMapping.Initialize();
                NetworkServicePatches.ApplyPatches();
                BoltConnectionPatches.ApplyPatches();
                GameModeSwitchPatches.ApplyPatches();
                NetworkBattleControllerPatches.ApplyPatches();

                // 场景同步
                SceneSyncManager.ApplyPatches();

                // 单位查找缓存
                UnitLookupCache.ApplyPatches();

                // 单位放置同步
                UnitPlacementSync.ApplyPatches();

                // 单位状态同步（动画、受伤、死亡）
                UnitStateSync.Initialize();

                // 单位同步修复
                UnitSyncFix.ApplyPatches();

                // 阶段同步（购买/布阵计时器）
                PhaseSync.ApplyPatches();
                // 核心修复
                CoreFixes.ApplyPatches();
                // 实时状态广播（移动/射击/建造/攻城/动画）
                UnitIdentityFixes.ApplyPatches();

                // 单位放置限制Patch
                FourTeamsBridge.ApplyPatches();
                UnitPlacementRestrictionsPatch.ApplyPatches();

                // 单位所有权系统
                UnitOwnershipSystem.ApplyPatches();

                // 附身同步
                PossessionSync.ApplyPatches();
                CavalryPossessionPatches.ApplyPatches();
                // 坦克附身同步
                TankPossessionSync.ApplyPatches();

                // 附身时技能使用
                PossessedSkillSyncPatches.ApplyPatches();

                // 主机是单位战斗逻辑的唯一真源（镜像 SP：攻击结算/治疗/弹药/斩杀/经验）
                HostCombatAuthorityPatches.ApplyPatches();
                // 客户端安全网：谁没附身谁是哑终端，离开本地计算一律拦截
                ClientPossessionGuardPatch.ApplyPatches();

                // 单位血量同步（没被附身时血量由主机权威同步，补齐 S 键逃跑等路径）
                UnitHealthSync.ApplyPatches();

                // 单位动画修复
                UnitAnimationFix.ApplyPatches();

                // 闪避即位移：MyAI move 状态用 state.dodging 决定速度，
                // 网络事件路上的"【军】动作X"guid 匹配失败被丢弃 → 客户端残留 dodging=false 卡住。
                // 这补丁把同侧近邻的 move 困死单位的 dodging 清零，并程序性地把位置+朝向带过去。
                DodgeMovePatches.ApplyPatches();

                // 上坡卡顿问题修复：重写位置同步系统
                ClientUphillSyncPatches.ApplyPatches();

                // 单位状态广播（全部化整为零方案）
                UnitStateBroadcast.ApplyPatches();

                // 战斗本体全部化整为零（让本地服务器替接线）
                WeaponCombatSyncPatches.ApplyPatches();

                // 战局重置同步（复活/重新回合时同步清除死亡状态）
                BattleRestartPatches.ApplyPatches();

                // 主机放置界面固定显示
                PlacementHostUIPatches.ApplyPatches();

                // 基础UI
                BattleRestartUnitSync.ApplyPatches();
                NetworkQuitControllerPatches.ApplyPatches();
                SettingsEscapePatches.ApplyPatches();
                BugDlcPatches.ApplyPatches();

                // 队伍同步系统（阵容选择同步，确保主机和客户端看到相同的队伍）
                TeamSyncSystem.ApplyPatches();

                // 仅朋友房间功能（对齐FindFriendCS官方，细补丁可失败不阻止主流程）
                FriendOnlyRoomPatches.ApplyPatches();

                // Region修复（LAN房间本来就已经勾了InLobby，这补丁是为了社交类房间而来）
                RegionFixPatches.ApplyPatches();

                // 房间密码系统
                RoomPasswordSystem.ApplyPatches();
                RoomPasswordJoinPatches.ApplyPatches();

                // 玩家阵营中途切换（主机端入口——几乎无视野的最小可行切换）
                PlayerTeamChangePatches.ApplyPatches();

                // 房间信息UI
                RoomInfoUIManager.Initialize();
                RoomPasswordUIManager.Initialize();
                MapSelectionUIManager.Initialize();
                // Creates the lobby UI object eagerly at startup. ShowRoomList and ShowLobby still
                // fall back to lazy creation if this line was never reached.
                ModLobbyUIManager.Initialize();

                // 地图选择系统
                MainMenuModButtonPatch.ApplyPatches();
                MapVotePatches.ApplyPatches();

                // 屏蔽对方功能
                BlindModePatches.ApplyPatches();

                // 踢人功能
                KickPlayerSystem.Initialize();

                // 房间阵营限制
                FactionRestrictionPatches.ApplyPatches();

                // 自定义兵种 + spawner 移动同步
                CustomUnitNetworkPatches.ApplyPatches();
                UnitSpawnerPatches.ApplyPatches();
                UnitTransformSyncPatches.ApplyPatches();

                // 聊天系统
                ChatSystem.Initialize();
                ChatUIManager.Initialize();

                // 击杀提示系统
                KillFeedSystem.ApplyPatches();
                KillFeedSystem.Initialize();

                // 掠夺模式（16人FFA混战）
                PlunderModeSystem.Initialize();

                // 战役成长同步（战役局中击杀增益）
                CampaignModeSystem.Initialize();

                // Reached only if every earlier call returned without throwing. An exception at
                // any step skips all the steps after it.
                Logger.LogInfo("[Caldalin] 16人联机Mod初始化完成（主机/客户端一体）！");
                Logger.LogInfo($"[Caldalin] 支持最多16人联机，F1房间信息");
            }
            catch (Exception ex)
            {
                // The exception is logged with its stack trace and not rethrown. Steps that had
                // already run are not undone, so the mod can be left partly initialized.
                Logger.LogError($"[Caldalin] 初始化失败: {ex.Message}\n{ex.StackTrace}");
            }
        }
    }
}
