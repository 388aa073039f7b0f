/*
 * ApplyPatches only writes a log line. The prefix and postfix bodies below do nothing, and each
 * prefix returns true, so the original method would always run.
 */
using HarmonyLib;
using Landfall.TABS;
using TFBGames;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// 单位动画修复
    /// 当前不应用任何补丁，只输出一条日志。
    /// </summary>
    internal static class UnitAnimationFix
    {
        private const float InputDirectionThreshold = 0.01f;

        public static void ApplyPatches()
        {
            // 不再对每个单位挂空的 Harmony 补丁，避免逐帧的额外调用开销。
            Debug.Log("[Caldalin] UnitAnimationFix: 已跳过空 Harmony 补丁（避免每个单位每帧 Extra 调用）");
        }

        /// <summary>
        /// 空前缀，始终放行原方法。
        /// </summary>
        private static bool GeneralInputUpdatePrefix(object __instance)
        {
            // In Harmony, returning true from a prefix lets the patched method run.
            return true;
        }

        /// <summary>
        /// 空后缀。
        /// </summary>
        private static void GeneralInputUpdatePostfix(object __instance)
        {
        }

        /// <summary>
        /// 空前缀，始终放行原方法。
        /// </summary>
        private static bool SetAnimationByInputBatchedUpdatePrefix(object __instance)
        {
            return true;
        }
    }
}
