/*
 * Adds Harmony prefixes that skip UnitAPI.SetLookDirection and four NetworkUnit callbacks when the
 * unit, its unitBlueprint, the blueprint's projectMarsData or the unit's api is missing, so those
 * calls are dropped instead of throwing. ApplyPatches has to run once before any guard is active,
 * and each target method is found by reflection and left unpatched if it can't be found. The
 * prefixes share the reflected unitBlueprint field and one projectMarsData FieldInfo, which is
 * resolved lazily from the runtime type of the first blueprint any prefix sees. Three HashSets of
 * Unity instance IDs remember units that already passed a check or were already warned about, so
 * later calls skip the reflection or the log line.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using TFBGames;
using Photon.Bolt;

namespace Caldalin
{
    /// <summary>
    /// 修复自定义兵种联机时的 NullReferenceException
    /// 
    /// 问题根源：
    /// 原版游戏中所有 Unit 均来自蓝图列表（如 Paladin），蓝图初始化完整。
    /// 自定义兵种通过 CombatMoveAsset.LoadBlueprintFromStream 动态创建，
    /// 其 projectMarsData 可能为 null，导致 InitializeMoveData 中的
    /// DodgeMove.Initialize → WeaponTag.Initialize 构建投射物索引时崩溃。
    /// 
    /// 调用链：
    ///   游戏初始化自定义兵种蓝图 → 每把武器的组合技能中包含 DodgeMove
    ///   → InitializeMoveData → DodgeMove.Initialize → projectMarsData == null
    ///   → NullReferenceException
    ///
    /// 网络同步触发链（NetworkUnit 侧）：
    ///   MoveEnd RPC / StateChangedCallback
    ///   → NetworkUnit.UpdateLookDirection / UpdateLookDirectionCalculated
    ///   → Unit.InitializeConditionalEvents / Unit.OnAttackTargetSet
    ///   → 访问 this.Unit == null 或 unitBlueprint.projectMarsData == null
    ///   → NullReferenceException
    ///
    /// 方案：在 Harmony Prefix 中检测 null 并 return false，跳过原法调用
    /// </summary>
    internal static class CustomUnitNetworkPatches
    {
        // 已警告过的 NetworkUnit，避免重复刷屏
        private static readonly HashSet<int> s_warnedUnits = new HashSet<int>();

        // ===== lookDir 清理修复 =====
        // UnitAPI.SetLookDirection 不检查 m_unitData/m_input null → NPE
        // 发生在 SetDirectionKnown(false) 清除 lookDir 时
        // 缓存已修复的 UnitAPI 实例，避免重复空检查开销
        private static readonly HashSet<int> s_lookDirOk = new HashSet<int>();

        // 反射 UnitAPI 内部字段
        private static readonly FieldInfo s_apiUnitField = AccessTools.Field(
            typeof(Landfall.TABS.AI.UnitAPI), "m_unit");
        /// <summary>
        /// The SetLookDirection prefix reads all three of these UnitAPI fields, and it runs the
        /// original unguarded if any of them failed to resolve.
        /// </summary>
        private static readonly FieldInfo s_apiUnitDataField = AccessTools.Field(
            typeof(Landfall.TABS.AI.UnitAPI), "m_unitData");
        private static readonly FieldInfo s_apiInputField = AccessTools.Field(
            typeof(Landfall.TABS.AI.UnitAPI), "m_input");

        // 反射 Unit.unitBlueprint（所有 Patch 共用）
        private static readonly FieldInfo s_blueprintField = AccessTools.Field(
            typeof(Landfall.TABS.Unit), "unitBlueprint");

        // 蓝图的 projectMarsData 字段（首次使用时按蓝图类型获取）
        private static FieldInfo s_projectMarsDataField;

        // OnAttackTargetSet 已检查通过的 Unit 缓存（避免每次重复检查）
        private static readonly HashSet<int> s_attackTargetOk = new HashSet<int>();

        /// <summary>
        /// 应用所有补丁
        /// </summary>
        public static void ApplyPatches()
        {
            // All six patches are registered under this one Harmony ID.
            var harmony = new Harmony("Caldalin.CustomUnitNetwork");

            // =============================================
            // Patch 0: UnitAPI.SetLookDirection
            // 
            // 问题：SetDirectionKnown(false) 时调用 API.SetLookDirection(default)
            // 其内部 SetLookDirection() 访问 unitData.characterForwardObject
            // 和 input.LookDir → m_unitData/m_input null → NPE
            //
            // 方案：首次调用时检查并修复 null 然后正常执行
            // ===========================================
            var setLookDirMethod = AccessTools.Method(
                typeof(Landfall.TABS.AI.UnitAPI),
                "SetLookDirection",
                new Type[] { typeof(Vector3), typeof(bool) });
            // AccessTools.Method returns null when no overload matches the exact parameter types,
            // and then the patch and its log line are skipped without any error.
            if (setLookDirMethod != null)
            {
                // Harmony fills prefix parameters by name, so localDirection and forceSet in the
                // prefix must keep the original method's parameter names, and __instance receives
                // the patched object.
                var prefix = new HarmonyMethod(
                    typeof(CustomUnitNetworkPatches),
                    nameof(UnitAPISetLookDirectionPrefix));
                harmony.Patch(setLookDirMethod, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch UnitAPI.SetLookDirection (添加空值检查)");
            }

            // ===========================================
            // Patch 1: NetworkUnit.UpdateLookDirection
            // 检查 this.Unit == null / unitBlueprint.projectMarsData == null
            // ===========================================
            var updateLookDirMethod = AccessTools.Method(
                typeof(NetworkUnit), "UpdateLookDirection", Type.EmptyTypes);
            if (updateLookDirMethod != null)
            {
                var prefix = new HarmonyMethod(
                    typeof(CustomUnitNetworkPatches),
                    nameof(NetworkUnitUpdateLookDirectionPrefix));
                harmony.Patch(updateLookDirMethod, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch NetworkUnit.UpdateLookDirection (添加空值检查)");
            }

            // ===========================================
            // Patch 2: NetworkUnit.UpdateLookDirectionCalculated 
            // 检查 this.Unit == null / api == null
            // ===========================================
            var updateLookDirCalcMethod = AccessTools.Method(
                typeof(NetworkUnit), "UpdateLookDirectionCalculated", Type.EmptyTypes);
            if (updateLookDirCalcMethod != null)
            {
                var prefix = new HarmonyMethod(
                    typeof(CustomUnitNetworkPatches),
                    nameof(NetworkUnitUpdateLookDirectionCalculatedPrefix));
                harmony.Patch(updateLookDirCalcMethod, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch NetworkUnit.UpdateLookDirectionCalculated (添加空值检查)");
            }

            // ===========================================
            // Patch 3: NetworkUnit.OnLookDirectionSet
            // OnLookDirectionSet(Unit, Vector3) — 检查 unitBlueprint.projectMarsData == null
            // ===========================================
            var onLookDirSetMethod = AccessTools.Method(
                typeof(NetworkUnit),
                "OnLookDirectionSet",
                new Type[] { typeof(Landfall.TABS.Unit), typeof(Vector3) });
            if (onLookDirSetMethod != null)
            {
                var prefix = new HarmonyMethod(
                    typeof(CustomUnitNetworkPatches),
                    nameof(NetworkUnitOnLookDirectionSetPrefix));
                harmony.Patch(onLookDirSetMethod, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch NetworkUnit.OnLookDirectionSet (添加空值检查)");
            }

            // ===========================================
            // Patch 4: NetworkUnit.InitializeConditionalEvents
            // 检查 this.Unit == null / unitBlueprint.projectMarsData == null
            // ===========================================
            var initCondEventsMethod = AccessTools.Method(
                typeof(NetworkUnit), "InitializeConditionalEvents", Type.EmptyTypes);
            if (initCondEventsMethod != null)
            {
                var prefix = new HarmonyMethod(
                    typeof(CustomUnitNetworkPatches),
                    nameof(NetworkUnitInitializeConditionalEventsPrefix));
                harmony.Patch(initCondEventsMethod, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch NetworkUnit.InitializeConditionalEvents (添加空值检查)");
            }

            // ===========================================
            // Patch 5: NetworkUnit.OnAttackTargetSet
            // 检查 this.Unit == null / unitBlueprint.projectMarsData == null
            // ===========================================
            var onATargetMethod = AccessTools.Method(
                typeof(NetworkUnit),
                "OnAttackTargetSet",
                new Type[] { typeof(Landfall.TABS.Unit), typeof(Vector3), typeof(Rigidbody), typeof(DataHandler), typeof(Landfall.TABS.AI.Components.TargetData), typeof(bool) });
            // Only the overload with exactly these six parameter types is patched, and the prefix
            // declares the same parameters in the same order so Harmony can bind them.
            if (onATargetMethod != null)
            {
                var prefix = new HarmonyMethod(
                    typeof(CustomUnitNetworkPatches),
                    nameof(NetworkUnitOnAttackTargetSetPrefix));
                harmony.Patch(onATargetMethod, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch NetworkUnit.OnAttackTargetSet (添加空值检查)");
            }

            // This line is logged even if some or all lookups above failed, so the per-patch lines
            // are the only record of which guards are active.
            Debug.Log("[Caldalin] CustomUnitNetworkPatches 补丁应用完成");
        }

        /// <summary>
        /// UnitAPI.SetLookDirection 的 Prefix
        /// m_unitData/m_input 在生成时可能 null，清除 lookDir 时 NPE
        /// 只修复一次 m_unitData.characterForwardObject，之后缓存跳过
        /// </summary>
        private static bool UnitAPISetLookDirectionPrefix(Landfall.TABS.AI.UnitAPI __instance, Vector3 localDirection, bool forceSet)
        {
            // Returning false from a Harmony prefix skips the original method, so a null API makes
            // the call do nothing.
            if (__instance == null)
                return false;

            // The cache is keyed by Unity instance ID, so once one UnitAPI object passes, it never
            // repeats the reflection below.
            int instId = __instance.GetInstanceID();

            // 缓存命中：已修复，直接正常执行
            if (s_lookDirOk.Contains(instId))
                return true;

            // Without the reflected fields the prefix can't inspect anything, so the original runs
            // unguarded, and because nothing is cached this check repeats on every call.
            if (s_apiUnitField == null || s_apiUnitDataField == null || s_apiInputField == null)
                return true;

            // The fields are read afresh on each call until the instance is cached, so a UnitAPI
            // whose data arrives late is accepted on a later call.
            var selfUnit = s_apiUnitField.GetValue(__instance) as Landfall.TABS.Unit;
            var unitData = s_apiUnitDataField.GetValue(__instance) as DataHandler;
            var input = s_apiInputField.GetValue(__instance) as GeneralInput;

            // 依赖 null 则跳过
            if (selfUnit == null || unitData == null || input == null)
                return false;

            // 修复 characterForwardObject
            if (unitData.characterForwardObject == null)
            {
                // The search starts at the root of the unit's hierarchy. If no DirectionObject
                // exists the call is skipped and nothing is cached, so the repair is tried again
                // on the next call.
                var dirObj = selfUnit.transform.root.GetComponentInChildren<DirectionObject>();
                if (dirObj == null) return false;
                // Writing the transform into the shared DataHandler also changes what any other
                // reader of characterForwardObject sees, not only this call.
                unitData.characterForwardObject = dirObj.transform;
            }

            // 标记已修复并放行
            s_lookDirOk.Add(instId);
            // Caching happens only after all three dependencies were non-null and the forward
            // object was set; after that, later calls are not checked again.
            return true;
        }

        /// <summary>
        /// NetworkUnit.UpdateLookDirection 的 Prefix
        /// 检查 this.Unit 和 unitBlueprint.projectMarsData 是否为 null
        /// </summary>
        private static bool NetworkUnitUpdateLookDirectionPrefix(NetworkUnit __instance)
        {
            // Unity's overloaded == treats destroyed objects as null, so a destroyed Unit also
            // causes the call to be skipped.
            Landfall.TABS.Unit unit = __instance != null ? __instance.Unit : null;
            if (unit == null)
            {
                return false;
            }

            // 检查 unitBlueprint.projectMarsData
            if (s_blueprintField == null)
            {
                // 反射失败不影响补丁，放行原始方法
                return true;
            }

            // The blueprint is handled as object, and its projectMarsData field is looked up on
            // its runtime type.
            object blueprint = s_blueprintField.GetValue(unit);

            if (blueprint == null)
            {
                return false;
            }

            // 检查 projectMarsData 字段
            if (s_projectMarsDataField == null)
                s_projectMarsDataField = AccessTools.Field(blueprint.GetType(), "projectMarsData");
            // The FieldInfo cached here is reused for every later blueprint in this prefix and in
            // two others. If the field doesn't exist, the projectMarsData check is skipped and the
            // original runs.
            if (s_projectMarsDataField != null)
            {
                var marsData = s_projectMarsDataField.GetValue(blueprint);
                if (marsData == null)
                {
                    return false;
                }
            }

            // Nothing is cached here, so this guard repeats its reflection on every call.
            return true;
        }

        /// <summary>
        /// NetworkUnit.UpdateLookDirectionCalculated 的 Prefix
        /// 检查 this.Unit 和 this.Unit.api 是否为 null
        /// </summary>
        private static bool NetworkUnitUpdateLookDirectionCalculatedPrefix(NetworkUnit __instance)
        {
            // The || chain stops at the first null, so __instance.Unit.api is read only after both
            // earlier checks have passed.
            if (__instance == null || __instance.Unit == null || __instance.Unit.api == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// NetworkUnit.OnLookDirectionSet 的 Prefix
        /// OnLookDirectionSet(Unit unit, Vector3 localDirection) — 第一参数是 Unit
        /// 检查 unit 和 unit.unitBlueprint.projectMarsData 是否为 null
        /// </summary>
        private static bool NetworkUnitOnLookDirectionSetPrefix(NetworkUnit __instance, Landfall.TABS.Unit unit, Vector3 localDirection)
        {
            // Here the unit comes from the method argument, not from __instance.Unit, so a
            // NetworkUnit with no Unit can still be allowed through.
            if (unit == null)
            {
                // OnLookDirectionSet方法内部第一行就是 unit.unitBlueprint.enableRotate
                return false;
            }

            if (s_blueprintField == null)
            {
                return true;
            }

            // These steps are the same as the UpdateLookDirection guard, and they share the same
            // lazily cached projectMarsData field.
            object blueprint = s_blueprintField.GetValue(unit);

            if (blueprint == null)
            {
                return false;
            }

            if (s_projectMarsDataField == null)
                s_projectMarsDataField = AccessTools.Field(blueprint.GetType(), "projectMarsData");
            if (s_projectMarsDataField != null)
            {
                var marsData = s_projectMarsDataField.GetValue(blueprint);
                if (marsData == null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// NetworkUnit.InitializeConditionalEvents 的 Prefix
        /// 检查 this.Unit 和 unit.unitBlueprint.projectMarsData 是否为 null
        /// 在远程客户端装备自定义武器时，unitBlueprint 可能尚未完成网络初始化
        /// </summary>
        private static bool NetworkUnitInitializeConditionalEventsPrefix(NetworkUnit __instance)
        {
            // Any exception inside the checks is logged and the original is allowed to run, as the
            // catch below shows.
            try
            {
                // A null __instance throws here, and the catch then lets the original run.
                Landfall.TABS.Unit unit = __instance.Unit;

                // 限流：同一 NetworkUnit 只警告一次（避免刷屏）

                if (unit == null)
                {
                    // The NetworkUnit's own instance ID goes into the same warned set that later
                    // holds Unit IDs, so each object logs at most one warning for all three
                    // reasons together.
                    int nuKey = __instance.GetInstanceID();
                    if (!s_warnedUnits.Contains(nuKey))
                    {
                        s_warnedUnits.Add(nuKey);
                        Debug.LogWarning($"[Caldalin] NetworkUnit.InitializeConditionalEvents: Unit 为 null (NetworkUnitId={nuKey}, 此单位后续不再警告)");
                    }
                    return false;
                }

                // Unlike the other prefixes, this one resolves both fields again on every call
                // instead of using the static FieldInfos.
                var bpField = AccessTools.Field(typeof(Landfall.TABS.Unit), "unitBlueprint");
                if (bpField == null)
                {
                    return true;
                }
                object blueprint = bpField.GetValue(unit);
                if (blueprint == null)
                {
                    int unitId = unit.GetInstanceID();
                    if (!s_warnedUnits.Contains(unitId))
                    {
                        s_warnedUnits.Add(unitId);
                        Debug.LogWarning($"[Caldalin] NetworkUnit.InitializeConditionalEvents: unit.unitBlueprint 为 null (UnitInstanceId={unitId}, 此单位后续不再警告)");
                    }
                    return false;
                }
                // 检查 projectMarsData（动态获取类型）
                var pmField = AccessTools.Field(blueprint.GetType(), "projectMarsData");
                // The call is skipped only when the field exists and holds null, and a missing
                // field lets the original run.
                if (pmField != null && pmField.GetValue(blueprint) == null)
                {
                    int unitId = unit.GetInstanceID();
                    if (!s_warnedUnits.Contains(unitId))
                    {
                        s_warnedUnits.Add(unitId);
                        Debug.LogWarning($"[Caldalin] NetworkUnit.InitializeConditionalEvents: unit.unitBlueprint.projectMarsData 为 null (UnitInstanceId={unitId}, 此单位后续不再警告)");
                    }
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError($"[Caldalin] NetworkUnit.InitializeConditionalEvents Prefix 发生错误: {e.Message}\n{e.StackTrace}");
                // This guard lets the original run when its own checks fail.
                return true; // 出错时放行
            }
        }

        /// <summary>
        /// NetworkUnit.OnAttackTargetSet 的 Prefix
        /// 检查 unit.unitBlueprint.projectMarsData 是否为 null
        /// </summary>
        private static bool NetworkUnitOnAttackTargetSetPrefix(NetworkUnit __instance, Landfall.TABS.Unit unit, Vector3 targetPosition, Rigidbody targetMainRigidbody, DataHandler targetDataHandler, Landfall.TABS.AI.Components.TargetData targetData, bool canSeeTarget)
        {
            // The comment names the first member the original reads, which is why a null unit must
            // skip the call.
            if (unit == null)
            {
                // OnAttackTargetSet 方法内部首行访问 unit.CombatMovesMods.shouldRotateOnTarget
                return false;
            }

            // Once a unit has passed, every later attack-target update skips the reflection below.
            int instId = unit.GetInstanceID();

            // 缓存命中：已检查通过，直接正常执行
            if (s_attackTargetOk.Contains(instId))
                return true;

            if (s_blueprintField == null)
            {
                return true;
            }

            object blueprint = s_blueprintField.GetValue(unit);

            if (blueprint == null)
            {
                // A null blueprint is not cached, so this unit is checked again on its next
                // attack-target update.
                return false;
            }

            if (s_projectMarsDataField == null)
                s_projectMarsDataField = AccessTools.Field(blueprint.GetType(), "projectMarsData");
            if (s_projectMarsDataField != null)
            {
                var marsData = s_projectMarsDataField.GetValue(blueprint);
                if (marsData == null)
                {
                    return false;
                }
            }

            // The cache is filled only after both the blueprint and projectMarsData were confirmed
            // non-null.
            s_attackTargetOk.Add(instId);
            return true;
        }
    }
}
