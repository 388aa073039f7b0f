/*
 * Loads the multiplayer mod through BepInEx by reading one config value and then applying every
 * feature's patches and initializers in a fixed sequence from Awake. The region setting is read
 * into RegionFixPatches.DefaultRegion before any patching, so the value is already set when
 * RegionFixPatches.ApplyPatches runs further down. MainThreadDispatch.Init also comes before all
 * patch sets. All the calls share one try block, so an exception in any of them skips every call
 * after it and only logs the error.
 */
using System;
using BepInEx;

namespace Caldalin
{
    /// <summary>
    /// The soft dependency lets this plugin load whether or not the four-teams plugin is installed;
    /// when that plugin is present, BepInEx loads it first.
    /// </summary>
    [BepInPlugin("Caldalin.Initializer", "Online Mod +", "1.1.0")]
    [BepInDependency("dorberel.tabs.fourteams", BepInDependency.DependencyFlags.SoftDependency)]
    internal class CaldalinInitializer : BaseUnityPlugin
    {
        /// <summary>
        /// Unity calls Awake once when the plugin component is created, so this is the single entry
        /// point for all setup below.
        /// </summary>
        private void Awake()
        {
            Logger.LogInfo("[Caldalin] 开始初始化16人联机Mod...");

            try
            {
                // Config.Bind creates the "Network" / "PhotonRegion" entry with "asia" as its
                // default on first run and returns the stored entry afterwards; only its current
                // Value is copied, so later edits to the config entry do not reach DefaultRegion.
                RegionFixPatches.DefaultRegion = Config.Bind("Network", "PhotonRegion", "asia",
                        "Photon region used to create and list rooms when the game has none set " +
                        "(e.g. asia, eu, us, usw, sa, jp, kr, in, au). Everyone who plays together must use the same value.")
                    .Value;

                // Runs before every patch set because later code, such as the ready-state handling
                // in NetworkBattleControllerPatches, queues coroutines through MainThreadDispatch.
                MainThreadDispatch.Init();

                Logger.LogInfo("[Caldalin] 应用Harmony补丁...");

                // The order of these calls is the order in which features are set up; moving one
                // past a call that throws means it is never applied.
                PhotonP2PPatches.ApplyPatches();
                ModL10n.ApplyPatches();
                RoomMaxPlayersPatches.ApplyPatches();
                RoomOpenPatches.ApplyPatches();
                PlayerTeamMapping.Initialize();
                NetworkServicePatches.ApplyPatches();
                BoltConnectionPatches.ApplyPatches();
                GameModeSwitchPatches.ApplyPatches();
                NetworkBattleControllerPatches.ApplyPatches();
                SceneSyncManager.ApplyPatches();
                UnitLookupCache.ApplyPatches();
                UnitPlacementSync.ApplyPatches();
                UnitStateSync.Initialize();
                UnitSyncFix.ApplyPatches();
                PhaseSync.ApplyPatches();
                CoreFixes.ApplyPatches();
                UnitIdentityFixes.ApplyPatches();
                FourTeamsBridge.ApplyPatches();
                ForeignForcesInterop.ApplyPatches();
                UnitPlacementRestrictionsPatch.ApplyPatches();
                UnitOwnershipSystem.ApplyPatches();
                PossessionSync.ApplyPatches();
                CavalryPossessionPatches.ApplyPatches();
                TankPossessionSync.ApplyPatches();
                PossessedSkillSyncPatches.ApplyPatches();
                HostCombatAuthorityPatches.ApplyPatches();
                ClientPossessionGuardPatch.ApplyPatches();
                UnitHealthSync.ApplyPatches();
                UnitAnimationFix.ApplyPatches();
                DodgeMovePatches.ApplyPatches();
                ClientUphillSyncPatches.ApplyPatches();
                UnitStateBroadcast.ApplyPatches();
                WeaponCombatSyncPatches.ApplyPatches();
                WeaponHoldFixPatches.ApplyPatches();
                WeaponHoldPositionSync.ApplyPatches();
                BattleRestartPatches.ApplyPatches();
                PlacementHostUIPatches.ApplyPatches();
                BattleRestartUnitSync.ApplyPatches();
                NetworkQuitControllerPatches.ApplyPatches();
                SettingsEscapePatches.ApplyPatches();
                BugDlcPatches.ApplyPatches();
                TeamSyncSystem.ApplyPatches();
                FriendOnlyRoomPatches.ApplyPatches();
                RegionFixPatches.ApplyPatches();
                RoomPasswordSystem.ApplyPatches();
                RoomPasswordJoinPatches.ApplyPatches();
                PlayerTeamChangePatches.ApplyPatches();
                RoomInfoUIManager.Initialize();
                RoomPasswordUIManager.Initialize();
                MapSelectionUIManager.Initialize();
                ModLobbyUIManager.Initialize();
                MainMenuModButtonPatch.ApplyPatches();
                MapVotePatches.ApplyPatches();
                BlindModePatches.ApplyPatches();
                KickPlayerSystem.Initialize();
                FactionRestrictionPatches.ApplyPatches();
                CustomUnitNetworkPatches.ApplyPatches();
                UnitSpawnerPatches.ApplyPatches();
                UnitTransformSyncPatches.ApplyPatches();
                ChatSystem.Initialize();
                ChatUIManager.Initialize();
                KillFeedSystem.ApplyPatches();
                // KillFeedSystem is the only type here given both a patch call and an Initialize
                // call.
                KillFeedSystem.Initialize();
                PlunderModeSystem.Initialize();
                CampaignModeSystem.Initialize();

                Logger.LogInfo("[Caldalin] 16人联机Mod初始化完成（主机/客户端一体）！");
                Logger.LogInfo("[Caldalin] 支持最多16人联机，F1房间信息");
            }
            catch (Exception ex)
            {
                // Failure is logged but not rethrown, so the game keeps running with only the
                // features set up before the throwing call.
                Logger.LogError($"[Caldalin] 初始化失败: {ex.Message}\n{ex.StackTrace}");
            }
        }
    }
}
