/*
 * Adapts the TABS unit-placement screen and battle budget to a networked Bolt match, switching
 * behaviour between classic, campaign and other (sandbox) room modes through Harmony patches on
 * placement UI, game-state, brush, unit-cap, budget and battle-controller methods. The server
 * keeps the authoritative BattleBudget: after each placement or removal it either broadcasts a
 * binary budget packet (classic and campaign) or recomputes sandbox totals from the team layouts.
 * Clients pass received packets to ApplyFromPacket, which caches the values in static fields and
 * rewrites their local budget and unit counts to match the host. ApplyPatches must run before any
 * of this takes effect, and all state is static and shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.Budget;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.MatchResults;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS.Workshop;
using Landfall.TABS.Workshop.TABSCampaignLevelAsset;
using Photon.Bolt;
using TFBGames;
using UnityEngine;
namespace Caldalin
{
    /// <summary>
    /// Stateless apart from the static sync cache below; every patch method reads the current room
    /// mode from GameRoomModeState rather than storing it.
    /// </summary>
    internal static class PlacementHostUIPatches
    {
        /// <summary>
        /// Written as the first four bytes of every budget payload; ApplyFromPacket drops any
        /// packet whose first uint differs, so other binary data sent through the same event is
        /// ignored.
        /// </summary>
        internal const uint BUDGET_MARKER = 0xCAFE000Bu;

        /// <summary>
        /// Placed in PlayerInfoEvent.PlayerName so the receiving side can tell a budget-sync event
        /// apart from a real player-info event carrying the same type.
        /// </summary>
        internal const string BUDGET_EVENT_NAME = "BUDGET_SYNC";

        private static Harmony _harmony;

        /// <summary>
        /// Field accessors for private PlacementUI members, built once when the class initializes
        /// and then used as fast getters by ApplyPlacementMoneyUI.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlacementUI, MoneyUI> RedMoney = AccessTools.FieldRefAccess<PlacementUI, MoneyUI>("redMoney");

        private static readonly AccessTools.FieldRef<PlacementUI, MoneyUI> BlueMoney = AccessTools.FieldRefAccess<PlacementUI, MoneyUI>("blueMoney");

        private static readonly AccessTools.FieldRef<PlacementUI, GameObject> ClearRedObject = AccessTools.FieldRefAccess<PlacementUI, GameObject>("m_ClearRedObject");

        private static readonly AccessTools.FieldRef<PlacementUI, GameObject> ClearBlueObject = AccessTools.FieldRefAccess<PlacementUI, GameObject>("m_ClearBlueObject");

        /// <summary>
        /// Looked up lazily from the runtime type of the first non-null layout entry, then reused
        /// for every later entry of any team.
        /// </summary>
        private static FieldInfo LayoutBlueprintField;

        /// <summary>
        /// Cached on the first blueprint seen, like LayoutBlueprintField, so all blueprints are
        /// assumed to share that type.
        /// </summary>
        private static MethodInfo GetUnitCostMethod;

        /// <summary>
        /// Values from the last host packet, kept on the client so they can be reapplied after a
        /// local SetBudget or count refresh overwrites them.
        /// </summary>
        private static int _syncMaxBudget;

        private static int _syncRedRemain;

        private static int _syncBlueRemain;

        private static int _syncRedCount;

        private static int _syncBlueCount;

        /// <summary>
        /// int.MinValue means "no cap", the same sentinel the payload uses at offset 24;
        /// ApplySyncedCountsToUI turns it back into null.
        /// </summary>
        private static int _syncMaxUnits = int.MinValue;

        /// <summary>
        /// Set by ApplyFromPacket; client paths only prefer the cached values over local ones once
        /// this is true.
        /// </summary>
        private static bool _hasBudgetSync;

        public static void ApplyPatches()
        {
            _harmony = new Harmony("Caldalin.PlacementHostUI");
            // Each target is looked up by name and patched only if found, so a method missing from
            // the game build just leaves that one behaviour unpatched.
            MethodInfo methodInfo = AccessTools.Method(typeof(PlacementUI), "HideOpposingTeamUI");
            if (methodInfo != null)
            {
                _harmony.Patch(methodInfo, null, new HarmonyMethod(typeof(PlacementHostUIPatches), "HideOpposingTeamUIPostfix"));
            }
            MethodInfo methodInfo2 = AccessTools.Method(typeof(PlacementUI), "ShowUI");
            if (methodInfo2 != null)
            {
                _harmony.Patch(methodInfo2, null, new HarmonyMethod(typeof(PlacementHostUIPatches), "ShowUIPostfix"));
            }
            MethodInfo methodInfo3 = AccessTools.Method(typeof(PlacementUI), "ClearTeam");
            if (methodInfo3 != null)
            {
                _harmony.Patch(methodInfo3, new HarmonyMethod(typeof(PlacementHostUIPatches), "ClearTeamPrefix"));
            }
            MethodInfo methodInfo4 = AccessTools.Method(typeof(GameStateManager), "EnterPlacementState");
            if (methodInfo4 != null)
            {
                _harmony.Patch(methodInfo4, null, new HarmonyMethod(typeof(PlacementHostUIPatches), "EnterPlacementStatePostfix"));
            }
            MethodInfo methodInfo5 = AccessTools.Method(typeof(UnitPlacementBrush), "PlaceUnitInternal");
            if (methodInfo5 != null)
            {
                // Placement and removal share one postfix, so any layout change on the server
                // triggers a resync.
                _harmony.Patch(methodInfo5, null, new HarmonyMethod(typeof(PlacementHostUIPatches), "PlaceOrRemoveBudgetPostfix"));
            }
            MethodInfo methodInfo6 = AccessTools.Method(typeof(UnitPlacementBrush), "RemoveUnitInternal");
            if (methodInfo6 != null)
            {
                _harmony.Patch(methodInfo6, null, new HarmonyMethod(typeof(PlacementHostUIPatches), "PlaceOrRemoveBudgetPostfix"));
            }
            MethodInfo methodInfo7 = AccessTools.Method(typeof(MaxUnitsController), "GetMaxUnits");
            if (methodInfo7 != null)
            {
                // Registered as a prefix so it can supply __result and skip the original
                // GetMaxUnits.
                _harmony.Patch(methodInfo7, new HarmonyMethod(typeof(PlacementHostUIPatches), "GetMaxUnitsPrefix"));
            }
            // The explicit parameter list picks the single-int overload that sets every team's
            // budget; the per-team overload used by ApplyTeamRemaining is not patched.
            MethodInfo methodInfo8 = AccessTools.Method(typeof(BattleBudget), "SetBudget", new Type[1]
            {
                typeof(int)
            });
            if (methodInfo8 != null)
            {
                _harmony.Patch(methodInfo8, new HarmonyMethod(typeof(PlacementHostUIPatches), "SandboxSkipSetBudgetAllPrefix"));
            }
            MethodInfo methodInfo9 = AccessTools.Method(typeof(NetworkBattleController), "OnBothPlayersInBattleScene");
            if (methodInfo9 != null)
            {
                _harmony.Patch(methodInfo9, null, new HarmonyMethod(typeof(PlacementHostUIPatches), "OnBothPlayersInBattleScenePostfix"));
            }
            MethodInfo methodInfo10 = AccessTools.Method(typeof(PlacementUI), "OnUnitCountChanged");
            if (methodInfo10 != null)
            {
                _harmony.Patch(methodInfo10, null, new HarmonyMethod(typeof(PlacementHostUIPatches), "OnUnitCountChangedPostfix"));
            }
            MethodInfo methodInfo11 = AccessTools.Method(typeof(BaseGameMode), "DonePlacingUnits");
            if (methodInfo11 != null)
            {
                _harmony.Patch(methodInfo11, null, new HarmonyMethod(typeof(PlacementHostUIPatches), "DonePlacingUnitsPostfix"));
            }
            Debug.Log("[Caldalin] PlacementHostUIPatches: 放置界面价格与清空按钮");
        }

        /// <summary>
        /// Re-reads the room mode from the session first because every later branch depends on
        /// those flags; any exception is swallowed so a failure never interrupts the game's state
        /// change.
        /// </summary>
        public static void RefreshForLocalTeam()
        {
            if (!BoltNetwork.IsRunning)
            {
                return;
            }
            try
            {
                GameRoomModeState.ReadFromSession();
                if (GameRoomModeState.IsClassic)
                {
                    ApplyClassicBudget();
                }
                else if (GameRoomModeState.IsCampaign)
                {
                    ApplyCampaignBudget();
                }
                PlacementUI placementUI = UnityEngine.Object.FindObjectOfType<PlacementUI>();
                if (placementUI != null)
                {
                    ApplyPlacementMoneyUI(placementUI);
                }
            }
            catch
            {
            }
        }

        private static void EnterPlacementStatePostfix()
        {
            RefreshForLocalTeam();
        }

        private static void HideOpposingTeamUIPostfix(PlacementUI __instance)
        {
            ApplyPlacementMoneyUI(__instance);
        }

        /// <summary>
        /// Branches on the cached mode flags without re-reading the session; the Apply*Budget call
        /// re-reads it and returns early if the mode no longer matches.
        /// </summary>
        private static void ShowUIPostfix(PlacementUI __instance)
        {
            if (GameRoomModeState.IsClassic)
            {
                ApplyClassicBudget();
            }
            else if (GameRoomModeState.IsCampaign)
            {
                ApplyCampaignBudget();
            }
            ApplyPlacementMoneyUI(__instance);
        }

        /// <summary>
        /// In sandbox only the host changes the UI, showing both teams' money and clear buttons; a
        /// sandbox client is left as the game set it. In other modes the local player's team gets
        /// its money panel and clear button and the opposing team's are hidden.
        /// </summary>
        private static void ApplyPlacementMoneyUI(PlacementUI ui)
        {
            if (!BoltNetwork.IsRunning || ui == null)
            {
                return;
            }
            try
            {
                MoneyUI redMoneyUI = RedMoney(ui);
                MoneyUI blueMoneyUI = BlueMoney(ui);
                GameObject clearRedButton = ClearRedObject(ui);
                GameObject clearBlueButton = ClearBlueObject(ui);
                if (GameRoomModeState.IsSandbox)
                {
                    if (BoltNetwork.IsServer)
                    {
                        if (redMoneyUI != null)
                        {
                            redMoneyUI.Show();
                        }
                        if (blueMoneyUI != null)
                        {
                            blueMoneyUI.Show();
                        }
                        if (clearRedButton != null)
                        {
                            clearRedButton.SetActive(value: true);
                        }
                        if (clearBlueButton != null)
                        {
                            clearBlueButton.SetActive(value: true);
                        }
                        RefreshSandboxTeamStats(ui);
                    }
                }
                else if (PlayerTeamMapping.GetLocalPlayerTeam() == Team.Red)
                {
                    if (redMoneyUI != null)
                    {
                        redMoneyUI.Show();
                    }
                    if (blueMoneyUI != null)
                    {
                        blueMoneyUI.Hide();
                    }
                    if (clearRedButton != null)
                    {
                        clearRedButton.SetActive(value: true);
                    }
                    if (clearBlueButton != null)
                    {
                        clearBlueButton.SetActive(value: false);
                    }
                }
                else
                {
                    if (blueMoneyUI != null)
                    {
                        blueMoneyUI.Show();
                    }
                    if (redMoneyUI != null)
                    {
                        redMoneyUI.Hide();
                    }
                    if (clearBlueButton != null)
                    {
                        clearBlueButton.SetActive(value: true);
                    }
                    if (clearRedButton != null)
                    {
                        clearRedButton.SetActive(value: false);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returning true runs the original ClearTeam, false skips it. Clients always use the
        /// original; on the server blocked input swallows the click, and in classic the host may
        /// only clear its own team.
        /// </summary>
        private static bool ClearTeamPrefix(PlacementUI __instance, Team team)
        {
            if (!BoltNetwork.IsRunning || !BoltNetwork.IsServer)
            {
                return true;
            }
            if (UIScreenInputBlocker.BlockInput)
            {
                return false;
            }
            if (GameRoomModeState.IsClassic && team != PlayerTeamMapping.GetLocalPlayerTeam())
            {
                return false;
            }
            // Clearing goes through NetworkBattleController so it is handled as a networked
            // action; without that service the original local clear runs instead.
            NetworkBattleController networkBattleController = ServiceLocator.GetService<NetworkBattleController>();
            if (networkBattleController == null)
            {
                return true;
            }
            networkBattleController.ClearAllUnitsForTeam(team);
            return false;
        }

        /// <summary>
        /// Only the server reacts, since clients receive the results through the budget packet.
        /// </summary>
        private static void PlaceOrRemoveBudgetPostfix()
        {
            if (BoltNetwork.IsServer)
            {
                if (GameRoomModeState.IsClassic || GameRoomModeState.IsCampaign)
                {
                    BroadcastBudget();
                }
                else
                {
                    RefreshSandboxTeamStats();
                }
            }
        }

        /// <summary>
        /// Campaign uses the settings-based cap, classic keeps the game's own limit, and every
        /// other mode is forced to null, the same value GetCampaignMaxUnitsCap returns when the
        /// placement-limit override is on.
        /// </summary>
        private static bool GetMaxUnitsPrefix(ref int? __result)
        {
            if (!BoltNetwork.IsRunning)
            {
                return true;
            }
            if (GameRoomModeState.IsCampaign)
            {
                __result = GetCampaignMaxUnitsCap();
                return false;
            }
            if (GameRoomModeState.IsClassic)
            {
                return true;
            }
            __result = null;
            return false;
        }

        /// <summary>
        /// In sandbox the blanket budget reset is skipped and the wallets are rebuilt from the
        /// layouts instead; classic, campaign and offline play keep the original SetBudget.
        /// </summary>
        private static bool SandboxSkipSetBudgetAllPrefix()
        {
            if (!BoltNetwork.IsRunning || GameRoomModeState.IsClassic || GameRoomModeState.IsCampaign)
            {
                return true;
            }
            RefreshSandboxTeamStats();
            return false;
        }

        private static void OnBothPlayersInBattleScenePostfix()
        {
            if (GameRoomModeState.IsCampaign)
            {
                ApplyCampaignBudget();
            }
        }

        /// <summary>
        /// When the server finishes placing in campaign, Red's wallet is recomputed from its layout
        /// before broadcasting, so clients see the final spend.
        /// </summary>
        private static void DonePlacingUnitsPostfix()
        {
            if (!BoltNetwork.IsServer || !GameRoomModeState.IsCampaign)
            {
                return;
            }
            try
            {
                BaseGameMode currentGameMode = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
                BattleBudget battleBudget = currentGameMode?.BattleBudget;
                if (battleBudget != null)
                {
                    SyncCampaignWalletToPlayerLayout(currentGameMode, battleBudget);
                    BroadcastBudget();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets Red's remaining budget to the level maximum minus the cost of the player-placed
        /// units. Example: max 1000, layout cost 300, remaining 800 gives target 700, so
        /// SpendAmount(100) runs; a layout cost of 1200 gives target 0. Nothing changes when the
        /// maximum is zero or less.
        /// </summary>
        private static void SyncCampaignWalletToPlayerLayout(BaseGameMode gm, BattleBudget budget)
        {
            if (gm == null || budget == null)
            {
                return;
            }
            int campaignPlayerLayoutCost = GetCampaignPlayerLayoutCost(gm, Team.Red);
            if (campaignPlayerLayoutCost < 0)
            {
                campaignPlayerLayoutCost = 0;
            }
            int maxBudget = budget.GetMaxBudget(Team.Red);
            if (maxBudget <= 0)
            {
                return;
            }
            int redRemaining = budget.GetBudget(Team.Red);
            int targetRemaining = Math.Max(0, maxBudget - campaignPlayerLayoutCost);
            if (redRemaining != targetRemaining)
            {
                if (redRemaining > targetRemaining)
                {
                    budget.SpendAmount(Team.Red, redRemaining - targetRemaining);
                }
                else
                {
                    budget.ReturnAmount(Team.Red, targetRemaining - redRemaining);
                }
            }
        }

        /// <summary>
        /// Entries with the CampaignUnit flag set are skipped, so only units the player placed
        /// count towards the cost; a missing layout costs 0.
        /// </summary>
        private static int GetCampaignPlayerLayoutCost(BaseGameMode gm, Team team)
        {
            int totalCost = 0;
            List<TABSLayoutUnit> teamLayout = gm?.TeamLayouts?.GetTeamLayout(team);
            if (teamLayout == null)
            {
                return 0;
            }
            for (int i = 0; i < teamLayout.Count; i++)
            {
                TABSLayoutUnit layoutUnit = teamLayout[i];
                if (layoutUnit != null && !layoutUnit.CampaignUnit)
                {
                    totalCost += GetBlueprintCost(layoutUnit.m_unitBlueprint);
                }
            }
            return totalCost;
        }

        /// <summary>
        /// Runs on clients after the UI recomputes its own counts and overwrites them with the
        /// host's synced counts, but only in classic or campaign once a packet has arrived.
        /// </summary>
        private static void OnUnitCountChangedPostfix(PlacementUI __instance, Team team)
        {
            if (__instance != null && !BoltNetwork.IsServer && _hasBudgetSync && (GameRoomModeState.IsClassic || GameRoomModeState.IsCampaign))
            {
                ApplySyncedCountsToUI(__instance);
            }
        }

        /// <summary>
        /// Does nothing outside sandbox on the server. The UI argument is optional; when none is
        /// passed and none is found, wallets are still synced and only the text updates are
        /// skipped.
        /// </summary>
        private static void RefreshSandboxTeamStats(PlacementUI ui = null)
        {
            if (!BoltNetwork.IsRunning || !BoltNetwork.IsServer || GameRoomModeState.IsClassic || GameRoomModeState.IsCampaign)
            {
                return;
            }
            try
            {
                if (ui == null)
                {
                    ui = UnityEngine.Object.FindObjectOfType<PlacementUI>();
                }
                BaseGameMode currentGameMode = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
                if (currentGameMode != null)
                {
                    ApplySandboxTeamStat(currentGameMode, ui, Team.Red);
                    ApplySandboxTeamStat(currentGameMode, ui, Team.Blue);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The budget text shows the total cost placed for the team, not a remaining amount, and
        /// the count is shown with no cap.
        /// </summary>
        private static void ApplySandboxTeamStat(BaseGameMode gm, PlacementUI ui, Team team)
        {
            GetSandboxTeamTotals(gm, team, out var count, out var cost);
            // Compares the team's current budget with the layout cost and, when they differ, calls
            // SpendAmount or ReturnAmount with the difference.
            SyncSandboxWallet(gm.BattleBudget, team, cost);
            ui?.SetBudgetText(team, cost);
            ui?.SetCountText(team, count, null);
        }

        /// <summary>
        /// The count includes null entries while the cost skips them; both stay 0 when the layout
        /// is missing.
        /// </summary>
        private static void GetSandboxTeamTotals(BaseGameMode gm, Team team, out int count, out int cost)
        {
            count = 0;
            cost = 0;
            List<TABSLayoutUnit> teamLayout = gm?.TeamLayouts?.GetTeamLayout(team);
            if (teamLayout == null)
            {
                return;
            }
            count = teamLayout.Count;
            for (int i = 0; i < teamLayout.Count; i++)
            {
                object obj = teamLayout[i];
                if (obj != null)
                {
                    if (LayoutBlueprintField == null)
                    {
                        LayoutBlueprintField = AccessTools.Field(obj.GetType(), "m_unitBlueprint");
                    }
                    cost += GetBlueprintCost(LayoutBlueprintField?.GetValue(obj));
                }
            }
        }

        /// <summary>
        /// Calls the blueprint's GetUnitCost(bool) with true through reflection and converts the
        /// boxed result with Convert.ToInt32; a null blueprint, missing method or null result costs
        /// 0.
        /// </summary>
        private static int GetBlueprintCost(object blueprint)
        {
            if (blueprint == null)
            {
                return 0;
            }
            if (GetUnitCostMethod == null)
            {
                GetUnitCostMethod = AccessTools.Method(blueprint.GetType(), "GetUnitCost", new Type[1]
                {
                    typeof(bool)
                });
            }
            if (GetUnitCostMethod == null)
            {
                return 0;
            }
            object obj = GetUnitCostMethod.Invoke(blueprint, new object[1]
            {
                true
            });
            if (obj != null)
            {
                return Convert.ToInt32(obj);
            }
            return 0;
        }

        /// <summary>
        /// Only called for sandbox teams; a null budget leaves everything unchanged.
        /// </summary>
        private static void SyncSandboxWallet(BattleBudget budget, Team team, int cost)
        {
            if (budget == null)
            {
                return;
            }
            int current = budget.GetBudget(team);
            if (current != cost)
            {
                if (cost > current)
                {
                    budget.SpendAmount(team, cost - current);
                }
                else
                {
                    budget.ReturnAmount(team, current - cost);
                }
            }
        }

        /// <summary>
        /// Seeds the classic budget only when either team's maximum is still zero or less, so an
        /// existing budget and the money already spent are not reset. The server then broadcasts so
        /// clients pick up the values.
        /// </summary>
        private static void ApplyClassicBudget()
        {
            try
            {
                GameRoomModeState.ReadFromSession();
                if (!GameRoomModeState.IsClassic)
                {
                    return;
                }
                BattleBudget battleBudget = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode?.BattleBudget;
                if (battleBudget == null)
                {
                    return;
                }
                int classicMaxBudget = GetClassicMaxBudget();
                if (classicMaxBudget <= 0)
                {
                    return;
                }
                if (battleBudget.GetMaxBudget(Team.Red) <= 0 || battleBudget.GetMaxBudget(Team.Blue) <= 0)
                {
                    battleBudget.SetBudget(classicMaxBudget);
                }
                if (BoltNetwork.IsServer)
                {
                    BroadcastBudget();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The server forces the level budget as maximum whenever either team differs, then
        /// recomputes Red's wallet and broadcasts; a client only seeds the budget when it is unset.
        /// </summary>
        private static void ApplyCampaignBudget()
        {
            try
            {
                GameRoomModeState.ReadFromSession();
                if (!GameRoomModeState.IsCampaign)
                {
                    return;
                }
                GameModeService service = ServiceLocator.GetService<GameModeService>();
                BaseGameMode currentGameMode = service?.CurrentGameMode;
                BattleBudget battleBudget = currentGameMode?.BattleBudget;
                if (battleBudget == null)
                {
                    return;
                }
                int campaignLevelBudget = GetCampaignLevelBudget();
                // int.MinValue is the "no level budget found" result from GetCampaignLevelBudget.
                if (campaignLevelBudget == int.MinValue)
                {
                    return;
                }
                if (BoltNetwork.IsServer)
                {
                    if (battleBudget.GetMaxBudget(Team.Red) != campaignLevelBudget || battleBudget.GetMaxBudget(Team.Blue) != campaignLevelBudget)
                    {
                        battleBudget.SetBudget(campaignLevelBudget);
                    }
                    SyncCampaignWalletToPlayerLayout(currentGameMode, battleBudget);
                    BroadcastBudget();
                }
                else if (battleBudget.GetMaxBudget(Team.Red) <= 0 || battleBudget.GetMaxBudget(Team.Blue) <= 0)
                {
                    battleBudget.SetBudget(campaignLevelBudget);
                }
                PlacementUI placementUI = UnityEngine.Object.FindObjectOfType<PlacementUI>();
                if (placementUI != null)
                {
                    // A client with synced data reapplies the cached host values, since a
                    // SetBudget above may have reset its local wallets; the server, or a client
                    // without a packet yet, shows its own budget and counts.
                    if (_hasBudgetSync && !BoltNetwork.IsServer)
                    {
                        ApplyTeamRemaining(Team.Red, _syncMaxBudget, _syncRedRemain);
                        ApplyTeamRemaining(Team.Blue, _syncMaxBudget, _syncBlueRemain);
                        ApplySyncedCountsToUI(placementUI);
                    }
                    else
                    {
                        placementUI.SetBudgetText(Team.Red, battleBudget.GetBudget(Team.Red));
                        placementUI.SetBudgetText(Team.Blue, battleBudget.GetBudget(Team.Blue));
                        ApplyLocalCountToUI(placementUI);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A GAMEPLAY_OVERRIDE_PLACEMENT_LIMIT value of 1 returns null; otherwise the current
        /// settings profile's UserPlacementMaxUnits is used, and any failure also gives null.
        /// </summary>
        private static int? GetCampaignMaxUnitsCap()
        {
            try
            {
                SettingsInstance settingsInstance = ServiceLocator.GetService<GlobalSettingsHandler>()?.GetSettingsInstance("GAMEPLAY_OVERRIDE_PLACEMENT_LIMIT");
                if (settingsInstance != null && settingsInstance.currentValue == 1)
                {
                    return null;
                }
                return ServiceLocator.GetService<SettingsProfileManager>()?.CurrentSettingsProfile?.UserPlacementMaxUnits;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns 0 when any link in the service chain is missing or throws.
        /// </summary>
        private static int GetLayoutCount(Team team)
        {
            try
            {
                return ServiceLocator.GetService<GameModeService>()?.CurrentGameMode?.TeamLayouts?.GetTeamLayout(team)?.Count ?? 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Gives the unit cap to send to clients; outside campaign this calls the patched
        /// GetMaxUnits, so GetMaxUnitsPrefix decides the value there too.
        /// </summary>
        private static int? GetBroadcastMaxUnits()
        {
            if (GameRoomModeState.IsCampaign)
            {
                return GetCampaignMaxUnitsCap();
            }
            try
            {
                return ServiceLocator.GetService<MaxUnitsController>()?.GetMaxUnits();
            }
            catch
            {
                return null;
            }
        }

        private static void ApplyLocalCountToUI(PlacementUI ui)
        {
            if (ui != null)
            {
                int? cap = GetBroadcastMaxUnits();
                ui.SetCountText(Team.Red, GetLayoutCount(Team.Red), cap);
                ui.SetCountText(Team.Blue, GetLayoutCount(Team.Blue), cap);
            }
        }

        /// <summary>
        /// Uses the host's counts and cap instead of the client's own layout.
        /// </summary>
        private static void ApplySyncedCountsToUI(PlacementUI ui)
        {
            if (ui != null && _hasBudgetSync)
            {
                int? maxUnits = _syncMaxUnits == int.MinValue ? null : _syncMaxUnits;
                ui.SetCountText(Team.Red, _syncRedCount, maxUnits);
                ui.SetCountText(Team.Blue, _syncBlueCount, maxUnits);
            }
        }

        /// <summary>
        /// Takes the last loaded campaign level, falling back to
        /// CampaignPlayerDataHolder.GetCurrentLevel, and reads its private m_budget field by
        /// reflection. Returns int.MinValue when no level is available, the field does not exist or
        /// its value is null.
        /// </summary>
        private static int GetCampaignLevelBudget()
        {
            object obj = CampaignHandler.LastLoadedLevel;
            if (obj == null)
            {
                try
                {
                    obj = CampaignPlayerDataHolder.GetCurrentLevel();
                }
                catch
                {
                }
            }
            if (obj == null)
            {
                return int.MinValue;
            }
            FieldInfo fieldInfo = AccessTools.Field(obj.GetType(), "m_budget");
            if (fieldInfo == null)
            {
                return int.MinValue;
            }
            object value = fieldInfo.GetValue(obj);
            if (value != null)
            {
                return Convert.ToInt32(value);
            }
            return int.MinValue;
        }

        /// <summary>
        /// Server-only in classic or campaign; the payload is built once and the same bytes are
        /// sent to every connection.
        /// </summary>
        internal static void BroadcastBudget()
        {
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning || (!GameRoomModeState.IsClassic && !GameRoomModeState.IsCampaign) || BoltNetwork.Connections == null)
            {
                return;
            }
            byte[] array = BuildBudgetPayload();
            if (array == null)
            {
                return;
            }
            foreach (BoltConnection connection in BoltNetwork.Connections)
            {
                SendBudgetPayload(connection, array);
            }
        }

        /// <summary>
        /// Sends a freshly built payload to just one connection, under the same mode and server
        /// checks as BroadcastBudget.
        /// </summary>
        internal static void SendToConnection(BoltConnection dest)
        {
            if (BoltNetwork.IsServer && dest != null && BoltNetwork.IsRunning && (GameRoomModeState.IsClassic || GameRoomModeState.IsCampaign))
            {
                SendBudgetPayload(dest, BuildBudgetPayload());
            }
        }

        /// <summary>
        /// Payload layout, each field a 4-byte BitConverter int in machine byte order: 0 marker, 4
        /// max budget, 8 Red remaining, 12 Blue remaining, 16 Red count, 20 Blue count, 24 max
        /// units or int.MinValue; 28–31 stay zero. In the four-team configuration 32–47 hold two
        /// (team id, remaining) pairs for teams 3 and 4. Returns null on failure so nothing is
        /// sent.
        /// </summary>
        private static byte[] BuildBudgetPayload()
        {
            try
            {
                BaseGameMode currentGameMode = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
                BattleBudget battleBudget = currentGameMode?.BattleBudget;
                if (battleBudget == null)
                {
                    return null;
                }
                // When no level or configured budget is available, the larger of the two teams'
                // current maxima is sent instead.
                int maxBudget = (GameRoomModeState.IsCampaign ? GetCampaignLevelBudget() : GetClassicMaxBudget());
                if (maxBudget == int.MinValue)
                {
                    maxBudget = Math.Max(battleBudget.GetMaxBudget(Team.Red), battleBudget.GetMaxBudget(Team.Blue));
                }
                // In classic a non-positive maximum also falls back to the current maxima; in
                // campaign a level budget of zero or less is sent unchanged.
                if (maxBudget <= 0 && !GameRoomModeState.IsCampaign)
                {
                    maxBudget = Math.Max(battleBudget.GetMaxBudget(Team.Red), battleBudget.GetMaxBudget(Team.Blue));
                }
                int redRemaining = battleBudget.GetBudget(Team.Red);
                int blueRemaining = battleBudget.GetBudget(Team.Blue);
                int redLayoutCount = GetLayoutCount(Team.Red);
                int blueLayoutCount = GetLayoutCount(Team.Blue);
                int? maxUnits = GetBroadcastMaxUnits();
                // 48 bytes with four teams, otherwise 32; ApplyFromPacket uses the length to know
                // which fields are present.
                byte[] array = new byte[TeamConfig.IsFour ? 48 : 32];
                if (TeamConfig.IsFour)
                {
                    BitConverter.GetBytes(3).CopyTo(array, 32);
                    BitConverter.GetBytes(battleBudget.GetBudget((Team)3)).CopyTo(array, 36);
                    BitConverter.GetBytes(4).CopyTo(array, 40);
                    BitConverter.GetBytes(battleBudget.GetBudget((Team)4)).CopyTo(array, 44);
                }
                BitConverter.GetBytes(BUDGET_MARKER).CopyTo(array, 0);
                BitConverter.GetBytes(maxBudget).CopyTo(array, 4);
                BitConverter.GetBytes(redRemaining).CopyTo(array, 8);
                BitConverter.GetBytes(blueRemaining).CopyTo(array, 12);
                BitConverter.GetBytes(redLayoutCount).CopyTo(array, 16);
                BitConverter.GetBytes(blueLayoutCount).CopyTo(array, 20);
                BitConverter.GetBytes(maxUnits.GetValueOrDefault(int.MinValue)).CopyTo(array, 24);
                return array;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] 组装预算同步失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// PlayerInfoEvent carries the payload in BinaryData; ReliableOrdered keeps successive
        /// budget updates from arriving out of order.
        /// </summary>
        private static void SendBudgetPayload(BoltConnection dest, byte[] payload)
        {
            if (dest == null || payload == null)
            {
                return;
            }
            try
            {
                PlayerInfoEvent playerInfoEvent = PlayerInfoEvent.Create(dest, ReliabilityModes.ReliableOrdered);
                if (playerInfoEvent != null)
                {
                    playerInfoEvent.PlayerName = BUDGET_EVENT_NAME;
                    playerInfoEvent.BinaryData = payload;
                    playerInfoEvent.Send();
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] 广播金额失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs only on clients and needs at least 16 bytes with the marker. Counts are read only
        /// when 24 or more bytes arrive, and the unit cap only with 32 or more, otherwise it
        /// becomes int.MinValue.
        /// </summary>
        internal static void ApplyFromPacket(byte[] data)
        {
            if (BoltNetwork.IsServer || data == null || data.Length < 16 || BitConverter.ToUInt32(data, 0) != BUDGET_MARKER)
            {
                return;
            }
            int maxBudget = BitConverter.ToInt32(data, 4);
            int redRemaining = BitConverter.ToInt32(data, 8);
            int blueRemaining = BitConverter.ToInt32(data, 12);
            _syncMaxBudget = maxBudget;
            _syncRedRemain = redRemaining;
            _syncBlueRemain = blueRemaining;
            if (data.Length >= 24)
            {
                _syncRedCount = BitConverter.ToInt32(data, 16);
                _syncBlueCount = BitConverter.ToInt32(data, 20);
            }
            _syncMaxUnits = ((data.Length >= 32) ? BitConverter.ToInt32(data, 24) : int.MinValue);
            _hasBudgetSync = true;
            ApplyTeamRemaining(Team.Red, maxBudget, redRemaining);
            ApplyTeamRemaining(Team.Blue, maxBudget, blueRemaining);
            // Reads 8-byte (team, remaining) pairs from offset 32: a 48-byte packet gives pairs at
            // 32 and 40, and a 32-byte packet runs no iteration.
            for (int i = 32; i + 8 <= data.Length; i += 8)
            {
                ApplyTeamRemaining((Team)BitConverter.ToInt32(data, i), maxBudget, BitConverter.ToInt32(data, i + 4));
            }
            PlacementUI placementUI = UnityEngine.Object.FindObjectOfType<PlacementUI>();
            if (placementUI != null)
            {
                placementUI.SetBudgetText(Team.Red, redRemaining);
                placementUI.SetBudgetText(Team.Blue, blueRemaining);
                // Counts are pushed to the UI only when this packet carried them.
                if (data.Length >= 24)
                {
                    ApplySyncedCountsToUI(placementUI);
                }
            }
        }

        /// <summary>
        /// Clamps the remaining amount to 0..max, resets the team's maximum when it differs
        /// (treating remaining as full afterwards), then spends or returns the difference. Example:
        /// local 1000/1000 and packet max 1500 with 1200 remaining gives SetBudget 1500, then an
        /// excess of 300 is spent, ending at 1200. A maximum of zero or less is ignored.
        /// </summary>
        private static void ApplyTeamRemaining(Team team, int max, int remain)
        {
            try
            {
                BattleBudget battleBudget = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode?.BattleBudget;
                if (battleBudget == null || max <= 0)
                {
                    return;
                }
                if (remain < 0)
                {
                    remain = 0;
                }
                if (remain > max)
                {
                    remain = max;
                }
                int currentMax = battleBudget.GetMaxBudget(team);
                int currentRemaining = battleBudget.GetBudget(team);
                if (currentMax != max)
                {
                    battleBudget.SetBudget(team, max);
                    currentRemaining = max;
                }
                if (currentRemaining != remain)
                {
                    int excess = currentRemaining - remain;
                    if (excess > 0)
                    {
                        battleBudget.SpendAmount(team, excess);
                    }
                    else
                    {
                        battleBudget.ReturnAmount(team, -excess);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Prefers the network controller's positive maxBudget, then the game settings' positive
        /// GameBudget truncated to int, and returns 4000 when neither applies or a lookup throws.
        /// </summary>
        private static int GetClassicMaxBudget()
        {
            try
            {
                NetworkBattleController networkBattleController = ServiceLocator.GetService<NetworkBattleController>();
                if (networkBattleController != null && networkBattleController.maxBudget > 0)
                {
                    return networkBattleController.maxBudget;
                }
                ProjectMarsGameSettingsAsset projectMarsGameSettingsAsset = ServiceLocator.GetService<ProjectMarsGameSettingsAsset>();
                if (projectMarsGameSettingsAsset != null && projectMarsGameSettingsAsset.GameBudget.current > 0f)
                {
                    return (int)projectMarsGameSettingsAsset.GameBudget.current;
                }
            }
            catch
            {
            }
            return 4000;
        }
    }
}
