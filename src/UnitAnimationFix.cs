using HarmonyLib;
using UnityEngine;
using Landfall.TABS;

namespace Caldalin
{
    /// <summary>
    /// 远程单位动画同步补丁（当前不注册任何 Harmony 补丁）
    /// </summary>
    internal static class UnitAnimationFix
    {
        // 移动方向检测阈值：输入方向与面朝方向的最小差异（避免极小输入抖动触发）
        private const float InputDirectionThreshold = 0.01f;

        public static void ApplyPatches()
        {
            // 不再注册 Harmony 补丁：下面的补丁方法不改变行为，
            // 注册后只会让每个单位每帧多一次空调用。
            UnityEngine.Debug.Log("[Caldalin] UnitAnimationFix: 已跳过空 Harmony 补丁（避免每个单位每帧 Extra 调用）");
        }

        /// <summary>
        /// GeneralInput.Update Prefix — 总是执行原版 Update
        /// </summary>
        private static bool GeneralInputUpdatePrefix(object __instance)
        {
            // A Harmony prefix returning true lets the original method run, so this prefix and the
            // one below would leave GeneralInput's behaviour unchanged even if registered.
            return true;
        }

        /// <summary>
        /// GeneralInput.Update Postfix — 不做任何处理
        /// </summary>
        private static void GeneralInputUpdatePostfix(object __instance)
        {
        }

        /// <summary>
        /// GeneralInput.SetAnimationByInputBatchedUpdate Prefix — 总是执行原版方法
        /// </summary>
        private static bool SetAnimationByInputBatchedUpdatePrefix(object __instance)
        {
            return true;
        }
    }
}
