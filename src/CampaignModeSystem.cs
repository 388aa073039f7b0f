/*
 * Adds networked multiplayer campaign play by patching the game's campaign, map-selection and
 * placement code with Harmony prefixes and postfixes. Each patch changes behaviour only while
 * GameRoomModeState.IsCampaign is set. The host binds a campaign and a level index into
 * CampaignPlayerDataHolder's static state through reflection, broadcasts that binding, and then
 * starts the level's map. Clients receive the same (mod id, campaign id, level index) triple,
 * either as a 16-byte packet or as a 12-byte tail on map-start data, and rebind through
 * ApplyRemote. Placement patches read the bound level to limit factions and units and to hide the
 * blue side's controls, while a scene-entry postfix records which index last loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Photon.Bolt;
using DM;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.Workshop;
using TFBGames;
using UnityEngine.Events;

namespace Caldalin
{
    /// <summary>
    /// 战役多人实现，UI 与 GameMode 切换见 GameModeSwitchPatches。
    /// </summary>
    internal static class CampaignModeSystem
    {
        /// <summary>
        /// Written as the first four bytes of every 16-byte state packet built by SendToConnection
        /// and BroadcastState; TryApplyPacket skips these four bytes without reading them.
        /// </summary>
        internal const uint MARKER = 0xCAFE000B;
        /// <summary>
        /// Placed in the PlayerName slot of each PlayerInfoEvent this class sends, while the
        /// 16-byte state travels in BinaryData.
        /// </summary>
        internal const string EVENT_NAME = "CAMP_STATE";

        /// <summary>
        /// Created in Initialize; every patch below is installed through this instance.
        /// </summary>
        private static Harmony _harmony;
        /// <summary>
        /// Reflection handles to static members of CampaignPlayerDataHolder, so SetValue and
        /// GetValue take a null target. A handle is null if the member is not found, and every use
        /// goes through ?., so a missing member silently skips that read or write.
        /// </summary>
        private static readonly PropertyInfo SelectedCampaignProp =
            AccessTools.Property(typeof(CampaignPlayerDataHolder), "SelectedCampaign");
        /// <summary>
        /// The private index that GetBoundLevelIndex reads back, falling back to 0. Bind writes it
        /// after clamping, so it stays within the bound campaign's level range.
        /// </summary>
        private static readonly FieldInfo LevelIndexField =
            AccessTools.Field(typeof(CampaignPlayerDataHolder), "_LevelIndex");
        /// <summary>
        /// Set to true by every Bind call.
        /// </summary>
        private static readonly PropertyInfo AutoLoadProp =
            AccessTools.Property(typeof(CampaignPlayerDataHolder), "AutoLoadNextLevel");
        /// <summary>
        /// Written by SetLastLoadedLevel on each bind, each host load, and each scene entry in
        /// campaign mode.
        /// </summary>
        private static readonly PropertyInfo LastLoadedLevelProp =
            AccessTools.Property(typeof(Landfall.TABS.Workshop.CampaignHandler), "LastLoadedLevel");

        /// <summary>
        /// Requires both a selected campaign and the room being in campaign mode; either one alone
        /// gives false.
        /// </summary>
        public static bool HasBoundCampaign =>
            CampaignPlayerDataHolder.SelectedCampaign != null && GameRoomModeState.IsCampaign;

        /// <summary>
        /// Each target method is looked up by name and patched only if it is found, so a missing
        /// method leaves that game behaviour unchanged instead of throwing. All patch bodies first
        /// check GameRoomModeState.IsCampaign, so outside campaign rooms the originals run as
        /// before.
        /// </summary>
        public static void Initialize()
        {
            _harmony = new Harmony("Caldalin.CampaignMode");

            // This postfix rebuilds the map list as the bound campaign's level list after the
            // selector's own Start has run.
            var mapSelectorStart = AccessTools.Method(typeof(UIMapSelector), "Start");
            if (mapSelectorStart != null)
            {
                _harmony.Patch(mapSelectorStart, postfix: new HarmonyMethod(typeof(CampaignModeSystem), nameof(UiMapSelectorStartPostfix)));
            }

            // This prefix and the two that follow steer the map-selection screens to the campaign
            // page and mark every campaign level cell as unlocked.
            var getGameModeUi = AccessTools.Method(typeof(MapSelectionCanvas), "GetGameModeUI");
            if (getGameModeUi != null)
            {
                _harmony.Patch(getGameModeUi, prefix: new HarmonyMethod(typeof(CampaignModeSystem), nameof(GetGameModeUiPrefix)));
            }

            var setLevelGrid = AccessTools.Method(typeof(LevelSelection), "SetLevelGridForCurrentGameType");
            if (setLevelGrid != null)
            {
                _harmony.Patch(setLevelGrid, prefix: new HarmonyMethod(typeof(CampaignModeSystem), nameof(SetLevelGridPrefix)));
            }

            var spawnLevelCell = AccessTools.Method(typeof(LevelSelection), "SpawnCampaignLevelCell");
            if (spawnLevelCell != null)
            {
                _harmony.Patch(spawnLevelCell, prefix: new HarmonyMethod(typeof(CampaignModeSystem), nameof(SpawnCampaignLevelCellPrefix)));
            }

            // These four prefixes divert the single-player campaign start, load, indexed-load and
            // next-level calls into host-driven network loads while Bolt is running.
            var startedNewCampaign = AccessTools.Method(typeof(CampaignPlayerDataHolder), "StartedPlayingNewCampaign");
            if (startedNewCampaign != null)
            {
                _harmony.Patch(startedNewCampaign, prefix: new HarmonyMethod(typeof(CampaignModeSystem), nameof(StartedPlayingNewCampaignPrefix)));
            }

            var loadCampaign = AccessTools.Method(typeof(TABSSceneManager), "LoadCampaign");
            if (loadCampaign != null)
            {
                _harmony.Patch(loadCampaign, prefix: new HarmonyMethod(typeof(CampaignModeSystem), nameof(LoadCampaignPrefix)));
            }

            var loadLevelWithIndex = AccessTools.Method(typeof(CampaignPlayerDataHolder), "LoadCampaignLevelWithIndex");
            if (loadLevelWithIndex != null)
            {
                _harmony.Patch(loadLevelWithIndex, prefix: new HarmonyMethod(typeof(CampaignModeSystem), nameof(LoadCampaignLevelWithIndexPrefix)));
            }

            var loadNextLevel = AccessTools.Method(typeof(CampaignPlayerDataHolder), "LoadNextCampaignLevel");
            if (loadNextLevel != null)
            {
                _harmony.Patch(loadNextLevel, prefix: new HarmonyMethod(typeof(CampaignModeSystem), nameof(LoadNextCampaignLevelPrefix)));
            }

            // Both placement entry points are patched so the blue side's money and clear controls
            // are hidden whichever of the two shows the UI.
            var enterPlacementState = AccessTools.Method(typeof(PlacementUI), "EnterPlacementState");
            if (enterPlacementState != null)
            {
                _harmony.Patch(enterPlacementState, postfix: new HarmonyMethod(typeof(CampaignModeSystem), nameof(EnterPlacementStatePostfix)));
            }

            var showUi = AccessTools.Method(typeof(PlacementUI), "ShowUI");
            if (showUi != null)
            {
                _harmony.Patch(showUi, postfix: new HarmonyMethod(typeof(CampaignModeSystem), nameof(ShowUiPostfix)));
            }

            // Type.EmptyTypes selects the parameterless Spawn overload, which
            // FactionBarSpawnPrefix replaces entirely in campaign mode.
            var factionBarSpawn = AccessTools.Method(typeof(PlacementFactionBar), "Spawn", Type.EmptyTypes);
            if (factionBarSpawn != null)
            {
                _harmony.Patch(factionBarSpawn, prefix: new HarmonyMethod(typeof(CampaignModeSystem), nameof(FactionBarSpawnPrefix)));
            }

            var spawnFaction = AccessTools.Method(typeof(PlacementFactionBar), "SpawnFaction");
            if (spawnFaction != null)
            {
                _harmony.Patch(spawnFaction, postfix: new HarmonyMethod(typeof(CampaignModeSystem), nameof(SpawnFactionPostfix)));
            }

            // The explicit parameter types pick the (UnitBlueprint, bool) overload. Harmony binds
            // prefix arguments by parameter name, so DrawFactionUnitPrefix's unit and
            // secretUnlocked must match this overload's names.
            var drawFactionUnit = AccessTools.Method(typeof(PlacementUI), "DrawFactionUnit", new[] { typeof(UnitBlueprint), typeof(bool) });
            if (drawFactionUnit != null)
            {
                _harmony.Patch(drawFactionUnit, prefix: new HarmonyMethod(typeof(CampaignModeSystem), nameof(DrawFactionUnitPrefix)));
            }

            var assignInitialUnit = AccessTools.Method(typeof(PlacementUI), "AssignInitialUnitToBrush");
            if (assignInitialUnit != null)
            {
                _harmony.Patch(assignInitialUnit, prefix: new HarmonyMethod(typeof(CampaignModeSystem), nameof(AssignInitialUnitToBrushPrefix)));
            }

            // The radial menu gets two patches: a postfix that sets each button's locked state,
            // and a prefix that rebuilds the faction caches from the campaign setup.
            var radialUpdateData = AccessTools.Method(typeof(TFBGames.BattleRadialButton), "UpdateData");
            if (radialUpdateData != null)
            {
                _harmony.Patch(radialUpdateData, postfix: new HarmonyMethod(typeof(CampaignModeSystem), nameof(BattleRadialButtonUpdateDataPostfix)));
            }

            var buildCaches = AccessTools.Method(typeof(TFBGames.BattleRadialMenu), "BuildCaches");
            if (buildCaches != null)
            {
                _harmony.Patch(buildCaches, prefix: new HarmonyMethod(typeof(CampaignModeSystem), nameof(BuildCachesPrefix)));
            }

            // This postfix records the loaded level index after each scene entry, which
            // ShouldReloadSceneForBoundLevel compares against.
            var onEnterNewScene = AccessTools.Method(typeof(OnlineMultiplayerGameMode), "OnEnterNewScene");
            if (onEnterNewScene != null)
            {
                _harmony.Patch(onEnterNewScene, postfix: new HarmonyMethod(typeof(CampaignModeSystem), nameof(OnEnterNewScenePostfix)));
            }

            // Creating the picker UI here means ShowCampaignPicker finds an instance later;
            // ShowCampaignPicker calls Ensure again as well.
            CampaignSelectionUI.Ensure();
            Debug.Log("[Caldalin] CampaignModeSystem 已初始化");
        }

        /// <summary>
        /// Clamps levelIndex into the campaign's range before writing any state. For example, 7 on
        /// a five-level campaign becomes 4, and -2 becomes 0. A null campaign or one with no levels
        /// returns without changing anything, so the previous binding stays in place.
        /// </summary>
        public static void Bind(TABSCampaignAsset campaign, int levelIndex)
        {
            if (campaign == null)
            {
                return;
            }

            var levels = campaign.LevelsInCampaign;
            if (levels == null || levels.Length == 0)
            {
                return;
            }

            if (levelIndex < 0)
            {
                levelIndex = 0;
            }

            if (levelIndex >= levels.Length)
            {
                levelIndex = levels.Length - 1;
            }

            // Writes the campaign, index, auto-load flag and LastLoadedLevel together, so later
            // readers such as GetCurrentLevel and GetBoundLevelIndex agree on the same level.
            SelectedCampaignProp?.SetValue(null, campaign);
            LevelIndexField?.SetValue(null, levelIndex);
            AutoLoadProp?.SetValue(null, true);
            SetLastLoadedLevel(levels[levelIndex]);
        }

        public static void SetLastLoadedLevel(TABSCampaignLevelAsset level)
        {
            LastLoadedLevelProp?.SetValue(null, level);
        }

        /// <summary>
        /// Starts as (Team)(-1) so no red win is seen before NotifyWinner runs. Nothing in this
        /// class resets it, so the last reported winner stays until the next notification.
        /// </summary>
        private static Team _lastWinner = (Team)(-1);

        public static void NotifyWinner(Team winningTeam)
        {
            _lastWinner = winningTeam;
        }

        /// <summary>
        /// Returns true only when it took over. That requires the host, campaign mode, a last
        /// winner of Red, and a following level. For example, with index 2 bound in a three-level
        /// campaign, nextIndex is 3, which is not below 3, so it returns false and the caller
        /// handles the end of the campaign.
        /// </summary>
        public static bool TryHostContinueAfterWin(OnlineMultiplayerGameMode gameMode)
        {
            if (!GameRoomModeState.IsCampaign || !BoltNetwork.IsServer)
            {
                return false;
            }

            if (_lastWinner != Team.Red)
            {
                return false;
            }

            var campaign = CampaignPlayerDataHolder.SelectedCampaign;
            if (campaign?.LevelsInCampaign == null)
            {
                return false;
            }

            var nextIndex = GetBoundLevelIndex() + 1;
            if (nextIndex >= campaign.LevelsInCampaign.Length)
            {
                return false;
            }

            try
            {
                // Any exception from marking the level complete is swallowed so that the move to
                // the next level still happens.
                CampaignPlayerDataHolder.CompletedCurrentLevel();
            }
            catch
            {
                // ignore
            }

            if (gameMode != null)
            {
                // Battle-end state is cleaned up before the next level is loaded, and only when a
                // game mode instance was supplied.
                BattleRestartPatches.CleanupBattleEndForReturnToPlacement(gameMode);
            }

            HostLoadLevel(nextIndex);
            return true;
        }

        /// <summary>房主选图：游戏模式选 Campaign 后，弹出战役列表。</summary>
        public static void ShowCampaignPicker(Action<TABSCampaignAsset> onSelected, Action onCancel = null)
        {
            // Both callbacks are passed straight to the picker UI; if no instance exists after
            // Ensure, nothing is shown and neither callback runs.
            CampaignSelectionUI.Ensure();
            CampaignSelectionUI.Instance?.Show(onSelected, onCancel);
        }

        /// <summary>
        /// Runs on the host only. It first puts the game-mode state into the online form, then
        /// binds level 0 and loads it, so a new campaign always starts from its first level.
        /// </summary>
        public static void HostStartCampaign(TABSCampaignAsset campaign)
        {
            if (campaign == null || !BoltNetwork.IsServer)
            {
                return;
            }

            GameModeSwitchPatches.EnsureOnlineGameModeState();
            Bind(campaign, 0);
            HostLoadCurrentBoundLevel();
        }

        /// <summary>
        /// The index goes through Bind, so an out-of-range value loads the nearest end level
        /// instead of failing. Clients return at once, and so does the host when no campaign is
        /// selected.
        /// </summary>
        public static void HostLoadLevel(int index)
        {
            if (!BoltNetwork.IsServer)
            {
                return;
            }

            var campaign = CampaignPlayerDataHolder.SelectedCampaign;
            if (campaign == null)
            {
                return;
            }

            Bind(campaign, index);
            HostLoadCurrentBoundLevel();
        }

        /// <summary>
        /// Resolves the level through GetCurrentLevel, refreshes LastLoadedLevel, and broadcasts
        /// the binding before starting the map. A level that cannot be resolved stops everything,
        /// while a level without a map asset is still broadcast but not started.
        /// </summary>
        public static void HostLoadCurrentBoundLevel()
        {
            if (!BoltNetwork.IsServer)
            {
                return;
            }

            var level = TryGetBoundLevel();
            if (level == null)
            {
                return;
            }

            SetLastLoadedLevel(level);
            // The broadcast goes out before the map starts, so connected clients have the new
            // campaign and index bound when the load begins.
            BroadcastState();

            var map = level.MapAsset;
            if (map == null)
            {
                return;
            }

            // 强制正式重载（不用「免重载小节」启动）
            GameModeSwitchPatches.RequestForceMapReload();
            // The map is chosen by the level's map type and index. The force-reload request above
            // is made first so that this start performs a full scene load.
            RoomPasswordSystem.StartGameWithMap(map.m_MapType, map.m_mapIndex);
        }

        /// <summary>
        /// Appends 12 bytes after the given data: mod id at +0, campaign id at +4 and bound level
        /// index at +8, each as a four-byte int in BitConverter's native byte order. For example,
        /// 40 input bytes become 52. The input is returned unchanged outside campaign mode, when it
        /// is null, or when the campaign has no entity.
        /// </summary>
        public static byte[] AppendToMapStart(byte[] data)
        {
            if (!GameRoomModeState.IsCampaign || data == null)
            {
                return data;
            }

            var campaign = CampaignPlayerDataHolder.SelectedCampaign;
            if (campaign?.Entity == null)
            {
                return data;
            }

            var tail = new byte[12];
            BitConverter.GetBytes(campaign.Entity.GUID.m_modID).CopyTo(tail, 0);
            BitConverter.GetBytes(campaign.Entity.GUID.m_ID).CopyTo(tail, 4);
            BitConverter.GetBytes(GetBoundLevelIndex()).CopyTo(tail, 8);

            // A new array is built instead of resizing, so the caller's original buffer is left
            // untouched.
            var combined = new byte[data.Length + tail.Length];
            Buffer.BlockCopy(data, 0, combined, 0, data.Length);
            Buffer.BlockCopy(tail, 0, combined, data.Length, tail.Length);
            return combined;
        }

        /// <summary>
        /// Reads the tail written by AppendToMapStart, starting right after the name field, which
        /// assumes the name is the last field before the tail. For example, nameStart 10 and
        /// nameLen 6 give offset 16, so at least 28 bytes are needed and the ints are read at 16,
        /// 20 and 24. Shorter or null data is ignored.
        /// </summary>
        public static void TryApplyFromMapStart(byte[] data, int nameStart, ushort nameLen)
        {
            var offset = nameStart + nameLen;
            if (data == null || data.Length < offset + 12)
            {
                return;
            }

            int modId = BitConverter.ToInt32(data, offset);
            int campaignId = BitConverter.ToInt32(data, offset + 4);
            int level = BitConverter.ToInt32(data, offset + 8);
            ApplyRemote(modId, campaignId, level);
        }

        /// <summary>
        /// Expects the 16-byte layout built by SendToConnection and BroadcastState. Any bytes
        /// beyond 16 are ignored, and anything shorter than 16 is dropped silently.
        /// </summary>
        public static void TryApplyPacket(byte[] data)
        {
            if (data == null || data.Length < 16)
            {
                return;
            }

            int modId = BitConverter.ToInt32(data, 4);
            int campaignId = BitConverter.ToInt32(data, 8);
            int level = BitConverter.ToInt32(data, 12);
            ApplyRemote(modId, campaignId, level);
        }

        /// <summary>
        /// First tries a direct DatabaseID lookup, then falls back to scanning all campaigns for a
        /// GUID whose mod id and id both match. An unknown campaign leaves the current binding
        /// unchanged. The level index is clamped by Bind, and any exception, including a null
        /// database instance in the scan, is logged as a warning instead of thrown.
        /// </summary>
        public static void ApplyRemote(int modId, int campaignId, int levelIndex)
        {
            try
            {
                var campaign = ContentDatabase.Instance()?.GetCampaign(new DatabaseID(modId, campaignId));
                if (campaign == null)
                {
                    foreach (var c in ContentDatabase.Instance().GetAllCampaigns())
                    {
                        if (c?.Entity != null && c.Entity.GUID.m_ID == campaignId && c.Entity.GUID.m_modID == modId)
                        {
                            campaign = c;
                            break;
                        }
                    }
                }

                if (campaign != null)
                {
                    Bind(campaign, levelIndex);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] 应用战役状态失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the same 16-byte state as BroadcastState, but to one connection only. It does
        /// nothing on clients, outside campaign mode, or without a campaign entity, and send
        /// failures are swallowed.
        /// </summary>
        public static void SendToConnection(BoltConnection dest)
        {
            if (!BoltNetwork.IsServer || dest == null)
            {
                return;
            }

            var campaign = CampaignPlayerDataHolder.SelectedCampaign;
            if (!GameRoomModeState.IsCampaign || campaign?.Entity == null)
            {
                return;
            }

            try
            {
                // Layout: marker at 0, mod id at 4, campaign id at 8, and bound level index at 12,
                // each four bytes.
                var data = new byte[16];
                BitConverter.GetBytes(MARKER).CopyTo(data, 0);
                BitConverter.GetBytes(campaign.Entity.GUID.m_modID).CopyTo(data, 4);
                BitConverter.GetBytes(campaign.Entity.GUID.m_ID).CopyTo(data, 8);
                BitConverter.GetBytes(GetBoundLevelIndex()).CopyTo(data, 12);

                // Reliable ordered delivery keeps this state in sequence with other events on the
                // same connection.
                var evt = PlayerInfoEvent.Create(dest, ReliabilityModes.ReliableOrdered);
                if (evt != null)
                {
                    evt.PlayerName = EVENT_NAME;
                    evt.BinaryData = data;
                    evt.Send();
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Unlike SendToConnection, this method does not check IsCampaign; it sends whenever the
        /// host has a selected campaign with an entity and Bolt is running.
        /// </summary>
        public static void BroadcastState()
        {
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning || BoltNetwork.Connections == null)
            {
                return;
            }

            var campaign = CampaignPlayerDataHolder.SelectedCampaign;
            if (campaign?.Entity == null)
            {
                return;
            }

            // The buffer is built once and shared by every event in the loop below.
            var data = new byte[16];
            BitConverter.GetBytes(MARKER).CopyTo(data, 0);
            BitConverter.GetBytes(campaign.Entity.GUID.m_modID).CopyTo(data, 4);
            BitConverter.GetBytes(campaign.Entity.GUID.m_ID).CopyTo(data, 8);
            BitConverter.GetBytes(GetBoundLevelIndex()).CopyTo(data, 12);

            foreach (var connection in BoltNetwork.Connections)
            {
                if (connection == null)
                {
                    continue;
                }

                // The try sits inside the loop, so a failure on one connection does not stop
                // delivery to the others.
                try
                {
                    var evt = PlayerInfoEvent.Create(connection, ReliabilityModes.ReliableOrdered);
                    if (evt != null)
                    {
                        evt.PlayerName = EVENT_NAME;
                        evt.BinaryData = data;
                        evt.Send();
                    }
                }
                catch
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// Skips custom and mod campaigns. A campaign is kept when it has no unlock key, when the
        /// save service is unavailable, or when its secret is unlocked. If an exception occurs, the
        /// campaigns collected so far are returned.
        /// </summary>
        internal static List<TABSCampaignAsset> GetOfficialCampaigns()
        {
            var result = new List<TABSCampaignAsset>();
            try
            {
                var saveLoader = ServiceLocator.GetService<ISaveLoaderService>();
                foreach (var c in ContentDatabase.Instance().GetAllCampaigns())
                {
                    if (c == null || c.IsCustomCampaign || c.IsModCampaign)
                    {
                        continue;
                    }

                    var key = c.Entity?.UnlockKey;
                    if (string.IsNullOrWhiteSpace(key) || saveLoader == null || saveLoader.HasUnlockedSecret(key))
                    {
                        result.Add(c);
                    }
                }
            }
            catch
            {
                // ignore
            }

            return result;
        }

        /// <summary>
        /// True in campaign mode when the bound index differs from the one recorded at the last
        /// scene entry. For example, after level 1 loads and the host binds level 2, it returns
        /// true; once OnEnterNewScenePostfix records 2, it returns false.
        /// </summary>
        internal static bool ShouldReloadSceneForBoundLevel()
        {
            if (!GameRoomModeState.IsCampaign)
            {
                return false;
            }

            var level = GetBoundLevelIndex();
            return level != _lastSceneLoadedLevelIndex;
        }

        /// <summary>
        /// Called from the scene-entry postfix; it records whatever index is bound at that moment.
        /// </summary>
        internal static void MarkSceneLoadedForBoundLevel()
        {
            _lastSceneLoadedLevelIndex = GetBoundLevelIndex();
        }

        /// <summary>
        /// int.MinValue never equals a clamped index, so the first check after startup always asks
        /// for a reload.
        /// </summary>
        private static int _lastSceneLoadedLevelIndex = int.MinValue;

        /// <summary>
        /// Returns 0 when the reflected field is missing or does not hold an int, so callers then
        /// act as if the first level were bound.
        /// </summary>
        private static int GetBoundLevelIndex()
        {
            var value = LevelIndexField?.GetValue(null);
            return value is int i ? i : 0;
        }

        /// <summary>
        /// Any exception from the holder turns into null, and callers treat null as no bound level.
        /// </summary>
        private static TABSCampaignLevelAsset TryGetBoundLevel()
        {
            try
            {
                return CampaignPlayerDataHolder.GetCurrentLevel();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// In campaign mode, replaces the selector's maps with one button per non-null level. Each
        /// button uses the level's entity name, or a localized numbered label counting from 1. The
        /// button whose GUID matches the currently bound level is flagged as current.
        /// </summary>
        private static void UiMapSelectorStartPostfix(UIMapSelector __instance)
        {
            if (!GameRoomModeState.IsCampaign || __instance == null)
            {
                return;
            }

            var campaign = CampaignPlayerDataHolder.SelectedCampaign;
            var levels = campaign != null ? campaign.LevelsInCampaign : null;
            if (levels == null || levels.Length == 0)
            {
                return;
            }

            __instance.ClearMaps();
            __instance.ChangeName("Levels");

            var current = TryGetBoundLevel();
            for (int i = 0; i < levels.Length; i++)
            {
                var level = levels[i];
                if (level == null)
                {
                    continue;
                }

                var isCurrent = current != null
                    && current.Entity != null
                    && level.Entity != null
                    && current.Entity.GUID == level.Entity.GUID;

                // The for-loop variable is shared across iterations, so the loop index is copied
                // here; otherwise every button would load the final value of i.
                var index = i;
                __instance.AddMapButton(
                    level.Entity != null ? level.Entity.Name : ModL10n.F("level_n", i + 1),
                    new UnityAction(() =>
                    {
                        // only host can apply option in Option Select
                        if (BoltNetwork.IsServer)
                        {
                            HostLoadLevel(index);
                        }
                    }),
                    isCurrent);
            }

            // Navigation is set up once, after all buttons exist, so it covers the full list.
            __instance.SetUpExplicitVerticalNavigation();
        }

        /// <summary>
        /// In campaign mode, hides the sandbox UI, shows the campaign UI and opens its page. It
        /// returns false even if those steps throw, so the original UI selection never runs there.
        /// </summary>
        private static bool GetGameModeUiPrefix(MapSelectionCanvas __instance)
        {
            if (!GameRoomModeState.IsCampaign)
            {
                return true;
            }

            try
            {
                if (__instance.SandboxUI != null)
                {
                    __instance.SandboxUI.SetActive(false);
                }

                if (__instance.CampaignUI != null)
                {
                    __instance.CampaignUI.SetActive(true);
                    __instance.CampaignUI.GetComponent<Paginator>()?.OpenPage();
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Forces the campaign level type, writes the selected campaign into the private
        /// m_SelectedCampaignLevel field, and opens the page. The original grid setup is always
        /// skipped in campaign mode.
        /// </summary>
        private static bool SetLevelGridPrefix(LevelSelection __instance)
        {
            if (!GameRoomModeState.IsCampaign)
            {
                return true;
            }

            try
            {
                __instance.levelType = LevelSelector.LevelType.Campaign;
                AccessTools.Field(typeof(LevelSelection), "m_SelectedCampaignLevel")?
                    .SetValue(__instance, CampaignPlayerDataHolder.SelectedCampaign);
                __instance.OpenPage();
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// The parameters are passed by reference, so in campaign mode every level cell appears
        /// unlocked and not new, regardless of saved progress.
        /// </summary>
        private static void SpawnCampaignLevelCellPrefix(ref bool unlocked, ref bool newLevel)
        {
            if (GameRoomModeState.IsCampaign)
            {
                unlocked = true;
                newLevel = false;
            }
        }

        /// <summary>
        /// In a networked campaign, binds the campaign on any peer instead of running the
        /// single-player start. The startIndex is clamped by Bind.
        /// </summary>
        private static bool StartedPlayingNewCampaignPrefix(TABSCampaignAsset newCampaign, int startIndex)
        {
            if (!GameRoomModeState.IsCampaign || !BoltNetwork.IsRunning)
            {
                return true;
            }

            Bind(newCampaign, startIndex);
            return false;
        }

        /// <summary>
        /// Clients skip the load entirely and wait for the host, whose HostLoadCurrentBoundLevel
        /// starts the map for everyone.
        /// </summary>
        private static bool LoadCampaignPrefix()
        {
            if (!GameRoomModeState.IsCampaign || !BoltNetwork.IsRunning)
            {
                return true;
            }

            if (BoltNetwork.IsServer)
            {
                HostLoadCurrentBoundLevel();
            }

            return false;
        }

        /// <summary>
        /// On the host, the requested index goes through HostLoadLevel and is clamped there; on
        /// clients, the request is dropped.
        /// </summary>
        private static bool LoadCampaignLevelWithIndexPrefix(int index)
        {
            if (!GameRoomModeState.IsCampaign || !BoltNetwork.IsRunning)
            {
                return true;
            }

            if (BoltNetwork.IsServer)
            {
                HostLoadLevel(index);
            }

            return false;
        }

        /// <summary>
        /// A request past the last level does nothing. For example, with four levels and index 3
        /// bound, nextIndex 4 is not below 4, so no load starts, and the original is still skipped.
        /// </summary>
        private static bool LoadNextCampaignLevelPrefix()
        {
            if (!GameRoomModeState.IsCampaign || !BoltNetwork.IsRunning)
            {
                return true;
            }

            if (BoltNetwork.IsServer)
            {
                var nextIndex = GetBoundLevelIndex() + 1;
                var campaign = CampaignPlayerDataHolder.SelectedCampaign;
                if (campaign?.LevelsInCampaign != null && nextIndex < campaign.LevelsInCampaign.Length)
                {
                    HostLoadLevel(nextIndex);
                }
            }

            return false;
        }

        /// <summary>
        /// Runs after the placement state is entered so that the original setup cannot turn the
        /// blue controls back on.
        /// </summary>
        private static void EnterPlacementStatePostfix(PlacementUI __instance)
        {
            if (!GameRoomModeState.IsCampaign || __instance == null)
            {
                return;
            }

            HideBluePlacementUi(__instance);
        }

        private static void ShowUiPostfix(PlacementUI __instance)
        {
            if (!GameRoomModeState.IsCampaign || __instance == null)
            {
                return;
            }

            HideBluePlacementUi(__instance);
        }

        /// <summary>
        /// Reads the private blueMoney and m_ClearBlueObject fields and deactivates them. Unity's
        /// overloaded != null also filters out destroyed objects, and any reflection failure is
        /// ignored.
        /// </summary>
        private static void HideBluePlacementUi(PlacementUI ui)
        {
            try
            {
                var field = AccessTools.Field(typeof(PlacementUI), "blueMoney");
                if (field?.GetValue(ui) is UnityEngine.Component blueMoney && blueMoney != null)
                {
                    blueMoney.gameObject.SetActive(false);
                }

                var clearField = AccessTools.Field(typeof(PlacementUI), "m_ClearBlueObject");
                if (clearField?.GetValue(ui) is UnityEngine.GameObject clearBlue && clearBlue != null)
                {
                    clearBlue.SetActive(false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Chooses factions from the bound level's AllowedFactions, keeping only those the content
        /// database still knows. If that yields none, it uses the saved faction bar. Only when both
        /// give null does the original Spawn run.
        /// </summary>
        private static bool FactionBarSpawnPrefix(PlacementFactionBar __instance)
        {
            if (!GameRoomModeState.IsCampaign)
            {
                return true;
            }

            var level = TryGetBoundLevel();
            Faction[] allowed = null;
            if (level != null && level.AllowedFactions != null && level.AllowedFactions.Length > 0)
            {
                allowed = level.AllowedFactions
                    .Where(f => f != null && f.Entity != null && ContentDatabase.Instance().GetFaction(f.Entity.GUID) != null)
                    .ToArray();
            }

            if (allowed == null || allowed.Length == 0)
            {
                try
                {
                    allowed = ServiceLocator.GetService<ISaveLoaderService>().GetFactionBar();
                }
                catch
                {
                    // ignore
                }
            }

            if (allowed == null)
            {
                return true;
            }

            try
            {
                // The list is stored in the private field before it is filled, so buttons added
                // below appear in the bar's own list through the same reference.
                List<FactionButton> faction = new List<FactionButton>();
                var factionField = AccessTools.Field(typeof(PlacementFactionBar), "factionButtons");
                factionField?.SetValue(__instance, faction);

                int index = 0;
                foreach (var item in allowed)
                {
                    if (item == null)
                    {
                        continue;
                    }

                    var button = __instance.SpawnFaction(item, index);
                    if (button != null)
                    {
                        faction.Add(button);
                    }

                    // The position advances for every non-null faction even when SpawnFaction
                    // returns null, so a failed spawn leaves a gap in the indices.
                    index++;
                }

                // FixExpandButton is called with false once all buttons exist, and only if the
                // method is found.
                AccessTools.Method(typeof(PlacementFactionBar), "FixExpandButton")?.Invoke(__instance, new object[] { false });
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Also runs for spawns made by FactionBarSpawnPrefix. A faction shows as locked when none
        /// of its units is allowed on the bound level.
        /// </summary>
        private static void SpawnFactionPostfix(Faction faction, FactionButton __result)
        {
            if (!GameRoomModeState.IsCampaign || __result == null || faction == null)
            {
                return;
            }

            __result.SetUnlocked(IsCampaignFactionUnlocked(faction));
        }

        /// <summary>按当前关卡的 IsAllowed 过滤单位。</summary>
        internal static bool IsUnitAllowedOnBoundLevel(object unit)
        {
            // The default is permissive: it returns true for no bound level, a null unit, a
            // missing IsAllowed, a non-bool result or an exception. Only an explicit false blocks
            // a unit. Passing null argument types selects the method by name alone.
            object level = TryGetBoundLevel();
            if (level == null || unit == null)
            {
                return true;
            }

            try
            {
                var isAllowed = AccessTools.Method(level.GetType(), "IsAllowed", null, null);
                var value = isAllowed?.Invoke(level, new object[] { unit });
                return !(value is bool allowed) || allowed;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Replaces unit drawing in campaign mode. A button is enabled only when its secret is
        /// unlocked and the level allows the unit, and the last argument marks units whose secret
        /// is still locked. If the layout group field is missing, nothing is drawn and the original
        /// is still skipped.
        /// </summary>
        private static bool DrawFactionUnitPrefix(PlacementUI __instance, UnitBlueprint unit, bool secretUnlocked)
        {
            if (!GameRoomModeState.IsCampaign || __instance == null)
            {
                return true;
            }

            var allowed = secretUnlocked && IsUnitAllowedOnBoundLevel(unit);
            var group = AccessTools.Field(typeof(PlacementUI), "unitLayoutGroup")?.GetValue(__instance) as UILayoutGroup;
            group?.AddElement(new UnitButton.UnitButtonData(unit, __instance, allowed, !secretUnlocked));
            return false;
        }

        /// <summary>
        /// Picks the first non-null entry of the level's AllowedUnits field. Failing that, it looks
        /// up "UNIT_TRIBAL_CLUB" by exact name in the unit database. It then sets the brush by the
        /// unit's entity GUID and selects the unit in the radial menu. The original is always
        /// skipped in campaign mode, even if no unit is found.
        /// </summary>
        private static bool AssignInitialUnitToBrushPrefix(PlacementUI __instance)
        {
            if (!GameRoomModeState.IsCampaign || __instance == null)
            {
                return true;
            }

            try
            {
                object level = TryGetBoundLevel();
                var db = AccessTools.Field(typeof(PlacementUI), "m_unitDatabase")?.GetValue(__instance);
                var brush = AccessTools.Field(typeof(PlacementUI), "m_unitPlacementBrush")?.GetValue(__instance);
                var radial = AccessTools.Field(typeof(PlacementUI), "m_RadialMenu")?.GetValue(__instance);
                object firstAllowed = null;

                // AllowedUnits is read as a field; if it is absent or not an array, the result is
                // null and the name lookup below is used instead.
                var allowedUnits = level != null
                    ? AccessTools.Field(level.GetType(), "AllowedUnits")?.GetValue(level) as Array
                    : null;
                if (allowedUnits != null)
                {
                    foreach (var unitObj in allowedUnits)
                    {
                        if (unitObj != null)
                        {
                            firstAllowed = unitObj;
                            break;
                        }
                    }
                }

                if (firstAllowed == null && db != null)
                {
                    var clubMethod = AccessTools.Method(db.GetType(), "GetUserUnitBlueprintByExactName");
                    firstAllowed = clubMethod?.Invoke(db, new object[] { "UNIT_TRIBAL_CLUB" });
                }

                if (firstAllowed != null && brush != null)
                {
                    var entity = AccessTools.Property(firstAllowed.GetType(), "Entity")?.GetValue(firstAllowed, null);
                    var guid = entity == null
                        ? null
                        : AccessTools.Property(entity.GetType(), "GUID")?.GetValue(entity, null);

                    if (guid != null)
                    {
                        AccessTools.Method(brush.GetType(), "SetBrushUnit")?.Invoke(brush, new object[] { guid });
                    }

                    if (radial != null)
                    {
                        AccessTools.Method(radial.GetType(), "SetSelectedUnit")?.Invoke(radial, new object[] { firstAllowed });
                    }
                }
            }
            catch
            {
                // ignore
            }

            return false;
        }

        /// <summary>
        /// For units, combines the level's allowance with an unlock check that applies only to
        /// secret units. A secret unit with no unlock key, or with no save service, counts as
        /// locked. If the secret check throws, the level result is kept. Factions use
        /// IsCampaignFactionUnlocked, and other data types are left alone.
        /// </summary>
        private static void BattleRadialButtonUpdateDataPostfix(object __instance)
        {
            if (!GameRoomModeState.IsCampaign || __instance == null)
            {
                return;
            }

            var data = AccessTools.Property(__instance.GetType(), "CurrentData")?.GetValue(__instance, null);
            if (data == null)
            {
                return;
            }

            // The type is matched by name, so any class named UnitBlueprint takes this branch.
            if (data.GetType().Name == "UnitBlueprint")
            {
                var allowed = IsUnitAllowedOnBoundLevel(data);
                var isSecret = AccessTools.Property(data.GetType(), "IsSecret")?.GetValue(data, null);
                if (isSecret is bool s && s)
                {
                    try
                    {
                        var entity = AccessTools.Property(data.GetType(), "Entity")?.GetValue(data, null);
                        var unlockKey = entity == null
                            ? null
                            : AccessTools.Property(entity.GetType(), "UnlockKey")?.GetValue(entity, null) as string;
                        var saveLoader = ServiceLocator.GetService<ISaveLoaderService>();
                        allowed = allowed && saveLoader != null
                                  && !string.IsNullOrEmpty(unlockKey)
                                  && saveLoader.HasUnlockedSecret(unlockKey);
                    }
                    catch
                    {
                    }
                }

                // The cost display is hidden for locked units before the locked state is applied.
                if (!allowed)
                {
                    AccessTools.Method(__instance.GetType(), "HideCostUI")?.Invoke(__instance, null);
                }

                AccessTools.Method(__instance.GetType(), "SetUnlockedState")?.Invoke(__instance, new object[] { allowed });
            }
            else if (data is Faction faction)
            {
                AccessTools.Method(__instance.GetType(), "SetUnlockedState")?.Invoke(__instance, new object[] { IsCampaignFactionUnlocked(faction) });
            }
        }

        /// <summary>
        /// Runs only when a bound level resolves. It clears both faction caches and rebuilds them
        /// through SetUpFactionsForCampaign, skipping the original cache build, and errors are
        /// ignored.
        /// </summary>
        private static bool BuildCachesPrefix(object __instance)
        {
            if (!GameRoomModeState.IsCampaign || __instance == null || TryGetBoundLevel() == null)
            {
                return true;
            }

            try
            {
                var factionCache = AccessTools.Field(typeof(TFBGames.BattleRadialMenu), "factionCache")?.GetValue(__instance) as List<IDatabaseEntity>;
                factionCache?.Clear();

                var addFactions = AccessTools.Field(typeof(TFBGames.BattleRadialMenu), "addFactionsFactionCache")?.GetValue(__instance) as List<IDatabaseEntity>;
                addFactions?.Clear();

                AccessTools.Method(typeof(TFBGames.BattleRadialMenu), "SetUpFactionsForCampaign")?.Invoke(__instance, null);
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Returns true for a null faction, when the GAMEPLAY_RESTRICT_UNITS setting has value 1,
        /// or when the faction has no unit array. Otherwise it is true if any unit is allowed. For
        /// example, a three-unit faction where the level allows only the second unit counts as
        /// unlocked.
        /// </summary>
        private static bool IsCampaignFactionUnlocked(Faction faction)
        {
            if (faction == null)
            {
                return true;
            }

            try
            {
                var restrict = ServiceLocator.GetService<GlobalSettingsHandler>()?.GetSettingsInstance("GAMEPLAY_RESTRICT_UNITS");
                if (restrict != null && restrict.currentValue == 1)
                {
                    return true;
                }
            }
            catch
            {
            }

            // Units is tried as a field first and then as a property, and either must yield an
            // array.
            var units = AccessTools.Field(typeof(Faction), "Units")?.GetValue(faction) as Array
                        ?? AccessTools.Property(typeof(Faction), "Units")?.GetValue(faction, null) as Array;
            if (units == null || units.Length == 0)
            {
                return true;
            }

            foreach (var u in units)
            {
                if (u != null && IsUnitAllowedOnBoundLevel(u))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// After each scene entry in campaign mode, re-syncs LastLoadedLevel with the bound level
        /// and records the index. ShouldReloadSceneForBoundLevel then stays false until the binding
        /// changes.
        /// </summary>
        private static void OnEnterNewScenePostfix()
        {
            if (GameRoomModeState.IsCampaign)
            {
                var level = TryGetBoundLevel();
                if (level != null)
                {
                    SetLastLoadedLevel(level);
                }

                MarkSceneLoadedForBoundLevel();
            }
        }
    }
}
