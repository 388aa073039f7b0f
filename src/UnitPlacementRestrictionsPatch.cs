/*
 * Installs Harmony prefixes and one transpiler that change how the game's online multiplayer
 * places, pays for, removes and possesses units. Each prefix checks GameRoomModeState (classic,
 * campaign, sandbox, plunder, vanilla budget, classic client placement) and the BoltNetwork role.
 * From those it decides whether the original method runs, what result replaces it, or which ref
 * arguments are rewritten before it runs. Unless vanilla budget is in use, the wallet prefixes
 * turn the wallet's budget into a running total of value spent, with a max budget of zero. The
 * removal prefixes drop clear calls and network events that would delete units. This mainly
 * applies to Blue on pure clients and to the placement game state. ApplyPatches must run before
 * the patched methods are called for any of this to take effect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Photon.Bolt;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.GameMode;
using Landfall.TABS.Budget.Wallets;
using TFBGames;
using Landfall.TABS.UnitPlacement;

namespace Caldalin
{
    /// <summary>
    /// 联机关闭原版放置限额：服务器上传原版款，各客户端按各自钱包扣款与本地预算线。
    /// </summary>
    internal static class UnitPlacementRestrictionsPatch
    {
        /// <summary>
        /// Each target is looked up with AccessTools and patched only if found, so a missing method
        /// skips that one patch and the rest still apply. Every prefix is registered under the same
        /// Harmony instance and the same owner id.
        /// </summary>
        public static void ApplyPatches()
        {
            // The owner id identifies these patches to Harmony; other patchers on the same methods
            // can tell them apart by it.
            var harmony = new Harmony("Caldalin.UnitPlacementRestrictions");

            // 移除队伍选择限制
            var canPlacePrefix = AccessTools.Method(typeof(BrushBehaviourOnlineMultiplayer), "CanPlayerPlaceUnits",
                new[] { typeof(Team), typeof(bool) });
            // The lookup includes the (Team, bool) parameter list, so only that overload of
            // CanPlayerPlaceUnits is patched.
            if (canPlacePrefix != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(CanPlayerPlaceUnitsPrefix));
                harmony.Patch(canPlacePrefix, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch BrushBehaviourOnlineMultiplayer.CanPlayerPlaceUnits (移除队伍限制)");
            }
            
            // PlaceUnit is looked up by name alone, with no parameter types. The prefix's
            // parameter names must match the original's for Harmony to bind them.
            var placeUnitPrefix = AccessTools.Method(typeof(BrushBehaviourOnlineMultiplayer), "PlaceUnit");
            if (placeUnitPrefix != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(PlaceUnitPrefix));
                harmony.Patch(placeUnitPrefix, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch BrushBehaviourOnlineMultiplayer.PlaceUnit (移除队伍限制)");
            }
            
            // RemoveUnitPrefix takes the unit by ref, so the root unit it substitutes is what the
            // original receives.
            var removeUnitPrefix = AccessTools.Method(typeof(BrushBehaviourOnlineMultiplayer), "RemoveUnit");
            if (removeUnitPrefix != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(RemoveUnitPrefix));
                harmony.Patch(removeUnitPrefix, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch BrushBehaviourOnlineMultiplayer.RemoveUnit (移除队伍限制)");
            }
            
            // 移除预算和单位数量限制
            var placeUnitInternalPrefix = AccessTools.Method(typeof(UnitPlacementBrush), "PlaceUnitInternal");
            // This prefix rewrites the costsBudget and checkUserPlacementMaxUnits ref arguments
            // before PlaceUnitInternal reads them. It applies to every caller, including the
            // reflective call made in PlaceUnitPrefix.
            if (placeUnitInternalPrefix != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(PlaceUnitInternalPrefix));
                harmony.Patch(placeUnitInternalPrefix, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch UnitPlacementBrush.PlaceUnitInternal (移除预算和单位数量限制)");
            }
            
            // 移除flag方块队伍限制
            var isCorrectTeamToEditPrefix = AccessTools.Method(typeof(MultiplayerHelper), "IsCorrectTeamToEdit");
            // MultiplayerHelper.IsCorrectTeamToEdit is a static method, so the prefix receives no
            // __instance. Its result depends only on the mode and the local team.
            if (isCorrectTeamToEditPrefix != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(IsCorrectTeamToEditPrefix));
                harmony.Patch(isCorrectTeamToEditPrefix, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch MultiplayerHelper.IsCorrectTeamToEdit (移除队伍限制)");
            }
            
            // 移除操控单位的队伍限制 - 返回GetAllowedUnitsForLocalPlayer()而不是GetTeamUnits(MyTeam)
            var findTargetRigTranspiler = AccessTools.Method(typeof(CameraAbilityPossess), "FindTargetRig");
            // This is a transpiler, not a prefix: it edits FindTargetRig's IL once, when the patch
            // is applied, instead of running on each call.
            if (findTargetRigTranspiler != null)
            {
                var transpiler = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(FindTargetRigTranspiler));
                harmony.Patch(findTargetRigTranspiler, transpiler: transpiler);
                Debug.Log("[Caldalin] 已Patch CameraAbilityPossess.FindTargetRig (移除操控单位限制)");
            }
            
            // 阻止单位被删除 - 更严格的检查
            var onNetworkUnitDetachedPrefix = AccessTools.Method(typeof(NetworkUnitsManager), "OnNetworkUnitDetached");
            // The prefix runs on every detach. It only blocks one when the game state reads as
            // PlacementState and the unit is not owned by another player on a client.
            if (onNetworkUnitDetachedPrefix != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(OnNetworkUnitDetachedPrefix));
                harmony.Patch(onNetworkUnitDetachedPrefix, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch NetworkUnitsManager.OnNetworkUnitDetached (阻止单位被删除)");
            }
            
            // 阻止ReplyPlaceUnitEvent删除单位
            var onReplyPlaceUnitEventPrefix = AccessTools.Method(typeof(NetworkUnitsManager), "OnEvent", 
                new[] { typeof(Photon.Bolt.ReplyPlaceUnitEvent) });
            // NetworkUnitsManager has several OnEvent overloads; the parameter-type array picks
            // the one for ReplyPlaceUnitEvent. Each event type below gets its own prefix.
            if (onReplyPlaceUnitEventPrefix != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(OnReplyPlaceUnitEventPrefix));
                harmony.Patch(onReplyPlaceUnitEventPrefix, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch NetworkUnitsManager.OnEvent(ReplyPlaceUnitEvent) (阻止单位被删除)");
            }
            
            // 阻止FailedToSpawnUnitEvent删除单位
            var onFailedToSpawnUnitEventPrefix = AccessTools.Method(typeof(NetworkUnitsManager), "OnEvent", 
                new[] { typeof(Photon.Bolt.FailedToSpawnUnitEvent) });
            if (onFailedToSpawnUnitEventPrefix != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(OnFailedToSpawnUnitEventPrefix));
                harmony.Patch(onFailedToSpawnUnitEventPrefix, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch NetworkUnitsManager.OnEvent(FailedToSpawnUnitEvent) (阻止单位被删除)");
            }
            
            // 阻止在放置状态下发送FailedToSpawnUnitEvent
            var clientSendFailedToSpawnUnitEventPrefix = AccessTools.Method(typeof(NetworkUnitsManager), "ClientSendFailedToSpawnUnitEvent");
            // Unlike its neighbours, this patch writes no log line when it is applied.
            if (clientSendFailedToSpawnUnitEventPrefix != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(ClientSendFailedToSpawnUnitEventPrefix));
                harmony.Patch(clientSendFailedToSpawnUnitEventPrefix, prefix: prefix);
            }
            
            // 阻止BrushBehaviourBase.Remove删除单位
            var brushRemovePrefix = AccessTools.Method(typeof(BrushBehaviourBase), "Remove", 
                new[] { typeof(Unit), typeof(Team) });
            // The (Unit, Team) signature selects the Remove overload. This prefix applies in every
            // mode, not only online.
            if (brushRemovePrefix != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(BrushRemovePrefix));
                harmony.Patch(brushRemovePrefix, prefix: prefix);
            }
            
            // 阻止FailedToLinkUnitEvent删除单位
            var onFailedToLinkUnitEventPrefix = AccessTools.Method(typeof(NetworkUnitsManager), "OnEvent", 
                new[] { typeof(Photon.Bolt.FailedToLinkUnitEvent) });
            // This uses the same PlacementState check as the detach prefix, but it is skipped
            // entirely when classic client placement is in use.
            if (onFailedToLinkUnitEventPrefix != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(OnFailedToLinkUnitEventPrefix));
                harmony.Patch(onFailedToLinkUnitEventPrefix, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch NetworkUnitsManager.OnEvent(FailedToLinkUnitEvent) (阻止单位被删除)");
            }
            
            // 阻止PlacementUI.ClearTeam删除单位（客户端）
            var placementUIType = typeof(PlacementUI);
            // The PlacementUI type is kept in a local variable because both ClearTeam and
            // ClearBlue are looked up on it.
            var placementUIClearTeamPrefix = AccessTools.Method(placementUIType, "ClearTeam", new[] { typeof(Team) });
            if (placementUIClearTeamPrefix != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(PlacementUIClearTeamPrefix));
                harmony.Patch(placementUIClearTeamPrefix, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch PlacementUI.ClearTeam (阻止客户端删除蓝方单位)");
            }
            
            // 阻止PlacementUI.ClearBlue删除单位（客户端）
            var placementUIClearBluePrefix = AccessTools.Method(placementUIType, "ClearBlue");
            if (placementUIClearBluePrefix != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(PlacementUIClearBluePrefix));
                harmony.Patch(placementUIClearBluePrefix, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch PlacementUI.ClearBlue (阻止客户端删除蓝方单位)");
            }
            
            // 阻止NetworkBattleController.ClearAllUnitsForTeam删除单位（客户端）
            var clearAllUnitsForTeamPrefix = AccessTools.Method(typeof(NetworkBattleController), "ClearAllUnitsForTeam",
                new[] { typeof(Team) });
            // ClearAllUnitsForTeam gets the same client-side Blue rule as PlacementUI.ClearTeam,
            // so clearing through either path behaves alike.
            if (clearAllUnitsForTeamPrefix != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(ClearAllUnitsForTeamPrefix));
                harmony.Patch(clearAllUnitsForTeamPrefix, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch NetworkBattleController.ClearAllUnitsForTeam (阻止客户端删除蓝方单位)");
            }
            
            // 阻止NetworkBattleController.OnEvent(RemoveAllUnitsEvent)删除单位（服务器端）
            var onRemoveAllUnitsEventPrefix = AccessTools.Method(typeof(NetworkBattleController), "OnEvent",
                new[] { typeof(Photon.Bolt.RemoveAllUnitsEvent) });
            // The server-side RemoveAllUnitsEvent prefix and the client-side reply prefix below
            // cover both directions of the same remove-all exchange.
            if (onRemoveAllUnitsEventPrefix != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(OnRemoveAllUnitsEventPrefix));
                harmony.Patch(onRemoveAllUnitsEventPrefix, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch NetworkBattleController.OnEvent(RemoveAllUnitsEvent) (服务器端拦截客户端删除蓝方单位)");
            }
            
            // 阻止NetworkBattleController.OnEvent(ReplyToRemoveAllUnitsEvent)删除单位（客户端）
            var onReplyToRemoveAllUnitsEventPrefix = AccessTools.Method(typeof(NetworkBattleController), "OnEvent",
                new[] { typeof(Photon.Bolt.ReplyToRemoveAllUnitsEvent) });
            if (onReplyToRemoveAllUnitsEventPrefix != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(OnReplyToRemoveAllUnitsEventPrefix));
                harmony.Patch(onReplyToRemoveAllUnitsEventPrefix, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch NetworkBattleController.OnEvent(ReplyToRemoveAllUnitsEvent) (客户端拦截删除蓝方单位响应)");
            }
            
            // 在联机金币钱包上直接应用覆盖
            PatchUnlimitedGoldWallet(harmony);

            // The wallet patches are applied just before this line, so this message also confirms
            // that they were attempted.
            Debug.Log("[Caldalin] UnitPlacementRestrictionsPatch 补丁应用完成");
        }

        /// <summary>
        /// 在 LocalMultiplayerWallet 的核心方法上应用无限金币覆盖
        /// 作为 UnitPlacementRestrictionsPatch 的一部分直接应用
        /// </summary>
        private static void PatchUnlimitedGoldWallet(HarmonyLib.Harmony harmony)
        {
            // All seven wallet methods are patched on LocalMultiplayerWallet. Each is independent,
            // so a missing one leaves that original behaviour in place.
            var canAffordMethod = AccessTools.Method(typeof(LocalMultiplayerWallet), "CanAfford");
            if (canAffordMethod != null)
            {
                harmony.Patch(canAffordMethod, prefix: new HarmonyMethod(
                    typeof(UnitPlacementRestrictionsPatch), nameof(WalletCanAffordPrefix)));
            }

            var spendAmountMethod = AccessTools.Method(typeof(LocalMultiplayerWallet), "SpendAmount");
            if (spendAmountMethod != null)
            {
                harmony.Patch(spendAmountMethod, prefix: new HarmonyMethod(
                    typeof(UnitPlacementRestrictionsPatch), nameof(WalletSpendAmountPrefix)));
            }

            var returnAmountMethod = AccessTools.Method(typeof(LocalMultiplayerWallet), "ReturnAmount");
            if (returnAmountMethod != null)
            {
                harmony.Patch(returnAmountMethod, prefix: new HarmonyMethod(
                    typeof(UnitPlacementRestrictionsPatch), nameof(WalletReturnAmountPrefix)));
            }

            var setBudgetMethod = AccessTools.Method(typeof(LocalMultiplayerWallet), "SetBudget");
            if (setBudgetMethod != null)
            {
                harmony.Patch(setBudgetMethod, prefix: new HarmonyMethod(
                    typeof(UnitPlacementRestrictionsPatch), nameof(WalletSetBudgetPrefix)));
            }

            var getMaxBudgetMethod = AccessTools.Method(typeof(LocalMultiplayerWallet), "GetMaxBudget");
            if (getMaxBudgetMethod != null)
            {
                harmony.Patch(getMaxBudgetMethod, prefix: new HarmonyMethod(
                    typeof(UnitPlacementRestrictionsPatch), nameof(WalletGetMaxBudgetPrefix)));
            }

            var resetBudgetMethod = AccessTools.Method(typeof(LocalMultiplayerWallet), "ResetBudget");
            if (resetBudgetMethod != null)
            {
                harmony.Patch(resetBudgetMethod, prefix: new HarmonyMethod(
                    typeof(UnitPlacementRestrictionsPatch), nameof(WalletResetBudgetPrefix)));
            }

            var isInfiniteMethod = AccessTools.Method(typeof(LocalMultiplayerWallet), "IsInfinite");
            if (isInfiniteMethod != null)
            {
                harmony.Patch(isInfiniteMethod, prefix: new HarmonyMethod(
                    typeof(UnitPlacementRestrictionsPatch), nameof(WalletIsInfinitePrefix)));
            }

            Debug.Log("[Caldalin] 已Patch LocalMultiplayerWallet (联机默认无限金币，UI显示已放置总价值)");
        }


        #region 钱包操作方法（无限金币）

        /// <summary>
        /// FieldRefAccess builds a by-ref accessor to the private int budget field once.
        /// Assignments like WalletBudget(w) += n then write straight into the wallet instance.
        /// </summary>
        private static readonly AccessTools.FieldRef<LocalMultiplayerWallet, int> WalletBudget =
            AccessTools.FieldRefAccess<LocalMultiplayerWallet, int>("budget");
        /// <summary>
        /// originalBudget is the value the campaign checks treat as a marker: zero means the wallet
        /// is unlimited, and anything above zero means normal spending.
        /// </summary>
        private static readonly AccessTools.FieldRef<LocalMultiplayerWallet, int> WalletOriginalBudget =
            AccessTools.FieldRefAccess<LocalMultiplayerWallet, int>("originalBudget");

        /// <summary>
        /// Returning false skips the original CanAfford and uses __result instead. Returning true
        /// lets the original compare value with the real budget.
        /// </summary>
        private static bool WalletCanAffordPrefix(LocalMultiplayerWallet __instance, int value, ref bool __result)
        {
            if (GameRoomModeState.IsCampaign)
            {
                try
                {
                    // The team is read from BaseWallet's private m_team field on every call. If
                    // the field is not found, the Blue check is skipped and only the
                    // originalBudget test remains.
                    var teamField = AccessTools.Field(typeof(Landfall.TABS.Budget.Wallets.BaseWallet), "m_team");
                    if (teamField != null)
                    {
                        // In campaign, any Blue wallet can afford any value. For example,
                        // CanAfford(5000) on a Blue wallet with budget 0 still returns true.
                        var wTeam = (Team)teamField.GetValue(__instance);
                        if (wTeam == Team.Blue)
                        {
                            // 蓝方钱包不限制
                            __result = true;
                            return false;
                        }
                    }
                    // 本地钱包：亡灵(OriginalBudget=0) → 不限制；原版(OriginalBudget>0) → 正常扣款
                    if (WalletOriginalBudget(__instance) == 0)
                    {
                        // A wallet whose originalBudget is 0, as set by the SetBudget and
                        // ResetBudget prefixes, is always affordable in campaign.
                        __result = true;
                        return false;
                    }
                }
                catch { }
                // The empty catch means a failed reflection read also falls through to the
                // original budget check.
                return true; // Red 原版钱包 → 正常预算扣款
            }
            // Outside campaign, vanilla budget mode keeps the game's own check. Every other online
            // mode reports every cost as affordable.
            if (GameRoomModeState.UsesVanillaBudget)
                return true;
            __result = true;
            return false;
        }

        /// <summary>
        /// Outside vanilla budget, spending adds to the budget field instead of subtracting, so the
        /// field holds the total value placed. For example, spending 120 and then 80 from 0 leaves
        /// 200.
        /// </summary>
        private static bool WalletSpendAmountPrefix(LocalMultiplayerWallet __instance, int value)
        {
            if (GameRoomModeState.UsesVanillaBudget)
                return true;
            WalletBudget(__instance) += value;
            return false;
        }

        /// <summary>
        /// This is the mirror of SpendAmount: a refund subtracts from the running total. For
        /// example, returning 80 from a total of 200 leaves 120, so the value drops back when a
        /// unit is removed.
        /// </summary>
        private static bool WalletReturnAmountPrefix(LocalMultiplayerWallet __instance, int value)
        {
            if (GameRoomModeState.UsesVanillaBudget)
                return true;
            WalletBudget(__instance) -= value;
            return false;
        }

        /// <summary>
        /// Whatever budget the caller asks for is ignored and both fields are zeroed. That resets
        /// the running total and marks the wallet as unlimited for the campaign checks.
        /// </summary>
        private static bool WalletSetBudgetPrefix(LocalMultiplayerWallet __instance)
        {
            if (GameRoomModeState.UsesVanillaBudget)
                return true;
            WalletBudget(__instance) = 0;
            WalletOriginalBudget(__instance) = 0;
            return false;
        }

        /// <summary>
        /// A max budget of 0 is reported outside vanilla budget mode, regardless of what
        /// originalBudget holds.
        /// </summary>
        private static bool WalletGetMaxBudgetPrefix(ref int __result)
        {
            if (GameRoomModeState.UsesVanillaBudget)
                return true;
            __result = 0;
            return false;
        }

        /// <summary>
        /// This is identical to the SetBudget prefix: both fields become 0 unless vanilla budget is
        /// in use.
        /// </summary>
        private static bool WalletResetBudgetPrefix(LocalMultiplayerWallet __instance)
        {
            if (GameRoomModeState.UsesVanillaBudget)
                return true;
            WalletBudget(__instance) = 0;
            WalletOriginalBudget(__instance) = 0;
            return false;
        }

        /// <summary>
        /// The original IsInfinite never runs. In campaign, the answer comes only from
        /// originalBudget being 0. Otherwise it is the inverse of UsesVanillaBudget.
        /// </summary>
        private static bool WalletIsInfinitePrefix(LocalMultiplayerWallet __instance, ref bool __result)
        {
            if (GameRoomModeState.IsCampaign)
            {
                // 亡灵钱包 0 预算 = 无限金币
                __result = WalletOriginalBudget(__instance) == 0;
                return false;
            }
            __result = !GameRoomModeState.UsesVanillaBudget;
            return false;
        }

        #endregion

        #region 禁止放置

        /// <summary>
        /// This flag keeps the client-cannot-place message to a single log line per session instead
        /// of one per placement check.
        /// </summary>
        private static bool hasLoggedClientCannotPlace = false;
        private static bool hasLoggedClientCannotRemove = false;

        /// <summary>
        /// Every path returns false, so the original CanPlayerPlaceUnits never runs and __result
        /// alone decides. The rules are checked in order: mode first, then network role, then
        /// whether the team is ready.
        /// </summary>
        private static bool CanPlayerPlaceUnitsPrefix(BrushBehaviourOnlineMultiplayer __instance, Team team, bool forRemotePlayer, ref bool __result, bool __runOriginal)
        {
            if (GameRoomModeState.IsClassic || GameRoomModeState.IsCampaign)
            {
                // In classic and campaign, the server approves any placement it handles for a
                // remote player. Team checks for remote players are then up to the other prefixes
                // and the client side.
                if (forRemotePlayer && BoltNetwork.IsServer)
                {
                    __result = true;
                    __runOriginal = false;
                    return false;
                }
                // For local placement in classic or campaign, only the team that PlayerTeamMapping
                // gives the local player may place. For example, a Red player asking for Blue gets
                // false.
                if (team != PlayerTeamMapping.GetLocalPlayerTeam())
                {
                    __result = false;
                    __runOriginal = false;
                    return false;
                }
                __result = true;
                __runOriginal = false;
                return false;
            }
            // A pure client in sandbox may place only for its own mapped team. This is checked
            // before the general client refusal below.
            if (GameRoomModeState.IsSandbox && BoltNetwork.IsClient && !BoltNetwork.IsServer)
            {
                __result = team == PlayerTeamMapping.GetLocalPlayerTeam();
                __runOriginal = false;
                return false;
            }
            // Any other non-server role, such as a pure client in plunder or other online modes,
            // may not place at all.
            if (!BoltNetwork.IsServer)
            {
                if (!hasLoggedClientCannotPlace)
                {
                    Debug.Log($"[Caldalin] CanPlayerPlaceUnitsPrefix: 客户端不能放置单位（此警告只显示一次）");
                    hasLoggedClientCannotPlace = true;
                }
                __result = false;
                __runOriginal = false;
                return false;
            }
            // On the server in the remaining modes, placement for a team closes once that team is
            // marked ready.
            if (IsTeamReady(team))
            {
                __result = false;
                __runOriginal = false;
                return false;
            }
            __result = true;
            __runOriginal = false;
            return false;
        }

        /// <summary>
        /// A missing NetworkBattleController, or any exception while asking, counts as not ready,
        /// so the caller allows placement.
        /// </summary>
        private static bool IsTeamReady(Team team)
        {
            try
            {
                var battleCtrl = ServiceLocator.GetService<NetworkBattleController>();
                return battleCtrl != null && battleCtrl.IsPlayerReady(team);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// PlaceUnitPrefix decides whether the online brush's own PlaceUnit runs. On the server,
        /// outside classic, campaign and plunder, it routes the call straight to
        /// UnitPlacementBrush.PlaceUnitInternal instead.
        /// </summary>
        private static bool PlaceUnitPrefix(BrushBehaviourOnlineMultiplayer __instance, UnitBlueprint blueprint, Team team, Vector3 worldPosition, Quaternion rotation, bool isCampaignUnit, bool forRemotePlayer, int martianInstanceId, bool __runOriginal)
        {
            // In plunder the online brush never places; placement there goes through
            // UnitPlacementBrush and its own checks.
            if (GameRoomModeState.IsPlunder)
            {
                __runOriginal = false;
                return false; // 掠夺模式：放置仅走 UnitPlacementBrush（含 africanElephant 等检查）
            }
            if (GameRoomModeState.IsClassic || GameRoomModeState.IsCampaign)
                return true;
            // Pure clients outside sandbox have their PlaceUnit call dropped. In sandbox, the
            // client's original placement path runs.
            if (!BoltNetwork.IsServer)
            {
                if (GameRoomModeState.IsSandbox)
                    return true;
                __runOriginal = false;
                return false;
            }
            try
            {
                // The private m_unitPlacementBrush field is read from BrushBehaviourBase by
                // reflection on each call. If it or the method is missing, the original PlaceUnit
                // runs instead.
                FieldInfo unitPlacementBrushField = typeof(BrushBehaviourBase).GetField("m_unitPlacementBrush",
                    BindingFlags.NonPublic | BindingFlags.Instance);

                if (unitPlacementBrushField != null)
                {
                    object unitPlacementBrushInstance = unitPlacementBrushField.GetValue(__instance);
                    if (unitPlacementBrushInstance != null)
                    {
                        MethodInfo internalMethod = AccessTools.Method(typeof(UnitPlacementBrush), "PlaceUnitInternal");
                        if (internalMethod != null)
                        {
                            // The arguments follow PlaceUnitInternal's order: blueprint, team,
                            // position, rotation, addToLayout true, runtimeReference null,
                            // costsBudget true, campaignUnit false, checkUserPlacementMaxUnits
                            // false, and the martian instance id. The call also passes through
                            // PlaceUnitInternalPrefix.
                            internalMethod.Invoke(unitPlacementBrushInstance, new object[]
                            {
                                blueprint, team, worldPosition, rotation, true, null, true, false, false, martianInstanceId
                            });
                            __runOriginal = false;
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Caldalin] PlaceUnitPrefix: 错误: {ex.Message}");
            }
            return true;
        }

        /// <summary>
        /// The unit is replaced by its root placement unit first. Every later branch, including the
        /// original when it runs, then works on the root and not on a child part.
        /// </summary>
        private static bool RemoveUnitPrefix(BrushBehaviourOnlineMultiplayer __instance, ref Unit unit, bool forRemotePlayer, bool __runOriginal)
        {
            if (unit != null)
                unit = UnitPlacementSync.GetRootPlacementUnit(unit);
            // In plunder the online brush's RemoveUnit is skipped; removal goes through the
            // brush's Remove path instead.
            if (GameRoomModeState.IsPlunder)
            {
                __runOriginal = false;
                return false; // 掠夺模式：删除走 Remove 的 PlaceUnitInternal(false) 分支
            }
            if (GameRoomModeState.IsClassic || GameRoomModeState.IsCampaign)
                return true;
            // Classic, campaign and every non-server role keep the original RemoveUnit, now
            // applied to the root unit.
            if (!BoltNetwork.IsServer)
                return true;
            try
            {
                FieldInfo unitPlacementBrushField = typeof(BrushBehaviourBase).GetField("m_unitPlacementBrush",
                    BindingFlags.NonPublic | BindingFlags.Instance);

                if (unitPlacementBrushField != null)
                {
                    object unitPlacementBrushInstance = unitPlacementBrushField.GetValue(__instance);
                    if (unitPlacementBrushInstance != null)
                    {
                        // RemoveUnitInternal is found on the runtime type of the placement brush,
                        // with a (Unit, Team) signature. The unit's own Team is passed, not a team
                        // taken from the request.
                        MethodInfo removeMethod = unitPlacementBrushInstance.GetType().GetMethod("RemoveUnitInternal",
                            new Type[] { typeof(Unit), typeof(Team) });
                        if (removeMethod != null)
                        {
                            // A null unit makes unit.Team throw inside the try. The error is
                            // logged and the original RemoveUnit runs.
                            removeMethod.Invoke(unitPlacementBrushInstance, new object[] { unit, unit.Team });
                            __runOriginal = false;
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Caldalin] RemoveUnitPrefix: 错误: {ex.Message}");
            }
            return true;
        }

        /// <summary>
        /// The prefix runs for every PlaceUnitInternal call while Bolt is running, outside classic
        /// mode. It mainly rewrites the ref flags costsBudget and checkUserPlacementMaxUnits, which
        /// the original then reads. In campaign it may also forward or reject the placement.
        /// </summary>
        private static bool PlaceUnitInternalPrefix(UnitPlacementBrush __instance, UnitBlueprint blueprint, Team team, Vector3 position, Quaternion rotation, bool addToLayout, object runtimeReference, ref bool costsBudget, bool campaignUnit, ref bool checkUserPlacementMaxUnits, int martianInstanceId, bool __runOriginal)
        {
            // Offline play and classic mode leave placement, budget and unit-count checks
            // untouched.
            if (!BoltNetwork.IsRunning || GameRoomModeState.IsClassic)
                return true;
            if (GameRoomModeState.IsCampaign)
            {
                // In campaign, a pure client does not place player units locally. It sends a
                // request through UnitPlacementSync, and the local placement is skipped.
                if (BoltNetwork.IsClient && !BoltNetwork.IsServer && !campaignUnit)
                {
                    UnitPlacementSync.SendClientPlaceRequest(blueprint, team, position, rotation, campaignUnit);
                    __runOriginal = false;
                    return false;
                }
                // Campaign units and any Blue placement are free. Red player units still cost
                // budget from the wallet.
                if (campaignUnit || team == Team.Blue)
                    costsBudget = false;
                // Blueprints not allowed on the bound campaign level are refused. On the server, a
                // non-zero martianInstanceId means a client sent the request, so that client is
                // told it was rejected.
                if (!campaignUnit && blueprint != null && !CampaignModeSystem.IsUnitAllowedOnBoundLevel(blueprint))
                {
                    if (BoltNetwork.IsServer && martianInstanceId != 0)
                        UnitPlacementSync.RejectClientPlaceRequest(martianInstanceId);
                    __runOriginal = false;
                    return false;
                }
                // Allowed campaign placements skip the maximum-unit-count check but still run the
                // original placement.
                checkUserPlacementMaxUnits = false;
                return true;
            }

            // Plunder removes both the budget cost and the unit-count check.
            if (GameRoomModeState.IsPlunder)
            {
                costsBudget = false;
                checkUserPlacementMaxUnits = false;
                return true;
            }

            try
            {
                // In other online modes, costsBudget is forced on so the patched wallet adds the
                // unit's value to its running total, and the unit-count cap is lifted. If the mode
                // is not OnlineMultiplayerGameMode, both flags stay as passed.
                var gameModeService = ServiceLocator.GetService<GameModeService>();
                if (gameModeService?.CurrentGameMode is OnlineMultiplayerGameMode)
                {
                    costsBudget = true;
                    checkUserPlacementMaxUnits = false;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] PlaceUnitInternalPrefix: 检查游戏模式时出错: {ex.Message}");
            }
            return true;
        }

        /// <summary>
        /// IsCorrectTeamToEdit is left alone offline. In classic and campaign, only the local
        /// player's mapped team may be edited. In every other online mode, any team may be edited.
        /// </summary>
        private static bool IsCorrectTeamToEditPrefix(Team team, bool forRemotePlayer, Team serverTeam, Team clientTeam, ref bool __result, bool __runOriginal)
        {
            if (!BoltNetwork.IsRunning)
                return true;
            if (GameRoomModeState.IsClassic || GameRoomModeState.IsCampaign)
            {
                __result = (team == PlayerTeamMapping.GetLocalPlayerTeam());
                __runOriginal = false;
                return false;
            }
            __result = true;
            __runOriginal = false;
            return false;
        }

        #endregion

        #region 操控单位队伍限制移除
        
        /// <summary>
        /// 移除CameraAbilityPossess中FindTargetRig的队伍限制
        /// 原始代码：allUnits = GameModeParameters.GetComponent<TeamSystem>().GetTeamUnits(MyTeam);
        /// 替换为：allUnits = PlayerTeamMapping.GetAllowedUnitsForLocalPlayer();
        /// </summary>
        private static IEnumerable<CodeInstruction> FindTargetRigTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // The IL is copied into a list so instructions can be replaced and removed by index.
            // If the target method cannot be found, the IL is returned unchanged.
            var codes = new List<CodeInstruction>(instructions);
            
            // 获取PlayerTeamMapping.GetAllowedUnitsForLocalPlayer方法
            var allowedUnitsMethod = typeof(PlayerTeamMapping).GetMethod("GetAllowedUnitsForLocalPlayer");
            if (allowedUnitsMethod == null)
            {
                Debug.LogWarning($"[Caldalin] FindTargetRigTranspiler: 无法找到 GetAllowedUnitsForLocalPlayer 方法");
                return codes;
            }
            
            
            // 查找GetTeamUnits调用并替换
            for (int i = 0; i < codes.Count; i++)
            {
                var code = codes[i];
                
                // 查找Callvirt指令，可能是调用GetTeamUnits
                if (code.opcode == OpCodes.Callvirt)
                {
                    // Only callvirt instructions whose operand is TeamSystem.GetTeamUnits are
                    // candidates. Calls to other methods, and other opcodes, pass through as they
                    // are.
                    var method = code.operand as MethodInfo;
                    if (method != null && 
                        method.Name == "GetTeamUnits" && 
                        method.DeclaringType == typeof(TeamSystem))
                    {
                        // 检查前面15条指令中是否有OnlineMultiplayer（可能是游戏模式检查）
                        bool isInOnlineMultiplayerBranch = false;
                        // The look-back window covers up to the 15 instructions before the call.
                        // For example, at i = 5 it checks indices 0 through 4, and at i = 40 it
                        // checks 25 through 39.
                        for (int j = Math.Max(0, i - 15); j < i; j++)
                        {
                            // The match is plain text: either the instruction's string form or its
                            // operand's string form containing "OnlineMultiplayer". A GetTeamUnits
                            // call with no such text nearby is not changed.
                            if (codes[j].ToString().Contains("OnlineMultiplayer") || 
                                (codes[j].operand != null && codes[j].operand.ToString().Contains("OnlineMultiplayer")))
                            {
                                isInOnlineMultiplayerBranch = true;
                                break;
                            }
                        }
                        
                        // Every GetTeamUnits call that passes the window test is replaced, not
                        // just the first. A log line is written for each one.
                        if (isInOnlineMultiplayerBranch)
                        {
                            // 替换为调用PlayerTeamMapping.GetAllowedUnitsForLocalPlayer
                            // 替换方法调用
                            codes[i] = new CodeInstruction(OpCodes.Call, allowedUnitsMethod);
                            
                            // The preceding ldfld is assumed to load the team argument, which the
                            // static replacement does not take, so it is removed. If the previous
                            // opcode is anything else, nothing is removed.
                            if (i > 0 && codes[i - 1].opcode == OpCodes.Ldfld)
                            {
                                // GetAllowedUnitsForLocalPlayer是静态方法，不需要实例
                                // 移除前面的Ldfld指令
                                codes.RemoveAt(i - 1);
                                // After RemoveAt, the replaced call has moved to index i - 1.
                                // Decrementing i keeps the loop's next step on the instruction
                                // that follows it, so no instruction is skipped.
                                i--; // 调整索引
                            }
                            
                            Debug.Log($"[Caldalin] FindTargetRigTranspiler: 已替换 GetTeamUnits 为 GetAllowedUnitsForLocalPlayer");
                        }
                    }
                }
            }
            
            return codes;
        }
        
        #endregion
        
        #region 防止单位被删除
        
        /// <summary>
        /// 阻止NetworkUnitsManager.OnNetworkUnitDetached删除单位
        /// 在放置状态下，不应该删除任何单位
        /// </summary>
        private static bool OnNetworkUnitDetachedPrefix(NetworkUnitsManager __instance, NetworkUnit networkUnit, bool __runOriginal)
        {
            // 在客户端，其他玩家拥有的单位照常删除
            if (BoltNetwork.IsClient)
            {
                // On a client, a detach for an entity it does not own is treated as normal sync
                // and always proceeds. Entities the client owns, and units with no entity, go on
                // to the state check.
                if (networkUnit?.entity != null && !networkUnit.entity.IsOwner)
                {
                    // 允许删除被其他玩家拥有的单位（这是正常的同步）
                    return true;
                }
            }
            
            try
            {
                // 使用反射获取游戏状态
                var gameStateManagerType = typeof(Landfall.TABS.GameState.GameStateManager);
                // GameStateManager is fetched through the generic ServiceLocator.GetService, built
                // by reflection. If the method, the service or the GameState property is missing,
                // the detach proceeds.
                var getServiceMethod = typeof(ServiceLocator).GetMethod("GetService", 
                    BindingFlags.Public | BindingFlags.Static);
                
                if (getServiceMethod != null)
                {
                    var genericMethod = getServiceMethod.MakeGenericMethod(gameStateManagerType);
                    object gameStateManager = genericMethod.Invoke(null, null);
                    if (gameStateManager != null)
                    {
                        var gameStateProperty = gameStateManagerType.GetProperty("GameState");
                        if (gameStateProperty != null)
                        {
                            var gameState = gameStateProperty.GetValue(gameStateManager);
                            // The state is compared by its ToString name, so only a value named
                            // exactly PlacementState blocks the detach.
                            if (gameState != null && gameState.ToString() == "PlacementState")
                            {
                                // 在放置状态下，阻止删除单位
                                Debug.LogWarning($"[Caldalin] OnNetworkUnitDetachedPrefix: 在放置状态下阻止删除单位 (NetworkId={networkUnit?.entity?.NetworkId})");
                                __runOriginal = false;
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] OnNetworkUnitDetachedPrefix: 检查游戏状态时出错: {ex.Message}");
            }
            
            return true;
        }
        
        /// <summary>
        /// 阻止NetworkUnitsManager.OnEvent(ReplyPlaceUnitEvent)删除单位
        /// 在放置状态下，不应该删除单位，即使服务器发送了ReplyPlaceUnitEvent
        /// </summary>
        private static bool OnReplyPlaceUnitEventPrefix(NetworkUnitsManager __instance, Photon.Bolt.ReplyPlaceUnitEvent replyEvent, bool __runOriginal)
        {
            // With classic client placement, the reply is handled by the original. Otherwise every
            // ReplyPlaceUnitEvent is dropped, whatever the game state.
            if (GameRoomModeState.UsesClassicClientPlace)
                return true;
            Debug.LogWarning($"[Caldalin] OnReplyPlaceUnitEventPrefix: 阻止ReplyPlaceUnitEvent删除单位 (UnitInstanceId={replyEvent.UnitInstanceId})");
            __runOriginal = false;
            return false;
        }
        
        /// <summary>
        /// 阻止NetworkUnitsManager.OnEvent(FailedToSpawnUnitEvent)删除单位
        /// 在放置状态下，不应该删除单位，即使服务器发送了FailedToSpawnUnitEvent
        /// </summary>
        private static bool OnFailedToSpawnUnitEventPrefix(NetworkUnitsManager __instance, Photon.Bolt.FailedToSpawnUnitEvent failedEvent, bool __runOriginal)
        {
            // Outside classic client placement, every FailedToSpawnUnitEvent is ignored and the
            // original handler never runs.
            if (GameRoomModeState.UsesClassicClientPlace)
                return true;
            // 在放置状态下，不应该删除单位
            // 因为生成失败的单位可能是通用旗子，应该保留让本地客户端使用
            __runOriginal = false;
            return false; // 完全阻止，不处理 FailedToSpawnUnitEvent
        }
        
        /// <summary>
        /// 阻止客户端发送FailedToSpawnUnitEvent（在放置状态下）
        /// </summary>
        private static bool ClientSendFailedToSpawnUnitEventPrefix()
        {
            // With classic client placement, the client always reports spawn failures. Otherwise a
            // report is suppressed only while in PlacementState.
            if (GameRoomModeState.UsesClassicClientPlace)
                return true;
            try
            {
                var gameStateManager = ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>();
                // The cast to object makes this a plain reference null check rather than any
                // equality overload the type may define.
                if ((object)gameStateManager != null && gameStateManager.GameState == Landfall.TABS.GameState.GameState.PlacementState)
                {
                    // 在放置状态下，不发送FailedToSpawnUnitEvent
                    return false; // 阻止原始方法
                }
            }
            catch
            {
            }
            
            return true;
        }
        
        /// <summary>
        /// 阻止BrushBehaviourBase.Remove删除单位
        /// </summary>
        private static bool BrushRemovePrefix(Unit unit)
        {
            // A null unit skips the original Remove entirely, and nothing is removed.
            if (unit == null) return false;
            
            // 如果单位被Destroy过，调用Remove会出错
            // 我们在Remove调用之前检查单位是否仍然有效
            try
            {
                // Remove only runs if a component named GameObjectEntity can be found on the unit.
                // Any exception from the lookup, such as one from a destroyed object, also skips
                // Remove.
                if (unit.GetComponent("GameObjectEntity") == null)
                    return false;
            }
            catch
            {
                return false;
            }
            
            return true;
        }
        
        /// <summary>
        /// 阻止NetworkUnitsManager.OnEvent(FailedToLinkUnitEvent)删除单位
        /// 在放置状态下，不应该删除单位，即使服务器发送了FailedToLinkUnitEvent
        /// </summary>
        private static bool OnFailedToLinkUnitEventPrefix(NetworkUnitsManager __instance, Photon.Bolt.FailedToLinkUnitEvent failedEvent, bool __runOriginal)
        {
            // This uses the same reflective PlacementState check as OnNetworkUnitDetachedPrefix.
            // Outside PlacementState, or if the check fails, the original handles the link
            // failure.
            if (GameRoomModeState.UsesClassicClientPlace)
                return true;
            try
            {
                // 使用反射获取游戏状态
                var gameStateManagerType = typeof(Landfall.TABS.GameState.GameStateManager);
                var getServiceMethod = typeof(ServiceLocator).GetMethod("GetService", 
                    BindingFlags.Public | BindingFlags.Static);
                
                if (getServiceMethod != null)
                {
                    var genericMethod = getServiceMethod.MakeGenericMethod(gameStateManagerType);
                    object gameStateManager = genericMethod.Invoke(null, null);
                    if (gameStateManager != null)
                    {
                        var gameStateProperty = gameStateManagerType.GetProperty("GameState");
                        if (gameStateProperty != null)
                        {
                            var gameState = gameStateProperty.GetValue(gameStateManager);
                            if (gameState != null && gameState.ToString() == "PlacementState")
                            {
                                // 在放置状态下，阻止删除单位
                                Debug.LogWarning($"[Caldalin] OnFailedToLinkUnitEventPrefix: 在放置状态下阻止删除单位 (UnitInstanceId={failedEvent.UnitInstanceId}, Team={failedEvent.Team})");
                                __runOriginal = false;
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] OnFailedToLinkUnitEventPrefix: 检查游戏状态时出错: {ex.Message}");
            }
            
            return true;
        }
        
        /// <summary>
        /// 阻止PlacementUI.ClearTeam删除单位（客户端）
        /// 在联机模式下，客户端不应该删除蓝方单位
        /// </summary>
        private static bool PlacementUIClearTeamPrefix(PlacementUI __instance, Team team)
        {
            // 只在客户端阻止删除蓝方单位
            if (!BoltNetwork.IsClient || BoltNetwork.IsServer)
            {
                return true; // 服务器或单机模式允许删除
            }
            
            // On a pure client in classic mode, only the local player's own team may be cleared.
            // For example, a Red player calling ClearTeam(Blue) is blocked.
            if (GameRoomModeState.IsClassic)
            {
                return team == PlayerTeamMapping.GetLocalPlayerTeam();
            }
            
            // 如果尝试删除蓝方单位，阻止
            if (team == Team.Blue)
            {
                Debug.LogWarning($"[Caldalin] PlacementUIClearTeamPrefix: 客户端尝试通过 ClearTeam 删除蓝方单位，已拦截 (Team={team})");
                return false; // 阻止删除蓝方单位
            }
            
            return true;
        }
        
        /// <summary>
        /// 阻止PlacementUI.ClearBlue删除单位（客户端）
        /// 在联机模式下，客户端不应该删除蓝方单位
        /// </summary>
        private static bool PlacementUIClearBluePrefix(PlacementUI __instance)
        {
            // 只在客户端阻止删除蓝方单位
            if (!BoltNetwork.IsClient || BoltNetwork.IsServer)
            {
                return true; // 服务器或单机模式允许删除
            }
            
            // In classic, ClearBlue runs only for a client whose mapped team is Blue. In every
            // other mode, a pure client is always blocked.
            if (GameRoomModeState.IsClassic)
                return PlayerTeamMapping.GetLocalPlayerTeam() == Team.Blue;

            Debug.LogWarning($"[Caldalin] PlacementUIClearBluePrefix: 客户端尝试通过 ClearBlue 删除蓝方单位，已拦截");
            return false; // 阻止删除蓝方单位
        }
        
        /// <summary>
        /// 阻止NetworkBattleController.ClearAllUnitsForTeam删除单位（客户端）
        /// 在联机模式下，客户端不应该删除蓝方单位
        /// </summary>
        private static bool ClearAllUnitsForTeamPrefix(NetworkBattleController __instance, Team team)
        {
            // 只在客户端阻止删除蓝方单位
            if (!BoltNetwork.IsClient || BoltNetwork.IsServer)
            {
                return true; // 服务器或单机模式允许删除
            }
            
            // This follows the same rules as PlacementUIClearTeamPrefix: in classic only the local
            // team may be cleared, and in other modes Blue is protected on pure clients.
            if (GameRoomModeState.IsClassic)
            {
                return team == PlayerTeamMapping.GetLocalPlayerTeam();
            }
            
            // 如果尝试删除蓝方单位，阻止
            if (team == Team.Blue)
            {
                Debug.LogWarning($"[Caldalin] ClearAllUnitsForTeamPrefix: 客户端尝试删除蓝方单位，已拦截 (Team={team})");
                return false; // 阻止删除蓝方单位
            }
            
            return true;
        }
        
        /// <summary>
        /// 阻止NetworkBattleController.OnEvent(RemoveAllUnitsEvent)删除单位（服务器端）
        /// 在联机模式下，服务器不应该响应客户端的删除蓝方单位请求
        /// </summary>
        private static bool OnRemoveAllUnitsEventPrefix(NetworkBattleController __instance, Photon.Bolt.RemoveAllUnitsEvent removeAllUnitsEvent, bool __runOriginal)
        {
            // 只在服务器端处理
            if (!BoltNetwork.IsServer)
            {
                // Only the server filters incoming remove-all requests; on a client the original
                // handler runs unchanged.
                return true;
            }
            
            // 检查事件来源
            if (removeAllUnitsEvent.RaisedBy == null)
            {
                // A null RaisedBy means the event came from the host itself, so it is never
                // filtered.
                return true; // 本地事件，允许
            }
            
            // The event carries the team as a number, which is cast back to Team. Both branches
            // below compare against it.
            Team teamToRemove = (Team)removeAllUnitsEvent.Team;
            
            if (GameRoomModeState.IsClassic)
            {
                // In classic, a client may only clear the team it is mapped to. For example, a
                // client mapped to Red asking to clear Blue is ignored.
                Team eventSource = PlayerTeamMapping.GetPlayerTeam(removeAllUnitsEvent.RaisedBy);
                if (teamToRemove != eventSource)
                {
                    __runOriginal = false;
                    return false;
                }
                return true;
            }
            
            // 如果尝试删除蓝方单位，阻止
            if (teamToRemove == Team.Blue)
            {
                Debug.LogWarning($"[Caldalin] OnRemoveAllUnitsEventPrefix: 服务器端拦截客户端删除蓝方单位的请求 (Team={teamToRemove}, RaisedBy={removeAllUnitsEvent.RaisedBy})");
                __runOriginal = false;
                return false; // 阻止服务器响应删除蓝方单位的请求
            }
            
            // 允许删除红方单位
            return true;
        }
        
        /// <summary>
        /// 阻止NetworkBattleController.OnEvent(ReplyToRemoveAllUnitsEvent)删除单位（客户端）
        /// 在联机模式下，客户端不应该处理删除蓝方单位的响应
        /// </summary>
        private static bool OnReplyToRemoveAllUnitsEventPrefix(NetworkBattleController __instance, Photon.Bolt.ReplyToRemoveAllUnitsEvent respondEvent, bool __runOriginal)
        {
            // 只在客户端处理
            if (!BoltNetwork.IsClient || BoltNetwork.IsServer)
            {
                return true;
            }
            
            // The reply's numeric team is cast to Team. Only pure clients reach this point; the
            // server and offline play skip the filter.
            Team teamToRemove = (Team)respondEvent.Team;
            
            if (GameRoomModeState.IsClassic)
            {
                // In classic, the client applies the server's clear only for its own mapped team.
                return teamToRemove == PlayerTeamMapping.GetLocalPlayerTeam();
            }
            
            // 如果尝试删除蓝方单位，阻止
            if (teamToRemove == Team.Blue)
            {
                Debug.LogWarning($"[Caldalin] OnReplyToRemoveAllUnitsEventPrefix: 客户端拦截删除蓝方单位的响应 (Team={teamToRemove})");
                __runOriginal = false;
                return false; // 阻止客户端处理删除蓝方单位的响应
            }
            
            // 允许删除红方单位
            return true;
        }
        
        #endregion
    }
}
