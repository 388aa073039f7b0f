/*
 * Runs a shared campaign in an online room: the host picks a campaign and level, and every peer is
 * bound to that same level. The shared state is CampaignPlayerDataHolder.SelectedCampaign, its
 * _LevelIndex and CampaignHandler.LastLoadedLevel, and Bind is the single place that writes all
 * three. On the host, HostStartCampaign or HostLoadLevel calls Bind, then
 * HostLoadCurrentBoundLevel broadcasts a 16-byte packet and starts the level's map. Peers decode
 * that packet, or a 12-byte suffix on map-start data, into ApplyRemote, which calls Bind locally.
 * The Harmony patches installed by Initialize read the bound level to redirect campaign loading
 * and to filter factions and units during placement.
 */
using System;
using System.IO;
using System.Linq;
using BitCode;
using DM;
using FourTeams;
using HarmonyLib;
using Landfall.Network;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.Workshop;
using Photon.Bolt;
using TFBGames;
using TFBGames.CampaignBendTime;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Caldalin
{
    /// <summary>
    /// 房主开战役；联机玩家由房主切图 RPC 强制进同一关。
    /// </summary>
    internal static class CampaignModeSystem
    {
        /// <summary>
        /// Written into bytes 0–3 of every state packet sent by SendToConnection and
        /// BroadcastState; TryApplyPacket starts reading at byte 4 and does not look at these
        /// bytes.
        /// </summary>
        internal const uint MARKER = 0xCAFE000Bu;
        /// <summary>
        /// Sent in the PlayerName field of a PlayerInfoEvent so that this event can be told apart
        /// from a real player-info message.
        /// </summary>
        internal const string EVENT_NAME = "CAMP_STATE";

        /// <summary>
        /// Created by Initialize and holds every patch this class installs.
        /// </summary>
        private static Harmony _harmony;

        /// <summary>
        /// True only when a campaign is selected and the room is in campaign mode. A selected
        /// campaign left over from another room mode does not count.
        /// </summary>
        public static bool HasBoundCampaign =>
            CampaignPlayerDataHolder.SelectedCampaign != null && GameRoomModeState.IsCampaign;

        /// <summary>
        /// Builds a HarmonyMethod that points at a private static method of this class by name. The
        /// nameof calls in Initialize make a renamed handler fail at compile time rather than at
        /// patch time.
        /// </summary>
        private static HarmonyMethod Hook(string name)
        {
            return new HarmonyMethod(typeof(CampaignModeSystem), name);
        }

        public static void Initialize()
        {
            // A prefix that returns false stops the original method from running, and one that
            // returns true lets it run. A postfix runs after the original and may read __result.
            // Most handlers below return true or do nothing outside campaign mode, so other room
            // modes behave as before.
            _harmony = new Harmony("Caldalin.CampaignMode");

            // UIMapSelector.Start is found by string because its name is passed as a literal here,
            // not through nameof.
            _harmony.Patch(AccessTools.Method(typeof(UIMapSelector), "Start"), null, Hook(nameof(UiMapSelectorStartPostfix)));

            _harmony.Patch(
                AccessTools.Method(typeof(MapSelectionCanvas), nameof(MapSelectionCanvas.GetGameModeUI)),
                prefix: Hook(nameof(GetGameModeUiPrefix)));

            _harmony.Patch(
                AccessTools.Method(typeof(LevelSelection), nameof(LevelSelection.SetLevelGridForCurrentGameType)),
                prefix: Hook(nameof(SetLevelGridPrefix)));

            _harmony.Patch(
                AccessTools.Method(typeof(LevelSelection), nameof(LevelSelection.SpawnCampaignLevelCell)),
                prefix: Hook(nameof(SpawnCampaignLevelCellPrefix)));

            _harmony.Patch(
                AccessTools.Method(
                    typeof(CampaignPlayerDataHolder),
                    nameof(CampaignPlayerDataHolder.StartedPlayingNewCampaign)),
                prefix: Hook(nameof(StartedPlayingNewCampaignPrefix)));

            _harmony.Patch(
                AccessTools.Method(typeof(TABSSceneManager), nameof(TABSSceneManager.LoadCampaign)),
                prefix: Hook(nameof(LoadCampaignPrefix)));

            _harmony.Patch(
                AccessTools.Method(
                    typeof(CampaignPlayerDataHolder),
                    nameof(CampaignPlayerDataHolder.LoadCampaignLevelWithIndex)),
                prefix: Hook(nameof(LoadCampaignLevelWithIndexPrefix)));

            _harmony.Patch(
                AccessTools.Method(
                    typeof(CampaignPlayerDataHolder),
                    nameof(CampaignPlayerDataHolder.LoadNextCampaignLevel)),
                prefix: Hook(nameof(LoadNextCampaignLevelPrefix)));

            // 非房主战役：隐藏蓝方资金与清除条（防作弊）
            _harmony.Patch(
                AccessTools.Method(typeof(PlacementUI), nameof(PlacementUI.EnterPlacementState)),
                null,
                Hook(nameof(EnterPlacementStatePostfix)));

            _harmony.Patch(
                AccessTools.Method(typeof(PlacementUI), nameof(PlacementUI.ShowUI)),
                null,
                Hook(nameof(ShowUiPostfix)));

            // 放置阶段阵营栏：按战役关卡限制阵营/兵种
            _harmony.Patch(
                AccessTools.Method(typeof(PlacementFactionBar), "Spawn", Type.EmptyTypes),
                prefix: Hook(nameof(FactionBarSpawnPrefix)));

            _harmony.Patch(
                AccessTools.Method(typeof(PlacementFactionBar), nameof(PlacementFactionBar.SpawnFaction)),
                null,
                Hook(nameof(SpawnFactionPostfix)));

            // Picks the DrawFactionUnit overload taking (UnitBlueprint, bool), which matches the
            // parameters of DrawFactionUnitPrefix.
            _harmony.Patch(
                AccessTools.Method(typeof(PlacementUI), nameof(PlacementUI.DrawFactionUnit), new Type[]
                {
                    typeof(UnitBlueprint),
                    typeof(bool)
                }),
                prefix: Hook(nameof(DrawFactionUnitPrefix)));

            _harmony.Patch(
                AccessTools.Method(typeof(PlacementUI), nameof(PlacementUI.AssignInitialUnitToBrush)),
                prefix: Hook(nameof(AssignInitialUnitToBrushPrefix)));

            _harmony.Patch(
                AccessTools.Method(typeof(BattleRadialButton), nameof(BattleRadialButton.UpdateData)),
                null,
                Hook(nameof(BattleRadialButtonUpdateDataPostfix)));

            _harmony.Patch(
                AccessTools.Method(typeof(BattleRadialMenu), nameof(BattleRadialMenu.BuildCaches)),
                prefix: Hook(nameof(BuildCachesPrefix)));

            _harmony.Patch(
                AccessTools.Method(typeof(OnlineMultiplayerGameMode), nameof(OnlineMultiplayerGameMode.OnEnterNewScene)),
                null,
                Hook(nameof(OnEnterNewScenePostfix)));

            // Creates the campaign picker so ShowCampaignPicker has an instance to show later.
            CampaignSelectionUI.Ensure();
            Debug.Log("[Caldalin] CampaignModeSystem 已初始化");
        }

        // ─────────────────────── 房主载入 / 进关 ───────────────────────

        /// <summary>
        /// 绑定战役关卡。
        /// </summary>
        public static void Bind(TABSCampaignAsset campaign, int levelIndex)
        {
            // A null campaign, or one with no levels, leaves the current binding as it was.
            if (campaign == null)
            {
                return;
            }

            TABSCampaignLevelAsset[] levels = campaign.LevelsInCampaign;
            if (levels == null || levels.Length == 0)
            {
                return;
            }

            // Clamps the index into the level array. With 5 levels, 7 becomes 4 and -2 becomes 0,
            // so a stale or remote index can never point past the array.
            if (levelIndex < 0) levelIndex = 0;
            if (levelIndex >= levels.Length) levelIndex = levels.Length - 1;

            CampaignPlayerDataHolder.SelectedCampaign = campaign;
            CampaignPlayerDataHolder._LevelIndex = levelIndex;
            // Sets AutoLoadNextLevel on every bind, both from host calls and from ApplyRemote on
            // peers.
            CampaignPlayerDataHolder.AutoLoadNextLevel = true;
            // LastLoadedLevel is kept in step with the index so that code reading either one sees
            // the same level.
            SetLastLoadedLevel(levels[levelIndex]);
        }

        public static void SetLastLoadedLevel(TABSCampaignLevelAsset level)
        {
            CampaignHandler.LastLoadedLevel = level;
        }

        public static void NotifyWinner(Team winningTeam)
        {
            // Kept until the next call. TryHostContinueAfterWin reads it, so NotifyWinner must run
            // when a battle ends and before the continue check.
            _lastWinner = winningTeam;
        }

        /// <summary>
        /// 本方胜利：宿主自动打下一战役关卡（本地切图 LoadMapFromBinary）。
        /// </summary>
        public static bool TryHostContinueAfterWin(OnlineMultiplayerGameMode gameMode)
        {
            // Returns false unless all of these hold: campaign mode, running as host, Red as the
            // last winner, and a next level existing. A true result means a level load has already
            // begun.
            if (!GameRoomModeState.IsCampaign || !BoltNetwork.IsServer)
            {
                return false;
            }

            // _lastWinner starts as (Team)(-1) and keeps that value until NotifyWinner first
            // records a result.
            if (_lastWinner != Team.Red) // 结束时己方 Team 为 Red
            {
                return false;
            }

            TABSCampaignAsset campaign = CampaignPlayerDataHolder.SelectedCampaign;
            if (campaign?.LevelsInCampaign == null)
            {
                return false;
            }

            // With 3 levels and bound index 2, next is 3, which is not below 3, so the last level
            // ends the chain and the method returns false.
            int next = GetBoundLevelIndex() + 1;
            if (next >= campaign.LevelsInCampaign.Length)
            {
                return false;
            }

            try
            {
                // Records progress for the finished level. Any exception here is swallowed so the
                // online continue still goes ahead.
                CampaignPlayerDataHolder.CompletedCurrentLevel();
            }
            catch
            {
                // 联机占位等
            }

            if (gameMode != null)
            {
                // Clears the finished battle's end state before the scene switch. It is skipped
                // when no game mode is passed.
                BattleRestartPatches.CleanupBattleEndForReturnToPlacement(gameMode);
            }

            HostLoadLevel(next);
            return true;
        }

        /// <summary>
        /// The onSelected callback receives the chosen campaign. The picker is only shown if Ensure
        /// produced an instance.
        /// </summary>
        public static void ShowCampaignPicker(Action<TABSCampaignAsset> onSelected, Action onCancel = null)
        {
            CampaignSelectionUI.Ensure();
            CampaignSelectionUI.Instance?.Show(onSelected, onCancel);
        }

        /// <summary>
        /// 战役选图确认：同步给其他玩家并切到第一关。
        /// </summary>
        public static void HostStartCampaign(TABSCampaignAsset campaign)
        {
            // Only the host may start a campaign, because peers get their level through the host's
            // broadcast.
            if (campaign == null || !BoltNetwork.IsServer)
            {
                return;
            }

            // 必须保留 GameMode，否则 LoadSceneAsync(TablesMultiplayerGameMode) 会创建 Normal 模式（无倒计时/地图）。
            GameModeSwitchPatches.EnsureOnlineGameModeState();
            // Always starts from the first level, index 0.
            Bind(campaign, 0);
            HostLoadCurrentBoundLevel();
        }

        public static void HostLoadLevel(int index)
        {
            if (!BoltNetwork.IsServer)
            {
                return;
            }

            TABSCampaignAsset campaign = CampaignPlayerDataHolder.SelectedCampaign;
            if (campaign == null)
            {
                return;
            }

            // Bind clamps the index, so an index past the end loads the last level.
            Bind(campaign, index);
            HostLoadCurrentBoundLevel();
        }

        public static void HostLoadCurrentBoundLevel()
        {
            if (!BoltNetwork.IsServer)
            {
                return;
            }

            // Returns null, and does nothing, when GetCurrentLevel throws or there is no current
            // level.
            TABSCampaignLevelAsset level = TryGetBoundLevel();
            if (level == null)
            {
                return;
            }

            CampaignModeSystem.SetLastLoadedLevel(level);
            // Sent before the map starts loading, so peers bind to the new level before the scene
            // switch reaches them. If the level has no MapAsset, peers still receive the new
            // binding but no scene change follows.
            BroadcastState();

            MapAsset map = level.MapAsset;
            if (map == null)
            {
                return;
            }

            // Asks for a forced reload so that picking a level on the same map as the current one
            // still reloads the scene.
            GameModeSwitchPatches.RequestForceMapReload();
            RoomPasswordSystem.StartGameWithMap(map.m_MapType, map.m_mapIndex);
        }

        /// <summary>
        /// Returns data unchanged unless the room is in campaign mode and the campaign has an
        /// entity. Otherwise it returns a new array with 12 bytes added: mod id, campaign id, then
        /// bound level index, each as a 4-byte int in the machine's byte order.
        /// TryApplyFromMapStart reads this layout.
        /// </summary>
        public static byte[] AppendToMapStart(byte[] data)
        {
            if (!GameRoomModeState.IsCampaign || data == null)
            {
                return data;
            }

            TABSCampaignAsset campaign = CampaignPlayerDataHolder.SelectedCampaign;
            if (campaign?.Entity == null)
            {
                return data;
            }

            byte[] suffix = new byte[12];
            BitConverter.GetBytes(campaign.Entity.GUID.m_modID).CopyTo(suffix, 0);
            BitConverter.GetBytes(campaign.Entity.GUID.m_ID).CopyTo(suffix, 4);
            BitConverter.GetBytes(GetBoundLevelIndex()).CopyTo(suffix, 8);

            byte[] result = new byte[data.Length + suffix.Length];
            Buffer.BlockCopy(data, 0, result, 0, data.Length);
            Buffer.BlockCopy(suffix, 0, result, data.Length, suffix.Length);
            return result;
        }

        /// <summary>
        /// Expects the 12-byte suffix to sit right after a name field. With nameStart 10 and
        /// nameLen 6, reading starts at 16 and data must be at least 28 bytes long. Shorter or null
        /// data is ignored, so a map start without campaign info changes nothing.
        /// </summary>
        public static void TryApplyFromMapStart(byte[] data, int nameStart, ushort nameLen)
        {
            int pos = nameStart + nameLen;
            if (data == null || data.Length < pos + 12)
            {
                return;
            }

            int modId = BitConverter.ToInt32(data, pos);
            int campaignId = BitConverter.ToInt32(data, pos + 4);
            int levelIndex = BitConverter.ToInt32(data, pos + 8);
            ApplyRemote(modId, campaignId, levelIndex);
        }

        public static void TryApplyPacket(byte[] data)
        {
            // Packet layout is marker, mod id, campaign id, level index, with four bytes each.
            // Anything shorter than 16 bytes is dropped.
            if (data == null || data.Length < 16)
            {
                return;
            }

            int modId = BitConverter.ToInt32(data, 4);
            int campaignId = BitConverter.ToInt32(data, 8);
            int levelIndex = BitConverter.ToInt32(data, 12);
            ApplyRemote(modId, campaignId, levelIndex);
        }

        public static void ApplyRemote(int modId, int campaignId, int levelIndex)
        {
            try
            {
                // Tries a direct lookup by DatabaseID first. If that gives nothing, it scans all
                // campaigns for one whose GUID has both the same mod id and the same id.
                TABSCampaignAsset campaign = ContentDatabase.Instance()
                    ?.GetCampaign(new DatabaseID(modId, campaignId));

                if (campaign == null)
                {
                    foreach (TABSCampaignAsset all in ContentDatabase.Instance().GetAllCampaigns())
                    {
                        if (all?.Entity != null && all.Entity.GUID.m_ID == campaignId
                                                && all.Entity.GUID.m_modID == modId)
                        {
                            campaign = all;
                            break;
                        }
                    }
                }

                // An unknown campaign leaves the local binding unchanged. A known one is bound
                // with the received index, which Bind clamps to the local level count.
                if (campaign != null)
                {
                    Bind(campaign, levelIndex);
                }
            }
            catch (Exception ex)
            {
                // Any lookup failure is logged as a warning and not thrown, because this runs
                // while network data is being handled.
                Debug.LogWarning("[Caldalin] 应用战役状态失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 宿主中途加入：补发当前战役关卡。
        /// </summary>
        public static void SendToConnection(BoltConnection dest)
        {
            // Sends the same 16-byte packet as BroadcastState, but only to one connection, so a
            // player who joins late learns the current level. Nothing is sent outside campaign
            // mode or when the campaign has no entity.
            if (!BoltNetwork.IsServer || dest == null)
            {
                return;
            }

            TABSCampaignAsset campaign = CampaignPlayerDataHolder.SelectedCampaign;
            if (!GameRoomModeState.IsCampaign || campaign?.Entity == null)
            {
                return;
            }

            try
            {
                byte[] data = new byte[16];
                BitConverter.GetBytes(MARKER).CopyTo(data, 0);
                BitConverter.GetBytes(campaign.Entity.GUID.m_modID).CopyTo(data, 4);
                BitConverter.GetBytes(campaign.Entity.GUID.m_ID).CopyTo(data, 8);
                BitConverter.GetBytes(GetBoundLevelIndex()).CopyTo(data, 12);

                // ReliableOrdered delivery keeps this event in order with other reliable events on
                // the connection. Failures when creating or sending it are swallowed.
                PlayerInfoEvent evt = PlayerInfoEvent.Create(dest,
                    Photon.Bolt.ReliabilityModes.ReliableOrdered);
                if (evt != null)
                {
                    evt.PlayerName = EVENT_NAME;
                    evt.BinaryData = data;
                    evt.Send();
                }
            }
            catch
            {
            }
        }

        public static void BroadcastState()
        {
            // Does nothing unless Bolt is running as host with a connection list. With no
            // connections the loop below sends nothing.
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning || BoltNetwork.Connections == null)
            {
                return;
            }

            TABSCampaignAsset campaign = CampaignPlayerDataHolder.SelectedCampaign;
            if (campaign?.Entity == null)
            {
                return;
            }

            // A single array is built and handed to every connection's event.
            var data = new byte[16];
            BitConverter.GetBytes(MARKER).CopyTo(data, 0);
            BitConverter.GetBytes(campaign.Entity.GUID.m_modID).CopyTo(data, 4);
            BitConverter.GetBytes(campaign.Entity.GUID.m_ID).CopyTo(data, 8);
            BitConverter.GetBytes(GetBoundLevelIndex()).CopyTo(data, 12);

            foreach (BoltConnection conn in BoltNetwork.Connections)
            {
                if (conn != null)
                {
                    // Each send has its own try block, so one failing connection does not stop the
                    // others from receiving the state.
                    try
                    {
                        PlayerInfoEvent evt = PlayerInfoEvent.Create(conn,
                            Photon.Bolt.ReliabilityModes.ReliableOrdered);
                        if (evt != null)
                        {
                            evt.PlayerName = EVENT_NAME;
                            evt.BinaryData = data;
                            evt.Send();
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        // ─────────────────────── 查询与场景判定 ───────────────────────

        internal static System.Collections.Generic.List<TABSCampaignAsset> GetOfficialCampaigns()
        {
            // Skips custom and mod campaigns. It also skips campaigns whose unlock key is set but
            // not yet unlocked in the save. If no save service is found, keyed campaigns are still
            // included. An exception ends the scan and returns the campaigns collected up to that
            // point.
            var list = new System.Collections.Generic.List<TABSCampaignAsset>();
            try
            {
                ISaveLoaderService save = ServiceLocator.GetService<ISaveLoaderService>();
                foreach (TABSCampaignAsset campaign in DM.ContentDatabase.Instance().GetAllCampaigns())
                {
                    if (campaign == null || campaign.IsCustomCampaign || campaign.IsModCampaign)
                    {
                        continue;
                    }

                    string key = campaign.Entity != null ? campaign.Entity.UnlockKey : null;
                    if (!string.IsNullOrWhiteSpace(key) &&
                        save != null && !save.HasUnlockedSecret(key))
                    {
                        continue;
                    }
                    list.Add(campaign);
                }
            }
            catch
            {
            }
            return list;
        }

        /// <summary>
        /// Compares the bound index with the one recorded at the last scene entry.
        /// _lastSceneLoadedLevelIndex starts at int.MinValue, which no index clamped by Bind can
        /// equal, so the first check in campaign mode asks for a reload after a bind.
        /// </summary>
        internal static bool ShouldReloadSceneForBoundLevel()
        {
            if (!GameRoomModeState.IsCampaign)
            {
                return false;
            }

            return GetBoundLevelIndex() != _lastSceneLoadedLevelIndex;
        }

        internal static void MarkSceneLoadedForBoundLevel()
        {
            // Called from OnEnterNewScenePostfix, so a reload is only requested again once the
            // bound index changes.
            _lastSceneLoadedLevelIndex = GetBoundLevelIndex();
        }

        private static int GetBoundLevelIndex()
        {
            return CampaignPlayerDataHolder._LevelIndex;
        }

        private static TABSCampaignLevelAsset TryGetBoundLevel()
        {
            try
            {
                // Wrapped in try because GetCurrentLevel can throw when no campaign or index is
                // set. Callers treat null as having no level restriction.
                return CampaignPlayerDataHolder.GetCurrentLevel();
            }
            catch
            {
                return null;
            }
        }

        // ─────────────────────── 选图 UI（原版 Campaign 布局）───────────────────────

        private static void UiMapSelectorStartPostfix(UIMapSelector __instance)
        {
            // In campaign mode, replaces the map list with one button per campaign level. A
            // missing campaign or an empty level list leaves the normal map list in place.
            if (!GameRoomModeState.IsCampaign || __instance == null)
            {
                return;
            }

            TABSCampaignAsset campaign = CampaignPlayerDataHolder.SelectedCampaign;
            TABSCampaignLevelAsset[] levels = campaign != null ? campaign.LevelsInCampaign : null;
            if (levels == null || levels.Length == 0)
            {
                return;
            }

            __instance.ClearMaps();
            __instance.ChangeName("Levels");

            TABSCampaignLevelAsset bound = TryGetBoundLevel();
            for (int i = 0; i < levels.Length; i++)
            {
                TABSCampaignLevelAsset level = levels[i];
                if (level == null)
                {
                    continue;
                }

                // The current level is marked by GUID equality with the bound level, not by array
                // position.
                bool isCurrent = bound != null && bound.Entity != null && level.Entity != null
                                 && bound.Entity.GUID == level.Entity.GUID;
                // Copies the loop variable, because a lambda that captured i directly would see
                // its final value (levels.Length) on every button.
                int index = i;
                __instance.AddMapButton(
                    level.Entity != null ? level.Entity.Name : ModL10n.F("level_n", (i + 1)),
                    new UnityAction(() =>
                    {
                        // The buttons are shown to everyone, but only the host's click loads a
                        // level. On a peer the click does nothing.
                        if (BoltNetwork.IsServer)
                        {
                            HostLoadLevel(index);
                        }
                    }),
                    isCurrent,
                    true,
                    false);
            }

            __instance.SetUpExplicitVerticalNavigation();
        }

        private static bool GetGameModeUiPrefix(MapSelectionCanvas __instance)
        {
            if (!GameRoomModeState.IsCampaign)
            {
                return true;
            }

            // Hides the sandbox panel and opens the campaign panel's paginator in place of the
            // original UI choice. The original is skipped even if this block throws.
            try
            {
                if (__instance.SandboxUI != null)
                {
                    __instance.SandboxUI.SetActive(false);
                }

                if (__instance.CampaignUI != null)
                {
                    __instance.CampaignUI.SetActive(true);
                    var paginator = __instance.CampaignUI.GetComponent<Paginator>();
                    paginator?.OpenPage();
                }
            }
            catch
            {
            }

            return false;
        }

        private static bool SetLevelGridPrefix(LevelSelection __instance)
        {
            if (!GameRoomModeState.IsCampaign)
            {
                return true;
            }

            try
            {
                // Forces the grid into campaign layout for the bound campaign. The cast to
                // Paginator is needed because OpenPage is called through that type.
                __instance.levelType = LevelSelector.LevelType.Campaign;
                __instance.m_SelectedCampaignLevel = CampaignPlayerDataHolder.SelectedCampaign;
                ((Paginator)__instance).OpenPage();
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// The ref parameters overwrite the original's arguments: in campaign mode every level cell
        /// is shown unlocked and not flagged as new, whatever the local save progress is.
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
        /// Online and in campaign mode, starting a new campaign only binds it, on both host and
        /// peers, and the original start logic is skipped.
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

        private static bool LoadCampaignPrefix()
        {
            if (!GameRoomModeState.IsCampaign || !BoltNetwork.IsRunning)
            {
                return true;
            }

            // Peers skip the original and load nothing themselves. They wait for the host's
            // broadcast and map start.
            if (BoltNetwork.IsServer)
            {
                HostLoadCurrentBoundLevel();
            }

            return false;
        }

        private static bool LoadCampaignLevelWithIndexPrefix(int index)
        {
            if (!GameRoomModeState.IsCampaign || !BoltNetwork.IsRunning)
            {
                return true;
            }

            // The index is clamped by Bind. On a peer the request is dropped.
            if (BoltNetwork.IsServer)
            {
                HostLoadLevel(index);
            }

            return false;
        }

        private static bool LoadNextCampaignLevelPrefix()
        {
            if (!GameRoomModeState.IsCampaign || !BoltNetwork.IsRunning)
            {
                return true;
            }

            if (BoltNetwork.IsServer)
            {
                // On the last level, next is not below the level count, so nothing loads. The
                // original is still skipped, so the game's own next-level path never runs online.
                int next = GetBoundLevelIndex() + 1;
                TABSCampaignAsset campaign = CampaignPlayerDataHolder.SelectedCampaign;
                if (campaign?.LevelsInCampaign != null && next < campaign.LevelsInCampaign.Length)
                {
                    HostLoadLevel(next);
                }
            }

            return false;
        }

        // ─────────────────────── 防作弊：隐藏蓝方资金 ───────────────────────

        private static void EnterPlacementStatePostfix(PlacementUI __instance)
        {
            // Both this and ShowUiPostfix hide the same elements, because either call can bring
            // the blue side's placement UI back.
            if (GameRoomModeState.IsCampaign && __instance != null)
            {
                HideBluePlacementUi(__instance);
            }
        }

        private static void ShowUiPostfix(PlacementUI __instance)
        {
            if (GameRoomModeState.IsCampaign && __instance != null)
            {
                HideBluePlacementUi(__instance);
            }
        }

        /// <summary>
        /// Hides the blue money display and the blue clear control for every peer in campaign mode,
        /// host included. Errors are ignored so the placement UI still opens.
        /// </summary>
        private static void HideBluePlacementUi(PlacementUI ui)
        {
            try
            {
                if (ui.blueMoney != null)
                {
                    ui.blueMoney.gameObject.SetActive(false);
                }

                if (ui.m_ClearBlueObject != null)
                {
                    ui.m_ClearBlueObject.SetActive(false);
                }
            }
            catch
            {
            }
        }

        // ─────────────────────── 放置阶段：阵营/兵种过滤 ───────────────────────

        private static bool FactionBarSpawnPrefix(PlacementFactionBar __instance)
        {
            if (!GameRoomModeState.IsCampaign)
            {
                return true;
            }

            TABSCampaignLevelAsset level = TryGetBoundLevel();
            // Uses the bound level's AllowedFactions, keeping only those whose GUID resolves in
            // the content database. If that leaves none, it falls back to the player's saved
            // faction bar. If both give null, the original Spawn runs.
            Faction[] factions = null;

            if (level != null && level.AllowedFactions != null && level.AllowedFactions.Length > 0)
            {
                factions = level.AllowedFactions
                    .Where(f => f != null && f.Entity != null && ContentDatabase.Instance().GetFaction(f.Entity.GUID) != null)
                    .ToArray();
            }

            if (factions == null || factions.Length == 0)
            {
                try
                {
                    factions = ServiceLocator.GetService<ISaveLoaderService>().GetFactionBar();
                }
                catch
                {
                }
            }

            if (factions == null)
            {
                return true;
            }

            try
            {
                var buttons = new System.Collections.Generic.List<FactionButton>();
                // The button list is replaced before spawning, so buttons from an earlier Spawn
                // are not kept in it.
                __instance.factionButtons = buttons;
                int slot = 0;
                foreach (Faction faction in factions)
                {
                    if (faction == null)
                    {
                        continue;
                    }
                    FactionButton button = __instance.SpawnFaction(faction, slot);
                    if (button != null)
                    {
                        buttons.Add(button);
                    }
                    // The slot advances for each non-null faction even when SpawnFaction returns
                    // null, so slots line up with positions in the filtered faction array.
                    slot++;
                }
                __instance.FixExpandButton(false);
            }
            catch
            {
            }

            // The original Spawn is skipped even if spawning threw partway through, which can
            // leave the bar only partly filled.
            return false;
        }

        private static void SpawnFactionPostfix(Faction faction, FactionButton __result)
        {
            if (GameRoomModeState.IsCampaign && __result != null && faction != null)
            {
                // Overwrites the unlocked state the original set with the campaign rule: a faction
                // counts as unlocked if any of its units is allowed on the bound level.
                __result.SetUnlocked(IsCampaignFactionUnlocked(faction));
            }
        }

        /// <summary>
        /// Returns true when there is no bound level, when the unit is null, or when IsAllowed
        /// throws, so a failure here never locks a unit.
        /// </summary>
        internal static bool IsUnitAllowedOnBoundLevel(UnitBlueprint unit)
        {
            TABSCampaignLevelAsset level = TryGetBoundLevel();
            if (level == null || unit == null)
            {
                return true;
            }

            try
            {
                return level.IsAllowed(unit);
            }
            catch
            {
                return true;
            }
        }

        private static bool DrawFactionUnitPrefix(PlacementUI __instance, UnitBlueprint unit, bool secretUnlocked)
        {
            if (!GameRoomModeState.IsCampaign || __instance == null)
            {
                return true;
            }

            // A unit is enabled only if it is both secret-unlocked and allowed by the level. The
            // last argument stays tied to the secret state alone, so a unit blocked only by the
            // level is shown differently from one that is not secret-unlocked.
            bool unlocked = secretUnlocked && IsUnitAllowedOnBoundLevel(unit);
            __instance.unitLayoutGroup?.AddElement(new UnitButton.UnitButtonData(unit, __instance, unlocked, !secretUnlocked));
            return false;
        }

        private static bool AssignInitialUnitToBrushPrefix(PlacementUI __instance)
        {
            if (!GameRoomModeState.IsCampaign || __instance == null)
            {
                return true;
            }

            try
            {
                TABSCampaignLevelAsset level = TryGetBoundLevel();
                // Picks the first non-null unit in the level's AllowedUnits list. If the level
                // lists none, it falls back to a unit looked up by exact name in the unit
                // database.
                UnitBlueprint unit = level?.AllowedUnits?.FirstOrDefault(u => u != null);
                if (unit == null)
                {
                    unit = __instance.m_unitDatabase?.GetUserUnitBlueprintByExactName("UNIT_TRIBAL_CLUB");
                }

                if (unit != null && __instance.m_unitPlacementBrush != null)
                {
                    if (unit.Entity != null)
                    {
                        // The brush is set only when the unit has an entity, but the radial menu
                        // selection is set either way. The original is skipped even if no unit was
                        // found.
                        __instance.m_unitPlacementBrush.SetBrushUnit(unit.Entity.GUID);
                    }

                    __instance.m_RadialMenu?.SetSelectedUnit(unit);
                }
            }
            catch
            {
            }

            return false;
        }

        private static void BattleRadialButtonUpdateDataPostfix(BattleRadialButton __instance)
        {
            if (!GameRoomModeState.IsCampaign || __instance == null)
            {
                return;
            }

            if (__instance.CurrentData is UnitBlueprint unit)
            {
                // Secret units also need a non-empty unlock key that the save reports as unlocked.
                // If that check throws, the result of the level check alone is kept.
                bool allowed = IsUnitAllowedOnBoundLevel(unit);
                if (unit.IsSecret)
                {
                    try
                    {
                        string key = unit.Entity?.UnlockKey;
                        ISaveLoaderService save = ServiceLocator.GetService<ISaveLoaderService>();
                        allowed = allowed && save != null && !string.IsNullOrEmpty(key)
                                         && save.HasUnlockedSecret(key);
                    }
                    catch
                    {
                    }
                }

                if (!allowed)
                {
                    // Locked buttons also hide their cost.
                    __instance.HideCostUI();
                }

                __instance.SetUnlockedState(allowed);
            }
            else if (__instance.CurrentData is Faction faction)
            {
                // Faction buttons use the same rule as the faction bar, so the radial menu and the
                // bar agree.
                __instance.SetUnlockedState(IsCampaignFactionUnlocked(faction));
            }
        }

        private static bool BuildCachesPrefix(BattleRadialMenu __instance)
        {
            // Only replaced when a bound level exists. Without one the original builds its normal
            // caches.
            if (!GameRoomModeState.IsCampaign || __instance == null || TryGetBoundLevel() == null)
            {
                return true;
            }

            try
            {
                // Both caches are cleared before SetUpFactionsForCampaign refills them, so
                // factions from an earlier build do not remain.
                __instance.factionCache?.Clear();
                __instance.addFactionsFactionCache?.Clear();
                __instance.SetUpFactionsForCampaign();
            }
            catch
            {
            }

            return false;
        }

        private static bool IsCampaignFactionUnlocked(Faction faction)
        {
            if (faction == null)
            {
                return true;
            }

            try
            {
                GlobalSettingsHandler settings = ServiceLocator.GetService<GlobalSettingsHandler>();
                // When the GAMEPLAY_RESTRICT_UNITS setting has value 1, every faction counts as
                // unlocked. If the settings lookup fails, the level check below is used.
                SettingsInstance restrict = settings?.GetSettingsInstance("GAMEPLAY_RESTRICT_UNITS");
                if (restrict != null && restrict.currentValue == 1)
                {
                    return true;
                }
            }
            catch
            {
            }

            UnitBlueprint[] units = faction.Units;
            // A null faction, or one with no units, counts as unlocked. Otherwise one allowed unit
            // is enough: a faction with three units of which one is allowed is unlocked.
            if (units == null || units.Length == 0)
            {
                return true;
            }

            return units.Any(u => u != null && IsUnitAllowedOnBoundLevel(u));
        }

        private static void OnEnterNewScenePostfix()
        {
            if (GameRoomModeState.IsCampaign)
            {
                // Runs after each online scene entry so that LastLoadedLevel matches the bound
                // index.
                TABSCampaignLevelAsset level = TryGetBoundLevel();
                if (level != null)
                {
                    CampaignModeSystem.SetLastLoadedLevel(level);
                }

                // Records the index even when no level could be read, so
                // ShouldReloadSceneForBoundLevel returns false until the next bind changes the
                // index.
                CampaignModeSystem.MarkSceneLoadedForBoundLevel();
            }
        }

        /// <summary>
        /// Only NotifyWinner changes this, and only TryHostContinueAfterWin reads it.
        /// </summary>
        private static Team _lastWinner = (Team)(-1);
        /// <summary>
        /// Only MarkSceneLoadedForBoundLevel changes this after startup.
        /// </summary>
        private static int _lastSceneLoadedLevelIndex = int.MinValue;
    }
}
