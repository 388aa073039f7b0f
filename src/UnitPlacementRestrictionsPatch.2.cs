/*
 * Installs Harmony prefixes and one transpiler on the game's online-multiplayer placement,
 * removal, unit-possession and wallet code, so that what a player may place, remove or clear
 * depends on the room mode reported by GameRoomModeState. ApplyPatches must run before those game
 * methods are used. Each target is found by reflection and skipped if the lookup fails, so one
 * missing target only drops that one behaviour. In classic and campaign rooms most prefixes defer
 * to the game's own team rules, sandbox and other online rooms drop team, budget and unit-count
 * checks, and plunder blocks brush placement and removal. A second group of prefixes stops a
 * client, or a client's request reaching the server, from clearing the blue team, while the wallet
 * prefixes turn LocalMultiplayerWallet into a running total of placed value unless the room uses
 * the vanilla budget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Bolt;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using Landfall.TABS.Budget.Wallets;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS.WinConditions;
using HarmonyLib;
using TFBGames;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// 移除单位放置限制的 Patch
    /// - 移除队伍限制
    /// - 移除预算限制（客户端可以超过预算放置单位）
    /// - 移除单位数量限制（checkUserPlacementMaxUnits）
    /// </summary>
    internal static class UnitPlacementRestrictionsPatch
    {
        /// <summary>
        /// Set the first time a non-server peer is refused in CanPlayerPlaceUnitsPrefix, so that
        /// log line is written only once; nothing in this class resets it.
        /// </summary>
        private static bool hasLoggedClientCannotPlace;
        private static bool hasLoggedClientCannotRemove;

        /// <summary>
        /// Creates one Harmony instance and patches each target in turn. Every step is independent:
        /// a failed lookup skips only that patch, and the remaining steps still run.
        /// </summary>
        public static void ApplyPatches()
        {
            // A single fixed id groups all of these patches under one owner, which separates them
            // from other patches on the same game methods.
            var harmony = new Harmony("Caldalin.UnitPlacementRestrictions");

            // 1. Patch CanPlayerPlaceUnits - 移除队伍限制
            var canPlaceUnitsMethod = AccessTools.Method(
                typeof(BrushBehaviourOnlineMultiplayer),
                "CanPlayerPlaceUnits",
                new[] { typeof(Team), typeof(bool) });

            // AccessTools.Method returns null when no method matches the name and parameter types;
            // the patch is then skipped and no log line is written.
            if (canPlaceUnitsMethod != null)
            {
                // The prefix is bound by name to a private static method of this class; nameof
                // keeps that reference in step if the method is renamed.
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(CanPlayerPlaceUnitsPrefix));
                harmony.Patch(canPlaceUnitsMethod, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch BrushBehaviourOnlineMultiplayer.CanPlayerPlaceUnits (移除队伍限制)");
            }

            // 2. Patch PlaceUnit - 修复放置逻辑
            var placeUnitMethod = AccessTools.Method(
                typeof(BrushBehaviourOnlineMultiplayer),
                "PlaceUnit");

            // No parameter types are given, so this lookup is by name alone.
            if (placeUnitMethod != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(PlaceUnitPrefix));
                harmony.Patch(placeUnitMethod, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch BrushBehaviourOnlineMultiplayer.PlaceUnit (移除队伍限制)");
            }

            // 3. Patch RemoveUnit - 修复删除逻辑
            var removeUnitMethod = AccessTools.Method(
                typeof(BrushBehaviourOnlineMultiplayer),
                "RemoveUnit");

            if (removeUnitMethod != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(RemoveUnitPrefix));
                harmony.Patch(removeUnitMethod, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch BrushBehaviourOnlineMultiplayer.RemoveUnit (移除队伍限制)");
            }

            // 4. Patch PlaceUnitInternal - 移除预算和单位数量限制
            // 使用protected方法PlaceUnitInternal，量产模式stake已正确传递
            var placeUnitInternalMethod = AccessTools.Method(
                typeof(UnitPlacementBrush),
                "PlaceUnitInternal");

            // PlaceUnitPrefix calls PlaceUnitInternal directly on the server, so this prefix also
            // runs on that path and can still change its flags.
            if (placeUnitInternalMethod != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(PlaceUnitInternalPrefix));
                harmony.Patch(placeUnitInternalMethod, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch UnitPlacementBrush.PlaceUnitInternal (移除预算和单位数量限制)");
            }

            // 5. Patch IsCorrectTeamToEdit - 允许操控敌方单位
            var isCorrectTeamToEditMethod = AccessTools.Method(
                typeof(MultiplayerHelper),
                "IsCorrectTeamToEdit");

            if (isCorrectTeamToEditMethod != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(IsCorrectTeamToEditPrefix));
                harmony.Patch(isCorrectTeamToEditMethod, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch MultiplayerHelper.IsCorrectTeamToEdit (移除队伍限制)");
            }

            // 6. Patch CameraAbilityPossess.FindTargetRig - 允许客户端操控敌方单位
            // 在联机模式下，客户端使用 GetAllowedUnitsForLocalPlayer 而不是 GetTeamUnits
            var findTargetRigMethod = AccessTools.Method(
                typeof(CameraAbilityPossess),
                "FindTargetRig");

            // A transpiler rewrites FindTargetRig's IL once, when the patch is applied, not on
            // every call.
            if (findTargetRigMethod != null)
            {
                var transpiler = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(FindTargetRigTranspiler));
                harmony.Patch(findTargetRigMethod, transpiler: transpiler);
                Debug.Log("[Caldalin] 已Patch CameraAbilityPossess.FindTargetRig (移除操控单位限制)");
            }

            // 7. Patch NetworkUnitsManager.OnNetworkUnitDetached - 阻止单位被删除
            var onNetworkUnitDetachedMethod = AccessTools.Method(
                typeof(NetworkUnitsManager),
                "OnNetworkUnitDetached");

            if (onNetworkUnitDetachedMethod != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(OnNetworkUnitDetachedPrefix));
                harmony.Patch(onNetworkUnitDetachedMethod, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch NetworkUnitsManager.OnNetworkUnitDetached (阻止单位被删除)");
            }

            // 8. Patch ClientSendFailedToSpawnUnitEvent - 阻止在战斗状态下发送删除单位事件
            var clientSendFailedToSpawnUnitEventMethod = AccessTools.Method(
                typeof(NetworkUnitsManager),
                "ClientSendFailedToSpawnUnitEvent");

            // This step and the next write no log line, unlike the others.
            if (clientSendFailedToSpawnUnitEventMethod != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(ClientSendFailedToSpawnUnitEventPrefix));
                harmony.Patch(clientSendFailedToSpawnUnitEventMethod, prefix: prefix);
            }

            // 9. Patch BrushBehaviourBase.Remove - 阻止删除非网络单位
            var brushBehaviourBaseRemoveMethod = AccessTools.Method(
                typeof(BrushBehaviourBase),
                "Remove",
                new[] { typeof(Unit), typeof(Team) });

            // The Unit and Team parameter types select this exact Remove overload.
            if (brushBehaviourBaseRemoveMethod != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(BrushRemovePrefix));
                harmony.Patch(brushBehaviourBaseRemoveMethod, prefix: prefix);
            }

            // 10. Patch NetworkUnitsManager.OnEvent(FailedToLinkUnitEvent) - 在放置状态下阻止删除单位
            var onFailedToLinkUnitEventMethod = AccessTools.Method(
                typeof(NetworkUnitsManager),
                "OnEvent",
                new[] { typeof(Photon.Bolt.FailedToLinkUnitEvent) });

            // OnEvent is overloaded once per event type, so the parameter type picks the
            // FailedToLinkUnitEvent handler.
            if (onFailedToLinkUnitEventMethod != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(OnFailedToLinkUnitEventPrefix));
                harmony.Patch(onFailedToLinkUnitEventMethod, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch NetworkUnitsManager.OnEvent(FailedToLinkUnitEvent) (阻止单位被删除)");
            }

            // 11. Patch PlacementUI.ClearTeam - 阻止客户端删除蓝方单位
            var placementUIType = typeof(PlacementUI);
            // The Team parameter narrows the lookup to the ClearTeam overload that takes a team.
            var clearTeamMethod = AccessTools.Method(placementUIType, "ClearTeam", new[] { typeof(Team) });

            if (clearTeamMethod != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(PlacementUIClearTeamPrefix));
                harmony.Patch(clearTeamMethod, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch PlacementUI.ClearTeam (阻止客户端删除蓝方单位)");
            }

            // 12. Patch PlacementUI.ClearBlue - 阻止客户端删除蓝方单位
            var clearBlueMethod = AccessTools.Method(placementUIType, "ClearBlue");

            if (clearBlueMethod != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(PlacementUIClearBluePrefix));
                harmony.Patch(clearBlueMethod, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch PlacementUI.ClearBlue (阻止客户端删除蓝方单位)");
            }

            // 13. Patch NetworkBattleController.ClearAllUnitsForTeam - 阻止客户端删除蓝方单位
            var clearAllUnitsForTeamMethod = AccessTools.Method(
                typeof(NetworkBattleController),
                "ClearAllUnitsForTeam",
                new[] { typeof(Team) });

            if (clearAllUnitsForTeamMethod != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(ClearAllUnitsForTeamPrefix));
                harmony.Patch(clearAllUnitsForTeamMethod, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch NetworkBattleController.ClearAllUnitsForTeam (阻止客户端删除蓝方单位)");
            }

            // 14. Patch NetworkBattleController.OnEvent(RemoveAllUnitsEvent) - 服务器端拦截
            // 关键修复：客户端直接设 EntityOwner 时，会触发 NetworkBattleController.OnRemoveAllUnitsEvent
            // 如果这个事件到达服务器，服务器会执行 ClearAllUnitsForTeam，导致 BLUE 单位被移除
            var onRemoveAllUnitsEventMethod = AccessTools.Method(
                typeof(NetworkBattleController),
                "OnEvent",
                new[] { typeof(Photon.Bolt.RemoveAllUnitsEvent) });

            // The RemoveAllUnitsEvent parameter type selects the server-side handler among
            // NetworkBattleController's OnEvent overloads.
            if (onRemoveAllUnitsEventMethod != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(OnRemoveAllUnitsEventPrefix));
                harmony.Patch(onRemoveAllUnitsEventMethod, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch NetworkBattleController.OnEvent(RemoveAllUnitsEvent) (服务器端拦截客户端删除蓝方单位)");
            }

            // 15. Patch NetworkBattleController.OnEvent(ReplyToRemoveAllUnitsEvent) - 客户端拦截
            // 备份方案：如果 RemoveAllUnitsEvent 到达服务器，服务器会回复 ReplyToRemoveAllUnitsEvent
            // 客户端收到后会删除蓝方单位
            var onReplyToRemoveAllUnitsEventMethod = AccessTools.Method(
                typeof(NetworkBattleController),
                "OnEvent",
                new[] { typeof(Photon.Bolt.ReplyToRemoveAllUnitsEvent) });

            // Same selection by parameter type, this time for the reply event that a client
            // handles.
            if (onReplyToRemoveAllUnitsEventMethod != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(OnReplyToRemoveAllUnitsEventPrefix));
                harmony.Patch(onReplyToRemoveAllUnitsEventMethod, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch NetworkBattleController.OnEvent(ReplyToRemoveAllUnitsEvent) (客户端拦截删除蓝方单位响应)");
            }

            // 16. Patch LocalMultiplayerWallet - 允许联机模式下无限金币 + UI显示已放置单位总价值
            PatchUnlimitedGoldWallet(harmony);

            // Logged even when some lookups failed, because a failed lookup never stops the
            // sequence.
            Debug.Log("[Caldalin] UnitPlacementRestrictionsPatch 补丁应用完成");
        }

        /// <summary>
        /// Patches seven LocalMultiplayerWallet members. Outside vanilla-budget rooms, together
        /// they make budget start at zero, grow as units are bought and shrink as they are
        /// refunded, so the wallet shows total value placed instead of money left.
        /// </summary>
        private static void PatchUnlimitedGoldWallet(Harmony harmony)
        {
            var canAffordMethod = AccessTools.Method(typeof(LocalMultiplayerWallet), "CanAfford");
            if (canAffordMethod != null)
            {
                harmony.Patch(canAffordMethod, prefix: new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(WalletCanAffordPrefix)));
            }

            var spendAmountMethod = AccessTools.Method(typeof(LocalMultiplayerWallet), "SpendAmount");
            if (spendAmountMethod != null)
            {
                harmony.Patch(spendAmountMethod, prefix: new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(WalletSpendAmountPrefix)));
            }

            var returnAmountMethod = AccessTools.Method(typeof(LocalMultiplayerWallet), "ReturnAmount");
            if (returnAmountMethod != null)
            {
                harmony.Patch(returnAmountMethod, prefix: new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(WalletReturnAmountPrefix)));
            }

            var setBudgetMethod = AccessTools.Method(typeof(LocalMultiplayerWallet), "SetBudget");
            if (setBudgetMethod != null)
            {
                harmony.Patch(setBudgetMethod, prefix: new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(WalletSetBudgetPrefix)));
            }

            var getMaxBudgetMethod = AccessTools.Method(typeof(LocalMultiplayerWallet), "GetMaxBudget");
            if (getMaxBudgetMethod != null)
            {
                harmony.Patch(getMaxBudgetMethod, prefix: new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(WalletGetMaxBudgetPrefix)));
            }

            var resetBudgetMethod = AccessTools.Method(typeof(LocalMultiplayerWallet), "ResetBudget");
            if (resetBudgetMethod != null)
            {
                harmony.Patch(resetBudgetMethod, prefix: new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(WalletResetBudgetPrefix)));
            }

            var isInfiniteMethod = AccessTools.Method(typeof(LocalMultiplayerWallet), "IsInfinite");
            if (isInfiniteMethod != null)
            {
                harmony.Patch(isInfiniteMethod, prefix: new HarmonyMethod(typeof(UnitPlacementRestrictionsPatch), nameof(WalletIsInfinitePrefix)));
            }

            Debug.Log("[Caldalin] 已Patch LocalMultiplayerWallet (联机默认无限金币，UI显示已放置总价值)");
        }

        /// <summary>
        /// Setting __result and returning false skips the original CanAfford. In campaign rooms,
        /// the blue wallet, or any wallet whose originalBudget is 0, can afford anything; other
        /// campaign wallets use the game's own check.
        /// </summary>
        private static bool WalletCanAffordPrefix(LocalMultiplayerWallet __instance, int value, ref bool __result)
        {
            if (GameRoomModeState.IsCampaign)
            {
                if (__instance.m_team == Team.Blue || __instance.originalBudget == 0)
                {
                    __result = true;
                    return false;
                }

                return true;
            }

            // Vanilla-budget rooms keep the game's affordability rule.
            if (GameRoomModeState.UsesVanillaBudget)
            {
                return true;
            }

            // Any other room answers "affordable" for every amount, so the budget never blocks a
            // purchase.
            __result = true;
            return false;
        }

        private static bool WalletSpendAmountPrefix(LocalMultiplayerWallet __instance, int value)
        {
            if (GameRoomModeState.UsesVanillaBudget)
            {
                return true;
            }

            // Spending adds instead of subtracting. For example, buying a 300-cost unit on a fresh
            // wallet moves budget from 0 to 300, and a second 200-cost unit moves it to 500.
            __instance.budget += value;
            return false;
        }

        private static bool WalletReturnAmountPrefix(LocalMultiplayerWallet __instance, int value)
        {
            if (GameRoomModeState.UsesVanillaBudget)
            {
                return true;
            }

            // A refund subtracts the same amount, so removing the 200-cost unit above takes 500
            // back to 300; the total does not depend on the order of placing and removing.
            __instance.budget -= value;
            return false;
        }

        /// <summary>
        /// Whatever value the caller meant to set is ignored, because this prefix takes no such
        /// parameter; both fields are zeroed so the running total starts from nothing.
        /// </summary>
        private static bool WalletSetBudgetPrefix(LocalMultiplayerWallet __instance)
        {
            if (GameRoomModeState.UsesVanillaBudget)
            {
                return true;
            }

            __instance.budget = 0;
            __instance.originalBudget = 0;
            return false;
        }

        /// <summary>
        /// Outside vanilla-budget rooms the maximum reported is always 0.
        /// </summary>
        private static bool WalletGetMaxBudgetPrefix(ref int __result)
        {
            if (GameRoomModeState.UsesVanillaBudget)
            {
                return true;
            }

            __result = 0;
            return false;
        }

        /// <summary>
        /// A reset behaves the same way as SetBudget: both fields go back to 0.
        /// </summary>
        private static bool WalletResetBudgetPrefix(LocalMultiplayerWallet __instance)
        {
            if (GameRoomModeState.UsesVanillaBudget)
            {
                return true;
            }

            __instance.budget = 0;
            __instance.originalBudget = 0;
            return false;
        }

        /// <summary>
        /// Always returns false, so the original IsInfinite never runs. In campaign, a wallet is
        /// infinite exactly when originalBudget is 0, which matches the CanAfford rule above;
        /// elsewhere it is infinite whenever the vanilla budget is off.
        /// </summary>
        private static bool WalletIsInfinitePrefix(LocalMultiplayerWallet __instance, ref bool __result)
        {
            if (GameRoomModeState.IsCampaign)
            {
                __result = __instance.originalBudget == 0;
                return false;
            }

            __result = !GameRoomModeState.UsesVanillaBudget;
            return false;
        }

        #region Patch Implementations

        /// <summary>
        /// CanPlayerPlaceUnits Prefix - 移除队伍限制
        /// 客户端不能直接放置单位（由服务器判断）
        /// </summary>
        private static bool CanPlayerPlaceUnitsPrefix(BrushBehaviourOnlineMultiplayer __instance, Team team, bool forRemotePlayer, ref bool __result, ref bool __runOriginal)
        {
            // 经典联机：蓝方阵营放置（服务器也可作为蓝方客户端）
            if (GameRoomModeState.IsClassic || GameRoomModeState.IsCampaign)
            {
                // When the server checks a remote player's placement in a classic or campaign
                // room, it accepts without a team check; the local-team check below applies only
                // to the peer's own placements.
                if (forRemotePlayer && BoltNetwork.IsServer)
                {
                    __result = true;
                    __runOriginal = false;
                    return false;
                }

                // Otherwise only the local player's own team, as given by PlayerTeamMapping, is
                // placeable. For example, a local blue player gets false when placing for red.
                if (team != PlayerTeamMapping.GetLocalPlayerTeam())
                {
                    __result = false;
                    __runOriginal = false;
                    return false;
                }

                // The budget and game-phase checks of the original are not made here in these
                // modes.
                __result = true;
                __runOriginal = false;
                return false;
            }

            // A sandbox peer that is a client but not the host uses the same own-team rule.
            if (GameRoomModeState.IsSandbox &&
                BoltNetwork.IsClient && !BoltNetwork.IsServer)
            {
                __result = team == PlayerTeamMapping.GetLocalPlayerTeam();
                __runOriginal = false;
                return false;
            }

            // Any other peer that is not the server, such as a client in a non-sandbox online
            // room, is always refused here.
            if (!BoltNetwork.IsServer)
            {
                // The refusal repeats on every call, but it is logged only the first time.
                if (!hasLoggedClientCannotPlace)
                {
                    Debug.Log("[Caldalin] CanPlayerPlaceUnitsPrefix: 客户端不能放置单位（此警告只显示一次）");
                    hasLoggedClientCannotPlace = true;
                }

                __result = false;
                __runOriginal = false;
                return false;
            }

            // 服务器端执行权威判断
            if (IsTeamReady(team))
            {
                // Once a team has marked itself ready, the server refuses further placement for
                // that team.
                __result = false;
                __runOriginal = false;
                return false;
            }

            // 服务器: 移除 hasBudget 检查 - 允许超预算
            // 服务器: 移除 IsGameStarted && isWarmup 检查 - 允许战斗中放置

            __result = true;
            // With no budget or warmup check, the server allows placement both above budget and
            // during battle.
            __runOriginal = false;
            return false;
        }

        /// <summary>
        /// Any exception, or a missing NetworkBattleController, counts as "not ready", so placement
        /// stays open in those cases.
        /// </summary>
        private static bool IsTeamReady(Team team)
        {
            try
            {
                var ctrl = ServiceLocator.GetService<NetworkBattleController>();
                return ctrl != null && ctrl.IsPlayerReady(team);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// PlaceUnit Prefix - 修复放置逻辑
        /// </summary>
        private static bool PlaceUnitPrefix(BrushBehaviourOnlineMultiplayer __instance, UnitBlueprint blueprint, Team team, Vector3 worldPosition, Quaternion rotation, bool isCampaignUnit, bool forRemotePlayer, int martianInstanceId)
        {
            // Returning false skips the original, so brush placement does nothing in plunder
            // rooms.
            if (GameRoomModeState.IsPlunder)
            {
                return false;
            }

            // Classic and campaign rooms run the game's PlaceUnit unchanged.
            if (GameRoomModeState.IsClassic || GameRoomModeState.IsCampaign)
            {
                return true;
            }

            // 客户端逻辑于 PlaceUnitInternal 内全权接管，不再走服务器传话筒
            if (!BoltNetwork.IsServer)
            {
                // On non-server peers, the original runs only in sandbox rooms; in other online
                // rooms a client's PlaceUnit call is dropped.
                return GameRoomModeState.IsSandbox;
            }

            // 服务器: 跳过队伍检查！直接放置
            // 服务端既然成功收到请求，必然说明时机正确，武断放下。

            if (__instance.m_unitPlacementBrush == null)
            {
                // Without a brush to call into, the server falls back to the original PlaceUnit.
                return true;
            }

            // 使用embedded的UnitPlacementBrush方法破除CheckUserPlacementMaxUnits和任何异常文本
            __instance.m_unitPlacementBrush.PlaceUnitInternal(
                blueprint,
                team,
                worldPosition,
                rotation,
                true,
                (RuntimeReference)null,
                true,
                false,
                false,
                martianInstanceId
            );

            // The direct call above passes costsBudget true and checkUserPlacementMaxUnits false,
            // and hands martianInstanceId on so a specific request can be rejected. Because
            // PlaceUnitInternal is patched, PlaceUnitInternalPrefix still runs on it. Skipping the
            // original PlaceUnit avoids placing the unit twice.
            return false;
        }

        /// <summary>
        /// RemoveUnit Prefix - 修复删除逻辑
        /// </summary>
        private static bool RemoveUnitPrefix(BrushBehaviourOnlineMultiplayer __instance, ref Unit unit, bool forRemotePlayer)
        {
            // Because unit is passed by ref, replacing it with its root placement unit also
            // changes what the original RemoveUnit receives. Removing any sub-part of a placed
            // unit therefore removes the whole unit, in every mode that lets the original run.
            if (unit != null)
            {
                // 将子单位向上溯源到根单位
                unit = UnitPlacementSync.GetRootPlacementUnit(unit);
            }

            // Removal through the brush is blocked in plunder rooms, just like placement.
            if (GameRoomModeState.IsPlunder)
            {
                return false;
            }

            // Classic and campaign rooms use the game's own removal and team rules.
            if (GameRoomModeState.IsClassic || GameRoomModeState.IsCampaign)
            {
                return true;
            }

            // 服务器: 直接删除
            if (!BoltNetwork.IsServer)
            {
                // Clients in other online rooms run the original RemoveUnit.
                return true;
            }

            // A null unit, and a missing brush below, fall back to the original.
            if (unit == null)
            {
                return true;
            }

            if (__instance.m_unitPlacementBrush == null)
            {
                return true;
            }

            // 服务器直接删除
            __instance.m_unitPlacementBrush.RemoveUnitInternal(unit, unit.Team);

            // The removal above uses unit.Team rather than a team taken from the caller, so the
            // server removes the unit from whichever side owns it.
            return false;
        }

        /// <summary>
        /// PlaceUnitInternal Prefix - 移除预算和单位数量限制 或者 客户端发包拦截
        /// </summary>
        private static bool PlaceUnitInternalPrefix(
            UnitPlacementBrush __instance,
            UnitBlueprint blueprint,
            Team team,
            Vector3 position,
            Quaternion rotation,
            bool addToLayout,
            object runtimeReference,
            ref bool costsBudget,
            bool campaignUnit,
            ref bool checkUserPlacementMaxUnits,
            int martianInstanceId,
            ref bool __runOriginal)
        {
            // When Bolt is not running, or in classic rooms, placement keeps every original limit.
            if (!BoltNetwork.IsRunning || GameRoomModeState.IsClassic)
            {
                return true;
            }

            if (GameRoomModeState.IsCampaign)
            {
                // A campaign client that is not the host does not place a non-campaign unit
                // locally. It sends a request through UnitPlacementSync and skips the original;
                // the server then handles the request through this same prefix.
                if (BoltNetwork.IsClient && !BoltNetwork.IsServer && !campaignUnit)
                {
                    UnitPlacementSync.SendClientPlaceRequest(blueprint, team, position, rotation, campaignUnit);
                    __runOriginal = false;
                    return false;
                }

                // Campaign units, and every blue unit, cost nothing from the budget.
                if (campaignUnit || team == Team.Blue)
                {
                    costsBudget = false;
                }

                // A unit not allowed on the bound campaign level is refused. If the server is
                // handling a remote request (nonzero martianInstanceId), it also sends a
                // rejection; an id of 0 gets no reply.
                if (!campaignUnit && blueprint != null && !CampaignModeSystem.IsUnitAllowedOnBoundLevel(blueprint))
                {
                    if (BoltNetwork.IsServer && martianInstanceId != 0)
                    {
                        UnitPlacementSync.RejectClientPlaceRequest(martianInstanceId);
                    }

                    __runOriginal = false;
                    return false;
                }

                // Campaign placement keeps budget costs for non-blue teams but drops the
                // per-player unit-count limit.
                checkUserPlacementMaxUnits = false;
                return true;
            }

            if (GameRoomModeState.IsPlunder)
            {
                // Plunder placement through this path is free and unlimited.
                costsBudget = false;
                checkUserPlacementMaxUnits = false;
                return true;
            }

            try
            {
                // The null-conditional makes a missing service produce null, which fails the type
                // test and leaves the flags unchanged.
                var gameMode = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
                if (gameMode is OnlineMultiplayerGameMode)
                {
                    // costsBudget is forced on even if the caller passed false. With the wallet
                    // prefixes active, the cost is then added to the running total instead of
                    // limiting placement.
                    costsBudget = true;
                    checkUserPlacementMaxUnits = false;
                }
            }
            catch (Exception ex)
            {
                // On an exception the warning is logged and the original still runs, with the
                // flags as the caller passed them.
                UnityEngine.Debug.LogWarning($"[Caldalin] PlaceUnitInternalPrefix: 检查游戏模式时出错: {ex.Message}");
            }

            return true;
        }

        /// <summary>
        /// IsCorrectTeamToEdit Prefix - 允许操控敌方单位
        /// 经典/战役联机只允许本人队伍，其余联机模式始终返回 true
        /// </summary>
        private static bool IsCorrectTeamToEditPrefix(Team team, bool forRemotePlayer, Team serverTeam, Team clientTeam, ref bool __result, ref bool __runOriginal)
        {
            // Offline play keeps the original IsCorrectTeamToEdit.
            if (!BoltNetwork.IsRunning)
            {
                return true;
            }

            if (GameRoomModeState.IsClassic || GameRoomModeState.IsCampaign)
            {
                // Classic and campaign rooms allow editing only the local player's team; for
                // example, a red local player gets false for blue.
                __result = team == PlayerTeamMapping.GetLocalPlayerTeam();
                __runOriginal = false;
                return false;
            }

            // 联机模式下不需要检查队伍，始终返回 true
            __result = true;
            // Every other online room reports true for any team, including the enemy's.
            __runOriginal = false;
            return false;
        }

        /// <summary>
        /// FindTargetRig Transpiler - 替换操控单位列表
        /// 在联机模式下，将 GetTeamUnits 调用替换为 GetAllowedUnitsForLocalPlayer
        /// </summary>
        private static IEnumerable<CodeInstruction> FindTargetRigTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // The instructions are copied into a list so entries can be replaced and removed while
            // scanning.
            var codes = new List<CodeInstruction>(instructions);
            
            // 获取 PlayerTeamMapping.GetAllowedUnitsForLocalPlayer 方法
            var getAllowedUnitsMethod = AccessTools.Method(typeof(PlayerTeamMapping), "GetAllowedUnitsForLocalPlayer");
            
            // 查找 GetTeamUnits 调用
            for (int i = 0; i < codes.Count; i++)
            {
                // Only callvirt instructions are inspected, since GetTeamUnits is an instance
                // method called on a TeamSystem.
                var code = codes[i];
                
                // 查找调用 GetTeamUnits 的指令
                if (code.opcode == System.Reflection.Emit.OpCodes.Callvirt)
                {
                    // An operand that is not a MethodInfo becomes null and is ignored.
                    var method = code.operand as System.Reflection.MethodInfo;
                    if (method != null && 
                        method.Name == "GetTeamUnits" && 
                        method.DeclaringType == typeof(Landfall.TABS.AI.Systems.TeamSystem))
                    {
                        // 检查前面是否有加载 OnlineMultiplayerGameMode 的代码
                        bool foundOnlineMultiplayerContext = false;
                        // Scans up to 15 instructions before the call, starting no earlier than
                        // index 0. For example, a call at index 10 scans indices 0 to 9. Any
                        // instruction or operand whose text mentions OnlineMultiplayer marks the
                        // call as part of the online branch.
                        for (int j = Math.Max(0, i - 15); j < i; j++)
                        {
                            var prevCode = codes[j];
                            // 查找类型为 OnlineMultiplayerGameMode 的操作数
                            if (prevCode.ToString().Contains("OnlineMultiplayer") || 
                                (prevCode.operand != null && prevCode.operand.ToString().Contains("OnlineMultiplayer")))
                            {
                                foundOnlineMultiplayerContext = true;
                                break;
                            }
                        }
                        
                        // Calls that are not in the online branch are left unchanged.
                        if (foundOnlineMultiplayerContext)
                        {
                            // 替换为调用 GetAllowedUnitsForLocalPlayer
                            codes[i] = new CodeInstruction(System.Reflection.Emit.OpCodes.Call, getAllowedUnitsMethod);
                            
                            // 移除前面的 ldfld TeamSystem 指令（如果存在）
                            if (i > 0 && codes[i - 1].opcode == System.Reflection.Emit.OpCodes.Ldfld)
                            {
                                // A static call needs no TeamSystem instance, so the ldfld just
                                // before it is removed. The i-- keeps the loop index on the
                                // rewritten call, which has shifted down by one, so the next
                                // iteration starts at the instruction after it.
                                codes.RemoveAt(i - 1);
                                i--;
                            }
                            
                            UnityEngine.Debug.Log("[Caldalin] FindTargetRigTranspiler: 已替换 GetTeamUnits 为 GetAllowedUnitsForLocalPlayer");
                        }
                    }
                }
            }
            
            // If no call matches, the IL is returned unchanged.
            return codes;
        }

        /// <summary>
        /// OnNetworkUnitDetached Prefix - 阻止单位被删除
        /// 在联机模式下，当 NetworkUnit 被 detached 时，可能被误判为可以删除
        /// 这会在放置状态下阻止单位被删除
        /// </summary>
        private static bool OnNetworkUnitDetachedPrefix(NetworkUnit networkUnit)
        {
            // On a client, a unit whose entity is owned by another peer is detached normally in
            // every state.
            if (BoltNetwork.IsClient && networkUnit?.entity != null && !networkUnit.entity.IsOwner)
            {
                return true;
            }

            // 检查游戏状态
            if (ServiceLocator.GetService<GameStateManager>()?.GameState == GameState.PlacementState)
            {
                // 在放置状态下，阻止删除单位
                // 任何 detach 操作都可能是误判，应该阻止
                UnityEngine.Debug.LogWarning($"[Caldalin] OnNetworkUnitDetachedPrefix: 在放置状态下阻止删除单位 (NetworkId={networkUnit?.entity?.NetworkId})");
                // During placement the original detach handler is skipped, so the unit stays on
                // the field. A null networkUnit reaches this check too, and only appears as an
                // empty id in the log.
                return false;
            }

            // 战斗状态下允许正常处理
            return true;
        }

        #endregion

        /// <summary>
        /// Rooms that use classic client placement keep the original. In other rooms, the client's
        /// failed-to-spawn event is suppressed only during battle; outside battle it is still sent.
        /// </summary>
        private static bool ClientSendFailedToSpawnUnitEventPrefix()
        {
            if (GameRoomModeState.UsesClassicClientPlace)
            {
                return true;
            }

            try
            {
                var gsm = ServiceLocator.GetService<GameStateManager>();
                if (gsm != null && gsm.GameState == GameState.BattleState)
                {
                    return false;
                }
            }
            catch { }
            return true;
        }

        private static bool BrushRemovePrefix(Unit unit)
        {
            // The original Remove runs only for a non-null unit that has a GameObjectEntity
            // component; any other unit is skipped without being removed.
            return unit != null && unit.GetComponent<Unity.Entities.GameObjectEntity>() != null;
        }

        private static bool OnFailedToLinkUnitEventPrefix()
        {
            // With no GameStateManager the event is handled normally; during placement it is
            // dropped, so a failed link cannot delete the unit.
            var gsm = ServiceLocator.GetService<GameStateManager>();
            if (gsm == null)
            {
                return true;
            }
            return gsm.GameState != GameState.PlacementState;
        }

        #region Team Protection PlacementUI/NetworkBattleController Patches

        /// <summary>
        /// The host and offline play are unaffected. A classic client may clear only its own team.
        /// Clients in other rooms may clear any team except blue.
        /// </summary>
        private static bool PlacementUIClearTeamPrefix(PlacementUI __instance, Team team)
        {
            if (!BoltNetwork.IsClient || BoltNetwork.IsServer)
                return true;

            if (GameRoomModeState.IsClassic)
            {
                return team == PlayerTeamMapping.GetLocalPlayerTeam();
            }

            if (team == Team.Blue)
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] PlacementUIClearTeamPrefix: 客户端尝试通过 ClearTeam 删除蓝方单位，已拦截 (Team={team})");
                return false;
            }

            return true;
        }

        /// <summary>
        /// ClearBlue clears only blue, so a classic client may call it only when its local team is
        /// blue. In every other room, a client is always blocked.
        /// </summary>
        private static bool PlacementUIClearBluePrefix(PlacementUI __instance)
        {
            if (!BoltNetwork.IsClient || BoltNetwork.IsServer)
                return true;

            if (GameRoomModeState.IsClassic)
            {
                return PlayerTeamMapping.GetLocalPlayerTeam() == Team.Blue;
            }

            UnityEngine.Debug.LogWarning($"[Caldalin] PlacementUIClearBluePrefix: 客户端尝试通过 ClearBlue 删除蓝方单位，已拦截");
            return false;
        }

        /// <summary>
        /// Uses the same rule as PlacementUIClearTeamPrefix, applied at the controller, so a clear
        /// that bypasses the UI is still filtered.
        /// </summary>
        private static bool ClearAllUnitsForTeamPrefix(NetworkBattleController __instance, Team team)
        {
            if (!BoltNetwork.IsClient || BoltNetwork.IsServer)
                return true;

            if (GameRoomModeState.IsClassic)
            {
                return team == PlayerTeamMapping.GetLocalPlayerTeam();
            }

            if (team == Team.Blue)
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] ClearAllUnitsForTeamPrefix: 客户端尝试删除蓝方单位，已拦截 (Team={team})");
                return false;
            }

            return true;
        }

        private static bool OnRemoveAllUnitsEventPrefix(NetworkBattleController __instance, Photon.Bolt.RemoveAllUnitsEvent removeAllUnitsEvent, ref bool __runOriginal)
        {
            // Only the server filters this event; on a client the handler runs unchanged.
            if (!BoltNetwork.IsServer)
                return true;

            // An event with no RaisedBy connection did not come from a remote peer, so the server
            // lets it through.
            if (removeAllUnitsEvent.RaisedBy == null)
                return true;

            // The event carries the team as a number, which is cast back to Team.
            Team requestedTeam = (Team)removeAllUnitsEvent.Team;

            if (GameRoomModeState.IsClassic)
            {
                // In classic rooms a sender may clear only its own team. For example, a red sender
                // asking to clear blue is ignored.
                Team raiserTeam = PlayerTeamMapping.GetPlayerTeam(removeAllUnitsEvent.RaisedBy);
                if (requestedTeam != raiserTeam)
                {
                    __runOriginal = false;
                    return false;
                }
                return true;
            }

            // In other rooms any remote request to clear blue is dropped; requests for other teams
            // run normally.
            if (requestedTeam == Team.Blue)
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] OnRemoveAllUnitsEventPrefix: 服务器端拦截客户端删除蓝方单位的请求 (Team={requestedTeam}, RaisedBy={removeAllUnitsEvent.RaisedBy})");
                __runOriginal = false;
                return false;
            }

            return true;
        }

        private static bool OnReplyToRemoveAllUnitsEventPrefix(NetworkBattleController __instance, Photon.Bolt.ReplyToRemoveAllUnitsEvent respondEvent, ref bool __runOriginal)
        {
            // This reply is filtered only on a client that is not the host.
            if (!BoltNetwork.IsClient || BoltNetwork.IsServer)
                return true;

            Team requestedTeam = (Team)respondEvent.Team;

            if (GameRoomModeState.IsClassic)
            {
                // A classic client applies a clear reply only for its own team.
                return requestedTeam == PlayerTeamMapping.GetLocalPlayerTeam();
            }

            // In other rooms a reply telling the client to clear blue is ignored, so blue units
            // remain on that client even if the server answered the request.
            if (requestedTeam == Team.Blue)
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] OnReplyToRemoveAllUnitsEventPrefix: 客户端拦截删除蓝方单位的响应 (Team={requestedTeam})");
                __runOriginal = false;
                return false;
            }

            return true;
        }

        #endregion
    }
}
