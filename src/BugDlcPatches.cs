/*
 * Lets a running Bolt host use the Bug DLC settings online and keeps clients from changing or
 * saving them. Each of the four patches acts only while Bolt runs in the matching role: the host
 * sees Bug DLC as unrestricted, gets the global BugsSettings for tab 4 and has that tab's centre
 * message hidden, while a client skips SaveSettings for keys starting with BUG_. LockClientBugs
 * zeroes and disables the settings on a client, the save patch keeps those zeros off disk, and
 * RestoreClientBugSettings re-enables them and reloads stored values from the current profile.
 */
using HarmonyLib;
using UnityEngine;
using Photon.Bolt;
using Landfall.TABS.GameMode;
using System;
using TFBGames;
using TFBGames.Achievements;

namespace Caldalin
{
    /// <summary>
    /// Bug DLC 联机补丁
    /// - 主机 IsGameModeRestricted 返回 false (允许 Bug DLC)
    /// - SettingsHandler.GetSettingsForTab / OpenSettingsMenu 显示 Bug DLC
    /// </summary>
    internal static class BugDlcPatches
    {
        public static void ApplyPatches()
        {
            var harmony = new Harmony("Caldalin.BugDlc");

            // 1) GameModeService.IsGameModeRestricted - 主机允许 Bug DLC
            var isRestrictedMethod = AccessTools.Method(typeof(GameModeService), "IsGameModeRestricted");
            if (isRestrictedMethod != null)
            {
                harmony.Patch(isRestrictedMethod,
                    postfix: new HarmonyMethod(typeof(BugDlcPatches), nameof(IsGameModeRestrictedPostfix)));
                UnityEngine.Debug.Log("[Caldalin] 已Patch GameModeService.IsGameModeRestricted (主机允许 Bug DLC)");
            }

            // 2) SettingsHandler.GetSettingsForTab(4) - 联机主机返回 BugsSettings
            var getSettingsMethod = AccessTools.Method(typeof(SettingsHandler), "GetSettingsForTab");
            if (getSettingsMethod != null)
            {
                harmony.Patch(getSettingsMethod,
                    prefix: new HarmonyMethod(typeof(BugDlcPatches), nameof(GetSettingsForTabPrefix)));
                UnityEngine.Debug.Log("[Caldalin] 已Patch SettingsHandler.GetSettingsForTab (联机 Bug DLC)");
            }

            // 3) OpenSettingsMenu Postfix - 去掉联机时的"本地游戏下不可用"提示
            var openSettingsMethod = AccessTools.Method(typeof(SettingsHandler), "OpenSettingsMenu", new Type[] { typeof(int) });
            if (openSettingsMethod != null)
            {
                harmony.Patch(openSettingsMethod,
                    postfix: new HarmonyMethod(typeof(BugDlcPatches), nameof(OpenSettingsMenuPostfix)));
                UnityEngine.Debug.Log("[Caldalin] 已Patch SettingsHandler.OpenSettingsMenu (去掉联机 Bug 不可用提示)");
            }

            // 4) SettingsInstance.SaveSettings - 禁止客户端保存 Bug 设置
            var saveSettingsMethod = AccessTools.Method(typeof(SettingsInstance), "SaveSettings");
            if (saveSettingsMethod != null)
            {
                harmony.Patch(saveSettingsMethod,
                    prefix: new HarmonyMethod(typeof(BugDlcPatches), nameof(SaveSettingsPrefix)));
            }

            UnityEngine.Debug.Log("[Caldalin] BugDlc 补丁应用完成");
        }

        /// <summary>
        /// 进入主机时恢复客户端的 Bug 设置为真实本地状态
        /// </summary>
        public static void RestoreClientBugSettings()
        {
            try
            {
                // Services are looked up at call time; a missing handler or settings array ends
                // the call with nothing changed, and any exception is swallowed.
                var settingsHandler = ServiceLocator.GetService<GlobalSettingsHandler>();
                var bugs = settingsHandler?.BugsSettings;
                if (bugs == null) return;

                var profile = ServiceLocator.GetService<SettingsProfileManager>()?.CurrentSettingsProfile;

                foreach (var bug in bugs)
                {
                    if (bug == null) continue;
                    // Without a profile the settings are only unlocked and keep the zeroed values
                    // set by ApplyClientLock.
                    bug.DisableChanges = false;
                    // 重新从磁盘加载真实值，恢复玩家之前的选择
                    if (profile != null) bug.LoadSettings(profile);
                }
            }
            catch { }
        }

