/*
 * Keeps Bolt's scene bookkeeping in step with the game's own map loading through Harmony patches.
 * When the game scene finishes loading additively during a Bolt session, the local Bolt load state
 * is forced to that scene and every connection may receive entities. This happens immediately and
 * again after short real-time delays, after which the server pushes all units to each connection.
 * While in the game scene, connections also report that no map is loading. A hook after map loads
 * records the last map name and, on the server, clears the alignment flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Photon.Bolt;
using Photon.Bolt.Internal;
using SceneExt = Photon.Bolt.SceneManagement;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Caldalin
{
    internal static class SceneSyncManager
    {
        private static bool isSyncingMap = false;
        /// <summary>
        /// Name of the last map handled by LoadMapPostfix; a repeat of the same name is ignored
        /// until Reset.
        /// </summary>
        private static string lastSyncedMapName = null;
        /// <summary>
        /// Only controls logging: the first alignment after a reset is logged, and later ones do
        /// the same work silently.
        /// </summary>
        private static bool boltSceneAligned = false;

        internal static bool BoltSceneAligned => boltSceneAligned;

        public static void ApplyPatches()
        {
            var harmony = new Harmony("Caldalin.SceneSync");

            // Targets are looked up by name and signature, and any target not found is skipped
            // without a message.
            var loadMapMethod = AccessTools.Method(
                typeof(TABSSceneManager),
                "LoadMap",
                new Type[] { typeof(MapAsset), typeof(bool) }
            );

            if (loadMapMethod != null)
            {
                var postfix = new HarmonyMethod(typeof(SceneSyncManager), "LoadMapPostfix");
                harmony.Patch(loadMapMethod, prefix: null, postfix: postfix);
                Debug.Log("[Caldalin] 已Patch TABSSceneManager.LoadMap (场景同步)");
            }

            var onSceneLoadedMethod = AccessTools.Method(typeof(TABSSceneManager), "OnSceneLoaded");
            if (onSceneLoadedMethod != null)
            {
                harmony.Patch(
                    onSceneLoadedMethod,
                    prefix: null,
                    postfix: new HarmonyMethod(typeof(SceneSyncManager), "OnSceneLoadedPostfix")
                );
                Debug.Log("[Caldalin] 已Patch TABSSceneManager.OnSceneLoaded (对齐Bolt场景门闩)");
            }

            var isLoadingMapGetter = AccessTools.PropertyGetter(typeof(BoltConnection), "IsLoadingMap");
            if (isLoadingMapGetter != null)
            {
                harmony.Patch(
                    isLoadingMapGetter,
                    prefix: new HarmonyMethod(typeof(SceneSyncManager), "IsLoadingMapPrefix")
                );
                Debug.Log("[Caldalin] 已Patch BoltConnection.IsLoadingMap (GameScene内允许实体复制)");
            }

            Debug.Log("[Caldalin] SceneSync 补丁应用完成");
        }

        private static bool IsLoadingMapPrefix(ref bool __result)
        {
            // Harmony prefix: returning true runs the original getter, while returning false skips
            // it and uses __result.
            if (!BoltNetwork.IsRunning) return true;

            try
            {
                if (TABSSceneManager.IsInGameScene())
                {
                    // Inside the game scene, every connection reports that it is not loading a map
                    // while Bolt runs.
                    __result = false;
                    return false;
                }
            }
            catch { }

            // If the scene check throws, the original getter decides.
            return true;
        }

        private static void OnSceneLoadedPostfix(Scene scene, LoadSceneMode mode)
        {
            if (!BoltNetwork.IsRunning) return;
            // Only additive loads of the scene named GameScene during a Bolt session count, and
            // not while the main menu scene is active.
            if (scene.name != "GameScene") return;
            if (mode != LoadSceneMode.Additive) return;
            if (TABSSceneManager.IsInMainMenuScene()) return;

            // Aligns right away, again 0.3 s later, and on the server once more 1.2 s later before
            // forcing units to each connection. The delays use real time, so time scale does not
            // stretch them.
            AlignBoltSceneToGameScene("GameSceneLoaded");
            MainThreadDispatch.StartCoroutine(AlignBoltSceneDelayed());
            if (BoltNetwork.IsServer)
            {
                MainThreadDispatch.StartCoroutine(ResyncUnitsAfterSceneLoad());
            }
        }

        private static IEnumerator AlignBoltSceneDelayed()
        {
            yield return new WaitForSecondsRealtime(0.3f);
            if (TABSSceneManager.IsInGameScene() && !TABSSceneManager.IsInMainMenuScene())
            {
                AlignBoltSceneToGameScene("GameSceneDelayed");
            }
        }

        private static IEnumerator ResyncUnitsAfterSceneLoad()
        {
            yield return new WaitForSecondsRealtime(1.2f);

            // Conditions are checked again after the wait, since the session or scene may have
            // changed in the meantime.
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning) yield break;
            if (!TABSSceneManager.IsInGameScene() || TABSSceneManager.IsInMainMenuScene()) yield break;

            // Aligns again first so each connection can receive entities before the units are
            // sent.
            AlignBoltSceneToGameScene("SceneResync");

            if (BoltNetwork.Connections == null) yield break;
            foreach (BoltConnection conn in BoltNetwork.Connections)
            {
                if (conn != null)
                {
                    Caldalin.UnitSyncFix.ForceSyncAllUnitsToConnection(conn);
                }
            }
        }

        internal static void AlignBoltSceneToGameScene(string reason)
        {
            if (!BoltNetwork.IsRunning) return;

            try
            {
                if (!TABSSceneManager.IsInGameScene() || TABSSceneManager.IsInMainMenuScene())
                    return;

                // Fallback index used when the lookup delegate is missing, throws or returns a
                // negative value.
                int gameSceneIndex = 4;
                try
                {
                    if (BoltNetworkInternal.GetSceneIndex != null)
                    {
                        int idx = BoltNetworkInternal.GetSceneIndex("GameScene");
                        if (idx >= 0) gameSceneIndex = idx;
                    }
                }
                catch { }

                // Overwrites Bolt's local scene-loading state with the game scene's index and
                // fixed values, instead of waiting for Bolt's own scene load.
                BoltCore._localSceneLoading = new SceneExt.SceneLoadState
                {
                    Scene = new SceneExt.Scene(gameSceneIndex, 255),
                    State = 3
                };

                // Entity receiving is turned on locally and for each non-null connection; the
                // count is used only in the log.
                BoltNetwork.SetCanReceiveEntities(true);

                int alignedConns = 0;
                if (BoltNetwork.Connections != null)
                {
                    foreach (BoltConnection conn in BoltNetwork.Connections)
                    {
                        if (conn != null)
                        {
                            conn.SetCanReceiveEntities(true);
                            alignedConns++;
                        }
                    }
                }

                if (!boltSceneAligned)
                {
                    boltSceneAligned = true;
                    Debug.Log($"[Caldalin] BoltSceneGate({reason}): 已对齐 Bolt 场景 GameScene index={gameSceneIndex} State=3, 连接数={alignedConns}");
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] BoltSceneGate({reason}) 失败: {ex.Message}");
            }
        }

        internal static void ResetBoltSceneAlign()
        {
            boltSceneAligned = false;
        }

        private static void LoadMapPostfix(MapAsset map, bool invokeExistingDismissActionOfPopupPanel)
        {
            if (!BoltNetwork.IsRunning) return;

            try
            {
                var gameModeService = ServiceLocator.GetService<GameModeService>();
                if (gameModeService == null) return;

                var currentGameMode = gameModeService.CurrentGameMode;
                if (currentGameMode == null) return;

                // An exact type comparison, so subclasses of the online mode are not handled.
                if (currentGameMode.GetType() != typeof(Landfall.TABS.GameMode.OnlineMultiplayerGameMode))
                    return;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] SceneSyncManager 检查游戏模式失败: {ex.Message}");
                return;
            }

            if (isSyncingMap) return;
            if (map == null) return;

            string mapName = map.MapName;
            if (string.IsNullOrEmpty(mapName)) return;
            // The same map loaded twice in a row is handled once. For example, X then X again does
            // nothing the second time, while X, Y, X handles all three.
            if (lastSyncedMapName == mapName) return;

            if (BoltNetwork.IsServer)
            {
                try
                {
                    isSyncingMap = true;
                    lastSyncedMapName = mapName;
                    // Clears the flag so the alignment after this map's scene loads is logged
                    // again.
                    ResetBoltSceneAlign();
                    Debug.Log($"[Caldalin] 主机加载地图: {mapName}，Bolt 将自动同步到客户端");
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[Caldalin] SceneSyncManager 同步场景失败: {ex.Message}");
                }
                finally
                {
                    isSyncingMap = false;
                }
            }
            else if (BoltNetwork.IsClient)
            {
                try
                {
                    Debug.Log($"[Caldalin] 客户端加载地图: {mapName} (通过 Bolt 场景同步)");
                    // The client records the name but leaves the alignment flag as it is.
                    lastSyncedMapName = mapName;
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[Caldalin] SceneSyncManager 客户端场景加载处理失败: {ex.Message}");
                }
            }
        }

        public static void Reset()
        {
            // Clears the guard, the map name and the alignment flag, so the next map load is
            // handled even if it repeats the last one.
            isSyncingMap = false;
            lastSyncedMapName = null;
            boltSceneAligned = false;
            Debug.Log("[Caldalin] SceneSyncManager 已重置");
        }
    }
}
