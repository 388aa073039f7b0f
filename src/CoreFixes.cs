/*
 * Installs one set of Harmony patches that change the game's team, budget, win and room handling.
 * A transpiler rewrites NetworkService.Connected to keep the room open. A finalizer on every
 * concrete method of the battle UI manager swallows only IndexOutOfRangeException. A budget
 * postfix resets every team other than Red and Blue. A null team-unit list is replaced with an
 * empty one. On the host, a first-priority prefix decides last-team-standing wins itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Landfall.TABS;
using Landfall.TABS.WinConditions;
using Photon.Bolt;
using HarmonyLib;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// 远程对局 bug 修复：
    /// 1. ResetBudgetAll 之后为两支默认队伍以外的队伍也重置预算。
    /// 2. TeamSystem.GetWinConditionTeamUnits() 返回 null 时换成空列表。
    /// 3. 主机上 LastTeamStandingWinCondition.OnUnitDied 由本补丁接管：若只剩一支队伍有存活单位，判其获胜。
    /// 4. 连接建立后保持房间开放；ProjectMarsBattleUserUIManager 中的 IndexOutOfRangeException 被忽略。
    /// </summary>
    internal static class CoreFixes
    {
        /// <summary>
        /// 应用全部修复补丁。
        /// </summary>
        public static void ApplyPatches()
        {
            Harmony harmony = new Harmony("Caldalin.CoreFixes");

            // ---- 连接后保持房间开放 ----
            var connected = AccessTools.Method(typeof(TFBGames.NetworkService), nameof(TFBGames.NetworkService.Connected),
                new[] { typeof(Photon.Bolt.BoltConnection) });
            if (connected != null)
                harmony.Patch(connected, transpiler: new HarmonyMethod(typeof(CoreFixes), nameof(KeepRoomOpenTranspiler)));

            // ---- 战斗 UI 管理器：只吞 IndexOutOfRangeException ----
            var tfbUiManager = typeof(TFBGames.ProjectMarsBattleUserUIManager);
            var tfbFinalizer = new HarmonyMethod(typeof(CoreFixes), nameof(IgnoreTeamIndexOutOfRange));
            // Every declared method that is neither abstract nor generic gets the same finalizer.
            foreach (var m in AccessTools.GetDeclaredMethods(tfbUiManager).OfType<MethodInfo>())
            {
                if (m.IsAbstract || m.ContainsGenericParameters) continue;
                harmony.Patch(m, finalizer: tfbFinalizer);
            }

            // ---- 预算 ----
            var resetBudgetAll = AccessTools.Method(typeof(Landfall.TABS.Budget.BattleBudget), "ResetBudgetAll");
            harmony.Patch(resetBudgetAll, postfix: new HarmonyMethod(typeof(CoreFixes), nameof(ResetExtraTeamBudgets)));

            // ---- 胜利条件 ----
            var getUnits = AccessTools.Method(typeof(Landfall.TABS.AI.Systems.TeamSystem), nameof(Landfall.TABS.AI.Systems.TeamSystem.GetWinConditionTeamUnits));
            harmony.Patch(getUnits, postfix: new HarmonyMethod(typeof(CoreFixes), nameof(NeverNullTeamUnits)));

            var lastTeam = AccessTools.Method(typeof(LastTeamStandingWinCondition), nameof(LastTeamStandingWinCondition.OnUnitDied));
            harmony.Patch(lastTeam, prefix: new HarmonyMethod(typeof(CoreFixes), nameof(LastTeamStandingPrefix)) { priority = Priority.First });

            Debug.Log("[Caldalin] CoreFixes 补丁应用完成");
        }

        // ----- 实现 -----

        private static void ResetExtraTeamBudgets(Landfall.TABS.Budget.BattleBudget __instance)
        {
            // The loop runs over a copy of the keys, so changes to m_teamBudgets inside
            // ResetBudget do not affect it.
            foreach (Team team in __instance.m_teamBudgets.Keys.ToList())
            {
                if (team == Team.Red || team == Team.Blue) continue;
                __instance.ResetBudget(team);
            }
        }

        // 返回 null 时换成共享的空列表
        private static readonly List<Unit> NoUnits = new List<Unit>();
        /// <summary>
        /// Every null result is replaced with the same list instance, emptied first.
        /// </summary>
        private static void NeverNullTeamUnits(ref List<Unit> __result)
        {
            if (__result == null) { NoUnits.Clear(); __result = NoUnits; }
        }

        // 只忽略 IndexOutOfRangeException，其它异常照常抛出
        private static Exception IgnoreTeamIndexOutOfRange(Exception __exception)
        {
            // A finalizer that returns null suppresses the exception, and the caller then receives
            // the method's default result.
            return __exception is IndexOutOfRangeException ? null : __exception;
        }

        /// <summary>
        /// 把 Connected 中紧接在 set_IsOpen 调用前的 false 常量改成 true，使房间保持开放。
        /// </summary>
        private static IEnumerable<CodeInstruction> KeepRoomOpenTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            // Starts at 1 because each call is checked against the instruction before it. Example:
            // ldc.i4.0 followed by callvirt set_IsOpen becomes ldc.i4.1. Every such pair in the
            // method is changed.
            for (int i = 1; i < list.Count; i++)
            {
                if (list[i].opcode != OpCodes.Callvirt && list[i].opcode != OpCodes.Call) continue;
                MethodInfo method = list[i].operand as MethodInfo;
                if (method != null && method.Name == "set_IsOpen" &&
                    list[i - 1].opcode == OpCodes.Ldc_I4_0)
                    list[i - 1].opcode = OpCodes.Ldc_I4_1;
            }
            return list;
        }

        private static bool LastTeamStandingPrefix(LastTeamStandingWinCondition __instance)
        {
            // Clients, and runs without a network session, use the original unchanged.
            if (!BoltNetwork.IsRunning || !BoltNetwork.IsServer) return true;
            if (__instance.GameMode == null || __instance.GameMode.MatchOver) return true;
            if (__instance.TeamSystem == null) return true;

            // 还有未死亡单位的团队
            Team? survivors = null;
            int alive = 0;
            foreach (var kv in __instance.TeamSystem.m_winConditionUnits)
            {
                // A team counts as surviving when any of its units is non-null, has data and is
                // not dead.
                if (!kv.Value.Any(u => u != null && u.data != null && !u.data.Dead)) continue;
                survivors = kv.Key;
                alive++;
            }
            // Example: Red has a living unit and Blue has none → alive is 1 and Red wins. With two
            // teams alive, nothing is decided.
            if (alive == 1 && survivors.HasValue)
                __instance.GameMode.DecideWinner(survivors.Value, __instance.GetWinDescription());
            // On the host the original is skipped unless no team survives; then it decides the result.
            return alive == 0;
        }
    }
}
