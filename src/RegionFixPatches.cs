/*
 * Rewrites the region code passed to NetworkService before the original method runs, using Harmony
 * prefixes on SetupPlatform and GetPlatformRegion. ApplyPatches installs both, logging and
 * skipping any method it cannot find. "hk" in any case becomes "asia"; other codes pass through.
 * An empty code in SetupPlatform is replaced by DefaultRegion.
 */
using HarmonyLib;
using System;
using TFBGames;
using UnityEngine;

namespace Caldalin
{
    internal static class RegionFixPatches
    {
        /// <summary>
        /// Trimmed and normalized before use; an empty value falls back to "asia".
        /// </summary>
        internal static string DefaultRegion = "asia";

        public static void ApplyPatches()
        {
            var harmony = new Harmony("Caldalin.RegionFix");

            // Finds the method by name and string parameter regardless of visibility; null when
            // absent.
            var setupPlatform = AccessTools.Method(typeof(NetworkService), "SetupPlatform", new[] { typeof(string) });
            if (setupPlatform != null)
            {
                var prefix = new HarmonyMethod(typeof(RegionFixPatches), nameof(SetupPlatformPrefix));
                harmony.Patch(setupPlatform, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch NetworkService.SetupPlatform (确保使用规范化区域码)");
            }
            else
            {
                Debug.LogWarning("[Caldalin] RegionFix: 未找到 NetworkService.SetupPlatform，跳过");
            }

            var getPlatformRegion = AccessTools.Method(typeof(NetworkService), "GetPlatformRegion", new[] { typeof(string) });
            if (getPlatformRegion != null)
            {
                var prefix = new HarmonyMethod(typeof(RegionFixPatches), nameof(GetPlatformRegionPrefix));
                harmony.Patch(getPlatformRegion, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch NetworkService.GetPlatformRegion (hk->asia 等区域映射)");
            }
            else
            {
                Debug.LogWarning("[Caldalin] RegionFix: 未找到 NetworkService.GetPlatformRegion，跳过");
            }
        }

        /// <summary>
        /// Harmony binds regionCode by name, so it must match the patched method's parameter; for
        /// example "HK" becomes "asia" and null becomes DefaultRegion.
        /// </summary>
        private static void SetupPlatformPrefix(NetworkService __instance, ref string regionCode)
        {
            if (string.IsNullOrEmpty(regionCode))
            {
                regionCode = string.IsNullOrEmpty(DefaultRegion) ? "asia" : NormalizeRegionCode(DefaultRegion.Trim());
                Debug.Log($"[Caldalin] RegionFix: SetupPlatform regionCode为null，使用默认区域码: {regionCode}");
                return;
            }

            var normalized = NormalizeRegionCode(regionCode);
            if (normalized != regionCode)
            {
                Debug.Log($"[Caldalin] RegionFix: SetupPlatform 区域码 {regionCode} -> {normalized}");
                regionCode = normalized;
            }
        }

        private static void GetPlatformRegionPrefix(NetworkService __instance, ref string regionCode)
        {
            // Unlike SetupPlatform, an empty code is left unchanged here.
            if (!string.IsNullOrEmpty(regionCode))
            {
                var normalized = NormalizeRegionCode(regionCode);
                if (normalized != regionCode)
                {
                    Debug.Log($"[Caldalin] RegionFix: 区域码 {regionCode} -> {normalized}（避免 Invalid region / Game does not exist）");
                    regionCode = normalized;
                }
            }
        }

        internal static string NormalizeRegionCode(string code)
        {
            if (string.IsNullOrEmpty(code)) return code;
            // Only the comparison is case-insensitive; other codes are returned exactly as given,
            // untrimmed.
            if (code.ToLowerInvariant() == "hk")
                return "asia";
            return code;
        }
    }
}
