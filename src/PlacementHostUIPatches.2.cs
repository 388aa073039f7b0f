/*
 * Adjusts the unit placement screen while a Bolt network session runs, and picks its behaviour
 * from the room mode flags in GameRoomModeState. In classic and campaign rooms the host owns the
 * budget: it seeds or reconciles the BattleBudget, then BroadcastBudget packs max budget,
 * remaining money, layout counts and the unit cap into a byte array sent as a PlayerInfoEvent.
 * Clients unpack that array in ApplyFromPacket into the static _sync fields, which later UI
 * refreshes read back. In other rooms, each team's money and count are rebuilt from the placed
 * layout instead of coming from SetBudget. ApplyPatches installs the Harmony hooks that drive all
 * of this, so nothing here runs until it has been called.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.Budget;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS.Workshop;
using Photon.Bolt;
using TFBGames;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// 放置界面：联机时按模式显示金额/人数与清空按钮，并由房主同步预算。
    /// </summary>
    internal static class PlacementHostUIPatches
    {
        /// <summary>
        /// Written as the first four bytes of every budget payload; ApplyFromPacket ignores any
        /// packet whose first uint differs.
        /// </summary>
        internal const uint BUDGET_MARKER = 0xCAFE000Bu;
        /// <summary>
        /// Stored in the PlayerName field of the outgoing PlayerInfoEvent, while the payload bytes
        /// go in BinaryData.
        /// </summary>
        internal const string BUDGET_EVENT_NAME = "BUDGET_SYNC";

        /// <summary>
        /// Created by ApplyPatches under the id Caldalin.PlacementHostUI, which is the owner id of
        /// every patch this class adds.
        /// </summary>
        private static HarmonyLib.Harmony _harmony;
        /// <summary>
        /// Client-side copy of the last budget packet: max budget, red and blue remaining money,
        /// and red and blue unit counts. ApplyFromPacket writes these fields, and
        /// ApplyCampaignBudget and ApplySyncedCountsToUI read them. The counts keep their previous
        /// values when a packet is shorter than 24 bytes.
        /// </summary>
        private static int _syncMaxBudget;
        private static int _syncRedRemain;
        private static int _syncBlueRemain;
        private static int _syncRedCount;
        private static int _syncBlueCount;
        /// <summary>
        /// Set when the first valid packet is applied and never cleared in this class; until then,
        /// clients fall back to their local budget and layout counts.
        /// </summary>
        private static bool _hasBudgetSync;

        /// <summary>
        /// Each target is looked up by name. When AccessTools.Method finds nothing, that one hook
        /// is skipped and the rest are still installed. A prefix that returns false skips the
        /// original method.
        /// </summary>
        public static void ApplyPatches()
        {
            _harmony = new HarmonyLib.Harmony("Caldalin.PlacementHostUI");

            var miHide = AccessTools.Method(typeof(PlacementUI), "HideOpposingTeamUI");
            if (miHide != null)
            {
                _harmony.Patch(miHide,
                    postfix: new HarmonyMethod(typeof(PlacementHostUIPatches), nameof(HideOpposingTeamUIPostfix)));
            }

            var miShow = AccessTools.Method(typeof(PlacementUI), "ShowUI");
            if (miShow != null)
            {
                _harmony.Patch(miShow,
                    postfix: new HarmonyMethod(typeof(PlacementHostUIPatches), nameof(ShowUIPostfix)));
            }

            var miClear = AccessTools.Method(typeof(PlacementUI), "ClearTeam");
            if (miClear != null)
            {
                _harmony.Patch(miClear,
                    prefix: new HarmonyMethod(typeof(PlacementHostUIPatches), nameof(ClearTeamPrefix)));
            }

            var miEnter = AccessTools.Method(typeof(GameStateManager), "EnterPlacementState");
            if (miEnter != null)
            {
                _harmony.Patch(miEnter,
                    postfix: new HarmonyMethod(typeof(PlacementHostUIPatches), nameof(EnterPlacementStatePostfix)));
            }

            // Placing and removing a unit share one postfix, because both change the layout and
            // therefore the money spent.
            var miPlace = AccessTools.Method(typeof(UnitPlacementBrush), "PlaceUnitInternal");
            if (miPlace != null)
            {
                _harmony.Patch(miPlace,
                    postfix: new HarmonyMethod(typeof(PlacementHostUIPatches), nameof(PlaceOrRemoveBudgetPostfix)));
            }

            var miRemove = AccessTools.Method(typeof(UnitPlacementBrush), "RemoveUnitInternal");
            if (miRemove != null)
            {
                _harmony.Patch(miRemove,
                    postfix: new HarmonyMethod(typeof(PlacementHostUIPatches), nameof(PlaceOrRemoveBudgetPostfix)));
            }

            // The prefix writes __result through ref. Returning false skips the original
            // GetMaxUnits and hands back that value, where null is used for no cap.
            var miMax = AccessTools.Method(typeof(MaxUnitsController), "GetMaxUnits");
            if (miMax != null)
            {
                _harmony.Patch(miMax,
                    prefix: new HarmonyMethod(typeof(PlacementHostUIPatches), nameof(GetMaxUnitsPrefix)));
            }

            // Only the single-int overload is hooked. The SetBudget(team, max) call in
            // ApplyTeamRemaining is a different overload, so it is not intercepted.
            var miSetBudget = AccessTools.Method(typeof(BattleBudget), nameof(BattleBudget.SetBudget),
                new[] { typeof(int) });
            if (miSetBudget != null)
            {
                _harmony.Patch(miSetBudget,
                    prefix: new HarmonyMethod(typeof(PlacementHostUIPatches), nameof(SandboxSkipSetBudgetAllPrefix)));
            }

            var miBoth = AccessTools.Method(typeof(NetworkBattleController), "OnBothPlayersInBattleScene");
            if (miBoth != null)
            {
                _harmony.Patch(miBoth,
                    postfix: new HarmonyMethod(typeof(PlacementHostUIPatches), nameof(OnBothPlayersInBattleScenePostfix)));
            }

            var miCount = AccessTools.Method(typeof(PlacementUI), "OnUnitCountChanged");
            if (miCount != null)
            {
                _harmony.Patch(miCount,
                    postfix: new HarmonyMethod(typeof(PlacementHostUIPatches), nameof(OnUnitCountChangedPostfix)));
            }

            var miDone = AccessTools.Method(typeof(BaseGameMode), "DonePlacingUnits");
            if (miDone != null)
            {
                _harmony.Patch(miDone,
                    postfix: new HarmonyMethod(typeof(PlacementHostUIPatches), nameof(DonePlacingUnitsPostfix)));
            }

            Debug.Log("[Caldalin] PlacementHostUIPatches: 放置界面价格与清空按钮");
        }

        /// <summary>
        /// Rereads the room mode from the session before branching, so the classic or campaign
        /// budget step matches the current room; it then re-applies MoneyUI visibility. Exceptions
        /// are caught and discarded, so the patched EnterPlacementState still returns normally.
        /// </summary>
        public static void RefreshForLocalTeam()
        {
            if (!BoltNetwork.IsRunning)
                return;
            try
            {
                GameRoomModeState.ReadFromSession();
                if (GameRoomModeState.IsClassic)
                    ApplyClassicBudget();
                else if (GameRoomModeState.IsCampaign)
                    ApplyCampaignBudget();

                PlacementUI ui = UnityEngine.Object.FindObjectOfType<PlacementUI>();
                if (ui != null)
                    ApplyPlacementMoneyUI(ui);
            }
            catch { }
        }

        /// <summary>
        /// Runs after GameStateManager.EnterPlacementState, so budgets and money UI are set again
        /// each time the game enters placement.
        /// </summary>
        private static void EnterPlacementStatePostfix()
        {
            RefreshForLocalTeam();
        }

        /// <summary>
        /// 原版 HideOpposingTeamUI 会把所有 MoneyUI 隐藏 → 联机显示金额/数量，单机不显示。
        /// </summary>
        private static void HideOpposingTeamUIPostfix(PlacementUI __instance)
        {
            ApplyPlacementMoneyUI(__instance);
        }

        private static void ShowUIPostfix(PlacementUI __instance)
        {
            // This branch uses the mode flags as they stand. Each Apply*Budget call then rereads
            // the session and returns if the mode no longer matches.
            if (GameRoomModeState.IsClassic)
                ApplyClassicBudget();
            else if (GameRoomModeState.IsCampaign)
                ApplyCampaignBudget();
            ApplyPlacementMoneyUI(__instance);
        }

        /// <summary>
        /// 沙盒：房主显示两队金额与清空按钮，并重算两队统计；其他模式：只显示本地阵营。
        /// </summary>
        private static void ApplyPlacementMoneyUI(PlacementUI ui)
        {
            // Offline, the method returns before touching any UI, which leaves the original's
            // hidden state in place.
            if (!BoltNetwork.IsRunning || ui == null)
                return;
            try
            {
                MoneyUI red = ui.redMoney;
                MoneyUI blue = ui.blueMoney;
                GameObject clearRed = ui.m_ClearRedObject;
                GameObject clearBlue = ui.m_ClearBlueObject;

                // In sandbox, only the host reveals both teams' money and clear buttons, and
                // clients leave them as the original set them. Both host and clients then rebuild
                // the shown figures from the layout.
                if (GameRoomModeState.IsSandbox)
                {
                    if (BoltNetwork.IsServer)
                    {
                        if (red != null)
                            red.Show();
                        if (blue != null)
                            blue.Show();
                        if (clearRed != null)
                            clearRed.SetActive(true);
                        if (clearBlue != null)
                            clearBlue.SetActive(true);
                    }

                    RefreshSandboxTeamStats(ui);
                    return;
                }

                // Other rooms show only the local team's money and clear button and hide the
                // opposing ones. Any local team other than Red takes the Blue branch.
                if (PlayerTeamMapping.GetLocalPlayerTeam() == Team.Red)
                {
                    if (red != null)
                        red.Show();
                    if (blue != null)
                        blue.Hide();
                    if (clearRed != null)
                        clearRed.SetActive(true);
                    if (clearBlue != null)
                        clearBlue.SetActive(false);
                }
                else
                {
                    if (blue != null)
                        blue.Show();
                    if (red != null)
                        red.Hide();
                    if (clearBlue != null)
                        clearBlue.SetActive(true);
                    if (clearRed != null)
                        clearRed.SetActive(false);
                }
            }
            catch { }
        }

        /// <summary>
        /// 房主通过网络控制器清空；经典模式只允许清空己方。
        /// </summary>
        private static bool ClearTeamPrefix(PlacementUI __instance, Team team)
        {
            // Clients and offline play fall through to the original ClearTeam; only the host
            // reroutes the clear.
            if (!BoltNetwork.IsRunning || !BoltNetwork.IsServer)
                return true;
            // While UIScreenInputBlocker.BlockInput is set, the click is dropped and the original
            // is skipped as well.
            if (UIScreenInputBlocker.BlockInput)
                return false;

            // In classic, the host may only clear its own team; a request for the other team is
            // dropped.
            if (GameRoomModeState.IsClassic && team != PlayerTeamMapping.GetLocalPlayerTeam())
                return false;

            // If no NetworkBattleController service is found, the original local ClearTeam runs.
            // Otherwise the controller clears the team and the original is skipped.
            NetworkBattleController nb = ServiceLocator.GetService<NetworkBattleController>();
            if (nb == null)
                return true;

            nb.ClearAllUnitsForTeam(team);
            return false;
        }

        private static void PlaceOrRemoveBudgetPostfix()
        {
            // In classic and campaign, the host rebroadcasts after every placement or removal so
            // clients get the new money, while clients do nothing here and wait for that packet.
            // Any other mode recomputes totals from the layout.
            if (GameRoomModeState.IsClassic || GameRoomModeState.IsCampaign)
            {
                if (BoltNetwork.IsServer)
                    BroadcastBudget();
                return;
            }

            RefreshSandboxTeamStats();
        }

        /// <summary>
        /// 经典：沿用原版；剿灭：用 GetCampaignMaxUnitsCap；沙盒：不限制。
        /// </summary>
        private static bool GetMaxUnitsPrefix(ref int? __result)
        {
            // Offline, the original cap logic runs unchanged.
            if (!BoltNetwork.IsRunning)
                return true;

            // The campaign cap comes from settings. A null from GetCampaignMaxUnitsCap, meaning
            // the override is enabled or the lookup failed, becomes no cap.
            if (GameRoomModeState.IsCampaign)
            {
                __result = GetCampaignMaxUnitsCap();
                return false;
            }

            if (GameRoomModeState.IsClassic)
                return true;

            // Remaining modes get null, meaning no cap, and skip the original.
            __result = null;
            return false;
        }

        /// <summary>沙盒：跳过所有 SetBudget，改为按布阵重算。</summary>
        private static bool SandboxSkipSetBudgetAllPrefix()
        {
            // Classic, campaign and offline play let SetBudget run normally. In other rooms, the
            // requested amount is ignored and the wallets are rebuilt from what is placed, so
            // SyncSandboxWallet is the only thing that moves them.
            if (!BoltNetwork.IsRunning || GameRoomModeState.IsClassic || GameRoomModeState.IsCampaign)
                return true;
            RefreshSandboxTeamStats();
            return false;
        }

        private static void OnBothPlayersInBattleScenePostfix()
        {
            // Once both players are in the battle scene, campaign rooms reapply the level budget;
            // on the host, this also reconciles red's wallet and broadcasts it.
            if (GameRoomModeState.IsCampaign)
                ApplyCampaignBudget();
        }

        private static void DonePlacingUnitsPostfix()
        {
            // Host only and campaign only: when placement finishes, red's money is recomputed from
            // the final layout and sent out, so clients end with the host's figure.
            if (!BoltNetwork.IsServer || !GameRoomModeState.IsCampaign)
                return;
            try
            {
                BaseGameMode gm = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
                BattleBudget budget = gm?.BattleBudget;
                if (budget != null)
                {
                    SyncCampaignWalletToPlayerLayout(gm, budget);
                    BroadcastBudget();
                }
            }
            catch { }
        }

        /// <summary>
        /// 按当前布阵把红方剩余金额改为「上限 − 非剧情单位花费」。
        /// </summary>
        private static void SyncCampaignWalletToPlayerLayout(BaseGameMode gm, BattleBudget budget)
        {
            // Only red's wallet is adjusted; blue is left as it is. Example: max 1000,
            // non-campaign units costing 350 and current 800 give a target of 650, so 150 is
            // spent. With current at 500 instead, 150 is returned.
            if (gm == null || budget == null)
                return;

            int cost = GetCampaignPlayerLayoutCost(gm, Team.Red);
            if (cost < 0)
                cost = 0;

            int max = budget.GetMaxBudget(Team.Red);
            // A red maximum of 0 or less leaves the wallet untouched.
            if (max <= 0)
                return;

            int current = budget.GetBudget(Team.Red);
            // Math.Max keeps the target at 0 when the layout costs more than the cap. For example,
            // max 500 and cost 700 give 0, not -200.
            int target = Math.Max(0, max - cost);
            if (current == target)
                return;

            if (current > target)
                budget.SpendAmount(Team.Red, current - target);
            else
                budget.ReturnAmount(Team.Red, target - current);
        }

        /// <summary>
        /// Entries with CampaignUnit set, and null entries, are skipped. Every other entry adds its
        /// blueprint's cost, so two copies of one blueprint count twice.
        /// </summary>
        private static int GetCampaignPlayerLayoutCost(BaseGameMode gm, Team team)
        {
            int sum = 0;
            List<TABSCampaignLevelAsset.TABSLayoutUnit> layout = gm?.TeamLayouts?.GetTeamLayout(team);
            if (layout == null)
                return 0;

            for (int i = 0; i < layout.Count; i++)
            {
                TABSCampaignLevelAsset.TABSLayoutUnit u = layout[i];
                if (u == null || u.CampaignUnit)
                    continue;
                sum += GetBlueprintCost(u.m_unitBlueprint);
            }

            return sum;
        }

        /// <summary>
        /// 客户端收到服务器计数后，单位数变化时用同步的计数刷新 UI。
        /// </summary>
        private static void OnUnitCountChangedPostfix(PlacementUI __instance, Team team)
        {
            // The host owns the figures and never overwrites its UI from sync data. Clients also
            // wait until a first packet has arrived.
            if (__instance == null || BoltNetwork.IsServer)
                return;
            if (!_hasBudgetSync)
                return;
            // Runs after the original, so the synced counts are the last values this call writes
            // to the count text.
            if (GameRoomModeState.IsClassic || GameRoomModeState.IsCampaign)
                ApplySyncedCountsToUI(__instance);
        }

        /// <summary>
        /// 沙盒：按放置阶段实际布阵重算单位数与金额。
        /// </summary>
        private static void RefreshSandboxTeamStats(PlacementUI ui = null)
        {
            // Only acts online and outside classic and campaign, so the brush and SetBudget hooks
            // can call it without checking the mode themselves.
            if (!BoltNetwork.IsRunning || GameRoomModeState.IsClassic || GameRoomModeState.IsCampaign)
                return;

            try
            {
                // Callers that already hold the PlacementUI pass it in to skip the scene search;
                // the brush and SetBudget hooks pass none.
                if (ui == null)
                    ui = UnityEngine.Object.FindObjectOfType<PlacementUI>();

                BaseGameMode gm = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
                if (gm == null)
                    return;

                // Only red and blue are recomputed here.
                ApplySandboxTeamStat(gm, ui, Team.Red);
                ApplySandboxTeamStat(gm, ui, Team.Blue);
            }
            catch { }
        }

        private static void ApplySandboxTeamStat(
            BaseGameMode gm, PlacementUI ui, Team team)
        {
            // The wallet is written before the text. SyncSandboxWallet uses SpendAmount and
            // ReturnAmount rather than SetBudget, so it does not re-enter
            // SandboxSkipSetBudgetAllPrefix.
            GetSandboxTeamTotals(gm, team, out int count, out int cost);
            SyncSandboxWallet(gm.BattleBudget, team, cost);

            if (ui != null)
            {
                ui.SetBudgetText(team, cost);
                ui.SetCountText(team, count, null);
            }
        }

        /// <summary>
        /// 布阵列表里每一条 = 一次实际放置（含重复摆的同一张蓝图）。
        /// </summary>
        private static void GetSandboxTeamTotals(
            BaseGameMode gm, Team team, out int count, out int cost)
        {
            // Example: three entries, two of a 100-cost blueprint and one of a 250-cost blueprint,
            // give count 3 and cost 450. A null entry or a null blueprint still adds to count but
            // adds 0 to cost.
            count = 0;
            cost = 0;

            List<TABSCampaignLevelAsset.TABSLayoutUnit> layout =
                gm?.TeamLayouts?.GetTeamLayout(team);
            if (layout == null)
                return;

            count = layout.Count;
            for (int i = 0; i < layout.Count; i++)
            {
                TABSCampaignLevelAsset.TABSLayoutUnit unit = layout[i];
                cost += GetBlueprintCost(unit?.m_unitBlueprint);
            }
        }

        private static int GetBlueprintCost(UnitBlueprint blueprint)
        {
            if (blueprint == null)
                return 0;
            // GetUnitCost returns a float, and the cast truncates it toward zero; for example,
            // 99.9 becomes 99.
            return (int)blueprint.GetUnitCost(true);
        }

        private static void SyncSandboxWallet(BattleBudget budget, Team team, int cost)
        {
            // With no budget object there is nothing to move. When GetBudget already equals the
            // cost, the method also returns without a call.
            if (budget == null)
                return;

            int current = budget.GetBudget(team);
            if (current == cost)
                return;

            if (cost > current)
                budget.SpendAmount(team, cost - current);
            else
                budget.ReturnAmount(team, current - cost);
        }

        private static void ApplyClassicBudget()
        {
            try
            {
                GameRoomModeState.ReadFromSession();
                if (!GameRoomModeState.IsClassic)
                    return;

                BaseGameMode gm = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
                BattleBudget budget = gm?.BattleBudget;
                if (budget == null)
                    return;

                // GetClassicMaxBudget can still yield 0, for example when the settings value is
                // 0.5 and truncates, so a non-positive result leaves the budget alone.
                int max = GetClassicMaxBudget();
                if (max <= 0)
                    return;

                // Seeds the budget only while either team lacks a positive max, so SetBudget is
                // not called again once both teams have one. The host broadcasts either way.
                if (budget.GetMaxBudget(Team.Red) <= 0 || budget.GetMaxBudget(Team.Blue) <= 0)
                    budget.SetBudget(max);
                if (BoltNetwork.IsServer)
                    BroadcastBudget();
            }
            catch { }
        }

        /// <summary>
        /// The host forces both teams' max to the level budget whenever they differ, reconciles
        /// red's wallet with the layout and broadcasts. A client only seeds its budget when a max
        /// is missing.
        /// </summary>
        private static void ApplyCampaignBudget()
        {
            try
            {
                GameRoomModeState.ReadFromSession();
                if (!GameRoomModeState.IsCampaign)
                    return;

                BaseGameMode gm = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
                BattleBudget budget = gm?.BattleBudget;
                if (budget == null)
                    return;

                int max = GetCampaignLevelBudget();
                // int.MinValue is the no-level value from GetCampaignLevelBudget; any other value,
                // including 0, continues.
                if (max == int.MinValue)
                    return;

                if (BoltNetwork.IsServer)
                {
                    if (budget.GetMaxBudget(Team.Red) != max || budget.GetMaxBudget(Team.Blue) != max)
                        budget.SetBudget(max);
                    SyncCampaignWalletToPlayerLayout(gm, budget);
                    BroadcastBudget();
                }
                else if (budget.GetMaxBudget(Team.Red) <= 0 || budget.GetMaxBudget(Team.Blue) <= 0)
                {
                    budget.SetBudget(max);
                }

                PlacementUI ui = UnityEngine.Object.FindObjectOfType<PlacementUI>();
                if (ui == null)
                    return;

                // A client that has received a packet reapplies the host's stored figures, so they
                // take precedence over anything set locally above. The host and unsynced clients
                // show their own budget and layout counts.
                if (_hasBudgetSync && !BoltNetwork.IsServer)
                {
                    ApplyTeamRemaining(Team.Red, _syncMaxBudget, _syncRedRemain);
                    ApplyTeamRemaining(Team.Blue, _syncMaxBudget, _syncBlueRemain);
                    ApplySyncedCountsToUI(ui);
                }
                else
                {
                    ui.SetBudgetText(Team.Red, budget.GetBudget(Team.Red));
                    ui.SetBudgetText(Team.Blue, budget.GetBudget(Team.Blue));
                    ApplyLocalCountToUI(ui);
                }
            }
            catch { }
        }

        /// <summary>
        /// 剿灭：开启「取消放置上限」时不限制，否则用当前设置档的放置单位数量。
        /// </summary>
        private static int? GetCampaignMaxUnitsCap()
        {
            try
            {
                SettingsInstance overrideLimit = ServiceLocator.GetService<GlobalSettingsHandler>()
                    ?.GetSettingsInstance("GAMEPLAY_OVERRIDE_PLACEMENT_LIMIT");
                if (overrideLimit != null && overrideLimit.currentValue == 1)
                    return null;

                return ServiceLocator.GetService<SettingsProfileManager>()?.CurrentSettingsProfile?.UserPlacementMaxUnits;
            }
            catch
            {
                return null;
            }
        }

        internal static void BroadcastBudget()
        {
            // Host only, and only in classic or campaign. The payload is built once and the same
            // array is sent to every connection.
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning)
                return;
            if (!GameRoomModeState.IsClassic && !GameRoomModeState.IsCampaign)
                return;
            if (BoltNetwork.Connections == null)
                return;

            byte[] data = BuildBudgetPayload();
            if (data == null)
                return;

            foreach (BoltConnection conn in BoltNetwork.Connections)
                SendBudgetPayload(conn, data);
        }

        /// <summary>
        /// Uses the same gates as BroadcastBudget but targets one connection. A null payload is
        /// dropped inside SendBudgetPayload.
        /// </summary>
        internal static void SendToConnection(BoltConnection dest)
        {
            if (!BoltNetwork.IsServer || dest == null)
                return;
            if (!BoltNetwork.IsRunning)
                return;
            if (!GameRoomModeState.IsClassic && !GameRoomModeState.IsCampaign)
                return;

            SendBudgetPayload(dest, BuildBudgetPayload());
        }

        /// <summary>
        /// Layout in BitConverter's machine byte order: 0 marker, 4 max, 8 red money, 12 blue
        /// money, 16 red count, 20 blue count, 24 unit cap. Four-team rooms append (team id, money)
        /// pairs for Purple and Yellow at 32 and 40, giving 48 bytes instead of 32, and bytes 28 to
        /// 31 stay zero.
        /// </summary>
        private static byte[] BuildBudgetPayload()
        {
            try
            {
                BaseGameMode gm = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
                BattleBudget budget = gm?.BattleBudget;
                if (budget == null)
                    return null;

                int max = GameRoomModeState.IsCampaign
                    ? GetCampaignLevelBudget()
                    : GetClassicMaxBudget();
                // When no campaign level is found, or in classic when the configured max is not
                // positive, max becomes the larger of the two teams' current max budgets. Example:
                // red 3000 and blue 2500 give 3000.
                if (max == int.MinValue)
                    max = Math.Max(budget.GetMaxBudget(Team.Red), budget.GetMaxBudget(Team.Blue));
                if (max <= 0 && !GameRoomModeState.IsCampaign)
                    max = Math.Max(budget.GetMaxBudget(Team.Red), budget.GetMaxBudget(Team.Blue));

                int red = budget.GetBudget(Team.Red);
                int blue = budget.GetBudget(Team.Blue);
                int redCount = GetLayoutCount(Team.Red);
                int blueCount = GetLayoutCount(Team.Blue);
                int? maxUnits = GetBroadcastMaxUnits();
                bool four = TeamConfig.IsFour;
                byte[] data = new byte[four ? 48 : 32];

                if (four)
                {
                    BitConverter.GetBytes((int)Team.Purple).CopyTo(data, 32);
                    BitConverter.GetBytes(budget.GetBudget(Team.Purple)).CopyTo(data, 36);
                    BitConverter.GetBytes((int)Team.Yellow).CopyTo(data, 40);
                    BitConverter.GetBytes(budget.GetBudget(Team.Yellow)).CopyTo(data, 44);
                }

                BitConverter.GetBytes(BUDGET_MARKER).CopyTo(data, 0);
                BitConverter.GetBytes(max).CopyTo(data, 4);
                BitConverter.GetBytes(red).CopyTo(data, 8);
                BitConverter.GetBytes(blue).CopyTo(data, 12);
                BitConverter.GetBytes(redCount).CopyTo(data, 16);
                BitConverter.GetBytes(blueCount).CopyTo(data, 20);
                // A null cap is encoded as int.MinValue, which ApplySyncedCountsToUI turns back
                // into null.
                BitConverter.GetBytes(maxUnits ?? int.MinValue).CopyTo(data, 24);
                return data;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] 组装预算同步失败: " + ex.Message);
                return null;
            }
        }

        private static void SendBudgetPayload(BoltConnection dest, byte[] data)
        {
            if (dest == null || data == null)
                return;
            try
            {
                // ReliableOrdered delivery means budget packets arrive at a client in the order
                // the host sent them.
                PlayerInfoEvent ev = PlayerInfoEvent.Create(dest, ReliabilityModes.ReliableOrdered);
                if (ev == null)
                    return;
                ev.PlayerName = BUDGET_EVENT_NAME;
                ev.BinaryData = data;
                ev.Send();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] 广播金额失败: " + ex.Message);
            }
        }

        internal static void ApplyFromPacket(byte[] data)
        {
            // Clients only; packets under 16 bytes or with a different marker are ignored. From 16
            // bytes the method reads max and red and blue money, from 24 it adds the counts, and
            // from 32 the unit cap. Shorter packets keep the old counts and reset the cap to
            // int.MinValue.
            if (BoltNetwork.IsServer || data == null || data.Length < 16)
                return;

            uint marker = BitConverter.ToUInt32(data, 0);
            if (marker != BUDGET_MARKER)
                return;

            int max = BitConverter.ToInt32(data, 4);
            int red = BitConverter.ToInt32(data, 8);
            int blue = BitConverter.ToInt32(data, 12);
            _syncMaxBudget = max;
            _syncRedRemain = red;
            _syncBlueRemain = blue;
            if (data.Length >= 24)
            {
                _syncRedCount = BitConverter.ToInt32(data, 16);
                _syncBlueCount = BitConverter.ToInt32(data, 20);
            }
            _syncMaxUnits = data.Length >= 32 ? BitConverter.ToInt32(data, 24) : int.MinValue;
            _hasBudgetSync = true;

            ApplyTeamRemaining(Team.Red, max, red);
            ApplyTeamRemaining(Team.Blue, max, blue);

            // Extra teams follow as 8-byte (team, money) pairs starting at byte 32. A 48-byte
            // packet yields pairs at 32 and 40, and a 32-byte packet yields none.
            for (int i = 32; i + 8 <= data.Length; i += 8)
            {
                Team team = (Team)BitConverter.ToInt32(data, i);
                int remain = BitConverter.ToInt32(data, i + 4);
                ApplyTeamRemaining(team, max, remain);
            }

            PlacementUI ui = UnityEngine.Object.FindObjectOfType<PlacementUI>();
            if (ui != null)
            {
                // The text shows the raw packet values, not the values ApplyTeamRemaining clamped
                // into the budget.
                ui.SetBudgetText(Team.Red, red);
                ui.SetBudgetText(Team.Blue, blue);
                if (data.Length >= 24)
                    ApplySyncedCountsToUI(ui);
            }
        }

        /// <summary>
        /// Does nothing when max is 0 or less. remain is clamped to the range 0 to max, and a
        /// differing team max is reset with SetBudget(team, max), with current then taken as max.
        /// Example: max 1000 against a current max of 800 resets to 1000, and remain 600 then
        /// spends 400. With a matching max, current 500 and remain 600, 100 is returned.
        /// </summary>
        private static void ApplyTeamRemaining(Team team, int max, int remain)
        {
            try
            {
                BaseGameMode gm = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
                BattleBudget budget = gm?.BattleBudget;
                if (budget == null || max <= 0)
                    return;

                if (remain < 0)
                    remain = 0;
                if (remain > max)
                    remain = max;

                int currentMax = budget.GetMaxBudget(team);
                int current = budget.GetBudget(team);
                if (currentMax != max)
                {
                    budget.SetBudget(team, max);
                    current = max;
                }

                if (current != remain)
                {
                    int spend = current - remain;
                    if (spend > 0)
                        budget.SpendAmount(team, spend);
                    else
                        budget.ReturnAmount(team, -spend);
                }
            }
            catch { }
        }

        /// <summary>
        /// Tries NetworkBattleController.maxBudget if it is positive, then the settings asset's
        /// GameBudget.current if it is positive (truncated to int), and otherwise returns 4000;
        /// exceptions also fall through to 4000.
        /// </summary>
        private static int GetClassicMaxBudget()
        {
            try
            {
                NetworkBattleController nb = ServiceLocator.GetService<NetworkBattleController>();
                if (nb != null && nb.maxBudget > 0)
                    return nb.maxBudget;

                ProjectMarsGameSettingsAsset asset =
                    ServiceLocator.GetService<ProjectMarsGameSettingsAsset>();
                if (asset != null)
                {
                    float cur = asset.GameBudget.current;
                    if (cur > 0f)
                        return (int)cur;
                }
            }
            catch { }
            return 4000;
        }

        /// <summary>
        /// Unit cap from the last packet. int.MinValue stands for no cap and is also the value
        /// before any packet arrives.
        /// </summary>
        private static int _syncMaxUnits = int.MinValue;

        /// <summary>
        /// Counts every layout entry, including null and CampaignUnit ones, unlike
        /// GetCampaignPlayerLayoutCost. A missing service or any exception gives 0.
        /// </summary>
        private static int GetLayoutCount(Team team)
        {
            try
            {
                List<TABSCampaignLevelAsset.TABSLayoutUnit> layout =
                    ServiceLocator.GetService<GameModeService>()?.CurrentGameMode?.TeamLayouts?.GetTeamLayout(team);
                return layout?.Count ?? 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// 剿灭：GetCampaignMaxUnitsCap；其他模式：MaxUnitsController.GetMaxUnits。
        /// </summary>
        private static int? GetBroadcastMaxUnits()
        {
            if (GameRoomModeState.IsCampaign)
                return GetCampaignMaxUnitsCap();

            try
            {
                MaxUnitsController ctrl = ServiceLocator.GetService<MaxUnitsController>();
                // Online, this call passes through GetMaxUnitsPrefix, so rooms outside classic get
                // null and classic gets the original value.
                return ctrl?.GetMaxUnits();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Fallback for the host and unsynced clients: counts come straight from the local layouts.
        /// </summary>
        private static void ApplyLocalCountToUI(PlacementUI ui)
        {
            if (ui == null)
                return;

            int? max = GetBroadcastMaxUnits();
            ui.SetCountText(Team.Red, GetLayoutCount(Team.Red), max);
            ui.SetCountText(Team.Blue, GetLayoutCount(Team.Blue), max);
        }

        private static void ApplySyncedCountsToUI(PlacementUI ui)
        {
            if (ui == null || !_hasBudgetSync)
                return;

            // Turns the int.MinValue value back into null for the count text.
            int? max = _syncMaxUnits != int.MinValue ? (int?)_syncMaxUnits : null;
            ui.SetCountText(Team.Red, _syncRedCount, max);
            ui.SetCountText(Team.Blue, _syncBlueCount, max);
        }

        /// <summary>
        /// 剿灭：上限 = CampaignHandler.LastLoadedLevel.m_budget，取不到时用当前关卡。
        /// </summary>
        private static int GetCampaignLevelBudget()
        {
            TABSCampaignLevelAsset level = CampaignHandler.LastLoadedLevel;
            if (level == null)
            {
                try
                {
                    level = CampaignPlayerDataHolder.GetCurrentLevel();
                }
                catch { }
            }
            // int.MinValue means no level was found, and callers compare against this exact value.
            if (level == null)
                return int.MinValue;
            return level.m_budget;
        }
    }
}