        /// <summary>
        /// 进入客户端时锁定所有 Bug 设置，防止修改
        /// </summary>
        public static void LockClientBugs()
        {
            try
            {
                var settingsHandler = ServiceLocator.GetService<GlobalSettingsHandler>();
                var bugs = settingsHandler?.BugsSettings;
                // ApplyClientLock itself returns without change unless Bolt reports this peer as a
                // client.
                if (bugs != null)
                    ApplyClientLock(bugs);
            }
            catch { }
        }

        // ---- 1) 主机允许 Bug DLC ----

        /// <summary>
        /// Postfix: 主机运行时，Bug DLC 不再视为受限模式
        /// </summary>
        private static void IsGameModeRestrictedPostfix(ref bool __result)
        {
            // 只在主机(Server)运行时放行 Bug DLC
            // 客户端或单机本地游戏保持原受限逻辑
            if (__result && BoltNetwork.IsRunning && BoltNetwork.IsServer)
            {
                // Only a true result is flipped; an already unrestricted result is left as is.
                __result = false;
            }
        }

        // ---- 2) 联机时返回 Bug 设置 ----

        /// <summary>
        /// Prefix: 联机时 GetSettingsForTab(4 = Bugs) 返回 globalBugsSettings
        /// </summary>
        private static bool GetSettingsForTabPrefix(int tabID, ref SettingsInstance[] __result)
        {
            // Any other tab, or a peer that is not a running host, falls through to the original
            // method.
            if (tabID != 4 || !BoltNetwork.IsRunning || !BoltNetwork.IsServer)
                return true;  // 非 TabID 4 或单机模式，走原逻辑
            if (!Bugs._DLC_ACTIVATED) return true;  // DLC 未激活，走原逻辑

            var gsh = ServiceLocator.GetService<GlobalSettingsHandler>();
            SettingsInstance[] bugs = gsh?.BugsSettings;

            // An empty array also falls back to the original method, so this patch never supplies
            // a blank tab.
            if (bugs == null || bugs.Length == 0) return true;

            // The live array from GlobalSettingsHandler is returned, so edits made through the tab
            // act on the global Bug settings.
            __result = bugs;
            return false;  // 跳过原方法
        }

        // ---- 3) 去掉不可用提示 ----

        /// <summary>
        /// Postfix: 隐藏 OpenSettingsMenu 中的"本地游戏下不可用"提示
        /// </summary>
        private static void OpenSettingsMenuPostfix(SettingsHandler __instance, int tabID)
        {
            // Uses the same tab and host checks as GetSettingsForTabPrefix, but not its DLC or
            // empty-array checks.
            if (tabID != 4 || !BoltNetwork.IsRunning || !BoltNetwork.IsServer) return;
            try
            {
                // 联机时隐藏该提示
                __instance.ShowCenterMessage(false, null);
            }
            catch { }
        }

        /// <summary>
        /// Prefix: 联机客户端禁止保存 BUG_* 设置
        /// </summary>
        private static bool SaveSettingsPrefix(SettingsInstance __instance)
        {
            // Host and offline saves pass through; on a client a null or empty key, or any key not
            // starting with BUG_, is saved normally.
            if (!BoltNetwork.IsClient || !BoltNetwork.IsRunning || __instance == null) return true;

            string key = __instance.m_settingsKey;
            if (!string.IsNullOrEmpty(key) && key.StartsWith("BUG_"))
                return false;  // 跳过原方法
            return true;
        }

        /// <summary>
        /// 客户端：锁定 Bug 设置
        /// </summary>
        private static void ApplyClientLock(SettingsInstance[] bugs)
        {
            if (!BoltNetwork.IsClient) return;

            foreach (var bug in bugs)
            {
                if (bug == null) continue;
                bug.DisableChanges = true;
                // Both option and slider values go to 0 and DisableChanges blocks edits;
                // SaveSettingsPrefix keeps these zeros from overwriting the stored choices that
                // RestoreClientBugSettings reloads.
                bug.currentValue = 0;
                bug.currentSliderValue = 0f;
            }
        }

    }
}
