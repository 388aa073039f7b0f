/*
 * Adds Harmony prefixes to several unit networking methods. Each prefix skips the original when a
 * reference that method reads is missing: the unit, its blueprint or the blueprint's
 * projectMarsData, or, for UnitAPI, its unit, data and input references. ApplyPatches must be
 * called to install them. Each target is looked up by name and exact parameter types, and a target
 * that is not found stays unpatched without error. Two HashSets remember instances that already
 * passed, so later calls run the original at once. A third HashSet makes
 * InitializeConditionalEvents warn only once per instance id.
 */
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Caldalin;
using TFBGames;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// 为自定义单位（单位文件生成）添加的 NetworkUnit 空值检查补丁
    /// 解决客机接收主机同步时 NetworkUnit 方法的 NullReferenceException 问题
    /// </summary>
    internal static class CustomUnitNetworkPatches
    {
        /// <summary>
        /// Network data counts as present only when the unit, its unitBlueprint and that
        /// blueprint's projectMarsData are all non-null; several prefixes return this value
        /// directly to decide whether the original runs.
        /// </summary>
        private static bool HasNetworkData(Unit unit)
        {
            return unit != null && unit.unitBlueprint != null && unit.unitBlueprint.projectMarsData != null;
        }

        public static void ApplyPatches()
        {
            var harmony = new Harmony("Caldalin.CustomUnitNetwork");

            // ========== UnitAPI.SetLookDirection Patch ==========
            // 关键修复：m_unit 或 m_input 为 null 时 pitch lerp 会相减得 NaN，
            // 继而 rotate/multiply 把 localDir 变成 NaN → 爆炸。这里 skip。
            var original = AccessTools.Method(typeof(UnitAPI), "SetLookDirection", new System.Type[] { typeof(Vector3), typeof(bool) });
            // AccessTools.Method returns null when no method matches both the name and the
            // parameter types, so a missing or re-signatured target is skipped here and in every
            // block below.
            if (original != null)
            {
                var prefix = new HarmonyMethod(typeof(CustomUnitNetworkPatches), nameof(UnitAPISetLookDirectionPrefix));
                harmony.Patch(original, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch UnitAPI.SetLookDirection (添加空值检查)");
            }

            // ========== NetworkUnit.UpdateLookDirection Patch ==========
            var originalUpdateLookDir = AccessTools.Method(typeof(NetworkUnit), "UpdateLookDirection", new System.Type[0]);
            if (originalUpdateLookDir != null)
            {
                var prefix = new HarmonyMethod(typeof(CustomUnitNetworkPatches), nameof(NetworkUnitUpdateLookDirectionPrefix));
                harmony.Patch(originalUpdateLookDir, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch NetworkUnit.UpdateLookDirection (添加空值检查)");
            }

            // ========== NetworkUnit.UpdateLookDirectionCalculated Patch ==========
            var originalUpdateLookDirCalc = AccessTools.Method(typeof(NetworkUnit), "UpdateLookDirectionCalculated", new System.Type[0]);
            if (originalUpdateLookDirCalc != null)
            {
                var prefix = new HarmonyMethod(typeof(CustomUnitNetworkPatches), nameof(NetworkUnitUpdateLookDirectionCalculatedPrefix));
                harmony.Patch(originalUpdateLookDirCalc, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch NetworkUnit.UpdateLookDirectionCalculated (添加空值检查)");
            }

            // ========== NetworkUnit.OnLookDirectionSet Patch ==========
            var originalOnLookDirSet = AccessTools.Method(typeof(NetworkUnit), "OnLookDirectionSet", new System.Type[] { typeof(Unit), typeof(Vector3) });
            if (originalOnLookDirSet != null)
            {
                var prefix = new HarmonyMethod(typeof(CustomUnitNetworkPatches), nameof(NetworkUnitOnLookDirectionSetPrefix));
                harmony.Patch(originalOnLookDirSet, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch NetworkUnit.OnLookDirectionSet (添加空值检查)");
            }

            // ========== NetworkUnit.InitializeConditionalEvents Patch ==========
            // 关键：自定义单位（mod 创建）的 unitBlueprint 可能是有限的，
            // 原版方法访问 projectMarsData.MakeImmortalOnStun 等字段会 NRE。
            var originalInit = AccessTools.Method(typeof(NetworkUnit), "InitializeConditionalEvents", new System.Type[0]);
            if (originalInit != null)
            {
                var prefix = new HarmonyMethod(typeof(CustomUnitNetworkPatches), nameof(NetworkUnitInitializeConditionalEventsPrefix));
                harmony.Patch(originalInit, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch NetworkUnit.InitializeConditionalEvents (添加空值检查)");
            }

            // ========== NetworkUnit.OnAttackTargetSet Patch ==========
            var originalOnAttackSet = AccessTools.Method(typeof(NetworkUnit), "OnAttackTargetSet", new System.Type[] { typeof(Unit), typeof(Vector3), typeof(Rigidbody), typeof(DataHandler), typeof(TargetData), typeof(bool) });
            if (originalOnAttackSet != null)
            {
                var prefix = new HarmonyMethod(typeof(CustomUnitNetworkPatches), nameof(NetworkUnitOnAttackTargetSetPrefix));
                harmony.Patch(originalOnAttackSet, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch NetworkUnit.OnAttackTargetSet (添加空值检查)");
            }

            // Logged whether or not any of the targets above were found.
            Debug.Log("[Caldalin] CustomUnitNetworkPatches 补丁应用完成");
        }

        // ========== UnitAPI.SetLookDirection Prefix ==========
        // 每个 UnitAPI 实例首次调用时检查 m_unit / m_unitData / m_input；
        // characterForwardObject 缺失时从 root 下的 DirectionObject 补上，检查通过后不再重复。
        private static bool UnitAPISetLookDirectionPrefix(UnitAPI __instance, Vector3 localDirection, bool forceSet)
        {
            // A Harmony prefix returning false skips the original method, so a null instance just
            // drops the call.
            if (__instance == null) return false;

            // Ids in s_lookDirOk are UnitAPI instance ids, not Unit ids; once one passes all
            // checks below, every later call runs the original without repeating the lookups.
            int key = __instance.GetInstanceID();
            if (s_lookDirOk.Contains(key)) return true;

            Unit unit = __instance.m_unit;
            DataHandler data = __instance.m_unitData;
            GeneralInput input = __instance.m_input;

            // A missing reference skips this call without caching, so the same checks run again on
            // the next call.
            if (unit == null || data == null || input == null) return false;

            // A missing forward object is filled from the first DirectionObject under the unit's
            // root transform, changing the DataHandler for good; if none exists the call is
            // skipped and nothing is cached.
            if (data.characterForwardObject == null)
            {
                var dirObj = unit.transform.root.GetComponentInChildren<DirectionObject>();
                if (dirObj == null) return false;
                data.characterForwardObject = dirObj.transform;
            }

            // Cached only after every reference was present and the forward object was set.
            s_lookDirOk.Add(key);
            return true;
        }
        
        // ========== NetworkUnit.UpdateLookDirection Prefix ==========
        private static bool NetworkUnitUpdateLookDirectionPrefix(NetworkUnit __instance)
        {
            Unit unit = __instance != null ? __instance.Unit : null;
            if (unit == null) return false;
            // A missing blueprint or projectMarsData skips the original just like a null unit;
            // nothing is cached, so this check runs on every call.
            return HasNetworkData(unit);
        }
        // ========== NetworkUnit.UpdateLookDirectionCalculated Prefix ==========
        private static bool NetworkUnitUpdateLookDirectionCalculatedPrefix(NetworkUnit __instance)
        {
            // Only the unit's api must be present here; blueprint data is not checked, unlike the
            // sibling prefixes.
            return __instance != null && __instance.Unit != null && __instance.Unit.api != null;
        }
        // ========== NetworkUnit.OnLookDirectionSet Prefix ==========
        private static bool NetworkUnitOnLookDirectionSetPrefix(NetworkUnit __instance, Unit unit, Vector3 localDirection)
        {
            // Checks the unit argument passed to the method, not __instance.Unit.
            if (unit == null) return false;
            return HasNetworkData(unit);
        }
        // ========== NetworkUnit.InitializeConditionalEvents Prefix ==========
        // 针对自定义单位的空值防护
        private static readonly HashSet<int> s_warnedUnits = new HashSet<int>();

        /// <summary>
        /// s_warnedUnits mixes NetworkUnit ids (when Unit is null) with Unit ids. Because the
        /// blueprint and projectMarsData cases share the Unit id, a unit warned once about its
        /// blueprint is not warned again about projectMarsData.
        /// </summary>
        private static bool NetworkUnitInitializeConditionalEventsPrefix(NetworkUnit __instance)
        {
            try
            {
                // If __instance is null this line throws, and the catch below handles it.
                Unit unit = __instance.Unit;
                if (unit == null)
                {
                    // There is no Unit to take an id from here, so the NetworkUnit's own instance
                    // id is the key.
                    int key = __instance.GetInstanceID();
                    if (!s_warnedUnits.Contains(key))
                    {
                        s_warnedUnits.Add(key);
                        Debug.LogWarning($"[Caldalin] NetworkUnit.InitializeConditionalEvents: Unit 为 null (NetworkUnitId={key}, 此单位后续不再警告)");
                    }
                    return false;
                }
                if (unit.unitBlueprint == null)
                {
                    int key = unit.GetInstanceID();
                    if (!s_warnedUnits.Contains(key))
                    {
                        s_warnedUnits.Add(key);
                        Debug.LogWarning($"[Caldalin] NetworkUnit.InitializeConditionalEvents: unit.unitBlueprint 为 null (UnitInstanceId={key}, 此单位后续不再警告)");
                    }
                    return false;
                }
                if (unit.unitBlueprint.projectMarsData == null)
                {
                    int key = unit.GetInstanceID();
                    if (!s_warnedUnits.Contains(key))
                    {
                        s_warnedUnits.Add(key);
                        Debug.LogWarning($"[Caldalin] NetworkUnit.InitializeConditionalEvents: unit.unitBlueprint.projectMarsData 为 null (UnitInstanceId={key}, 此单位后续不再警告)");
                    }
                    return false;
                }
                // Unlike the other prefixes, no pass is cached, so the three checks run on every
                // call.
                return true;
            }
            catch (System.Exception ex)
            {
                // Any exception in the checks is logged and returns true, so the original still
                // runs instead of being silently skipped.
                Debug.LogError($"[Caldalin] NetworkUnit.InitializeConditionalEvents Prefix 发生错误: {ex.Message}\n{ex.StackTrace}");
                return true;
            }
        }

        // ========== NetworkUnit.OnAttackTargetSet Prefix ==========
        private static readonly HashSet<int> s_attackTargetOk = new HashSet<int>();

        /// <summary>
        /// Unit ids that passed HasNetworkData are kept in s_attackTargetOk, so later calls for
        /// that unit skip the check; the target arguments reach the original unchanged.
        /// </summary>
        private static bool NetworkUnitOnAttackTargetSetPrefix(NetworkUnit __instance, Unit unit, 
            Vector3 targetPosition, Rigidbody targetMainRigidbody, DataHandler targetDataHandler, 
            TargetData targetData, bool canSeeTarget)
        {
            if (unit == null) return false;

            int key = unit.GetInstanceID();
            if (s_attackTargetOk.Contains(key)) return true;

            // A unit that fails is not cached and is checked again on its next call.
            if (!HasNetworkData(unit)) return false;

            s_attackTargetOk.Add(key);
            return true;
        }
        
        // 追踪已处理的单位，避免重复处理
        private static readonly HashSet<int> s_lookDirOk = new HashSet<int>();
    }
}
