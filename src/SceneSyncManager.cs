/*
 * Keeps Photon Bolt's internal scene state in line with Unity's GameScene, so networked entities
 * can attach and replicate once a map is loaded. ApplyPatches installs Harmony hooks on
 * TABSSceneManager.LoadMap, TABSSceneManager.OnSceneLoaded and the BoltConnection.IsLoadingMap
 * getter. When GameScene loads additively, Bolt's private scene token is forced to a loaded state
 * at once and again after 0.3 s; the host also re-sends all units to every connection after 1.2 s.
 * Inside GameScene, IsLoadingMap reports false, and the LoadMap hook records the last map name
 * and, on the host, clears the aligned flag. Reset and ResetBoltSceneAlign clear this static state
 * between sessions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Caldalin;
using Photon.Bolt;
using Photon.Bolt.Internal;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Caldalin
{
    internal static class SceneSyncManager
    {

        // 防止重复同步的标志
        private static bool isSyncingMap = false;

        // 最后一次同步的地图名称
        private static string lastSyncedMapName = null;

        // Bolt 场景是否已与 Unity GameScene 对齐（关键：修复「实体无法接收」导致的状态错位卡顿）
        private static bool boltSceneAligned = false;

        /// <summary>
        /// Read-only view of the alignment flag. It turns true on the first successful
        /// AlignBoltSceneToGameScene and false on a host map load or a reset.
        /// </summary>
        internal static bool BoltSceneAligned => boltSceneAligned;

        /// <summary>
        /// 应用场景同步相关的补丁
        /// </summary>
        public static void ApplyPatches()
        {
            var harmony = new Harmony("Caldalin.SceneSync");

            // 补丁 TABSSceneManager.LoadMap - 客户端/主机加载地图时同步
            var loadMapMethod = AccessTools.Method(
                typeof(TABSSceneManager),
                "LoadMap",
                new Type[] { typeof(MapAsset), typeof(bool) });

            // A method that AccessTools cannot find is skipped without a log, and the other
            // patches still apply.
            if (loadMapMethod != null)
            {
                var postfix = new HarmonyMethod(typeof(SceneSyncManager), nameof(LoadMapPostfix));
                harmony.Patch(loadMapMethod, postfix: postfix);
                UnityEngine.Debug.Log("[Caldalin] 已Patch TABSSceneManager.LoadMap (场景同步)");
            }

            // GameScene 加载后立即对齐 Bolt 场景门闩
            var onSceneLoaded = AccessTools.Method(typeof(TABSSceneManager), "OnSceneLoaded");
            if (onSceneLoaded != null)
            {
                harmony.Patch(onSceneLoaded, postfix: new HarmonyMethod(typeof(SceneSyncManager), nameof(OnSceneLoadedPostfix)));
                UnityEngine.Debug.Log("[Caldalin] 已Patch TABSSceneManager.OnSceneLoaded (对齐Bolt场景门闩)");
            }

            // GameScene 内强制 mapIsLoaded == true，让 Bolt 允许复制/创建实体（地图与单位同步热补丁）
            var isLoadingMapGetter = AccessTools.PropertyGetter(typeof(BoltConnection), "IsLoadingMap");
            // Patching the property getter changes IsLoadingMap for every BoltConnection, not only
            // a single connection.
            if (isLoadingMapGetter != null)
            {
                harmony.Patch(isLoadingMapGetter,
                    prefix: new HarmonyMethod(typeof(SceneSyncManager), nameof(IsLoadingMapPrefix)));
                UnityEngine.Debug.Log("[Caldalin] 已Patch BoltConnection.IsLoadingMap (GameScene内允许实体复制)");
            }

            UnityEngine.Debug.Log("[Caldalin] SceneSync 补丁应用完成");
        }

        /// <summary>
        /// 已在 GameScene 时不再报 IsLoadingMap=True，让 Bolt/受限对象上下文 可用
        /// </summary>
        private static bool IsLoadingMapPrefix(ref bool __result)
        {
            // Returning true lets the original getter run, so behavior is unchanged while Bolt is
            // not running.
            if (!BoltNetwork.IsRunning)
            {
                return true;
            }

            try
            {
                if (TABSSceneManager.IsInGameScene())
                {
                    // Setting the result and returning false skips the original getter, so inside
                    // GameScene every connection reports that it is not loading a map.
                    __result = false;
                    return false;
                }
            }
            catch
            {
                // 忽略
            }

            return true;
        }

        /// <summary>
        /// Unity 场景加载完成后立即对齐 Bolt
        /// </summary>
        private static void OnSceneLoadedPostfix(UnityEngine.SceneManagement.Scene scene, LoadSceneMode mode)
        {
            // Only an additive load of GameScene while Bolt runs triggers alignment. Other scenes
            // and single-mode loads are ignored.
            if (!BoltNetwork.IsRunning || scene.name != "GameScene" || mode != LoadSceneMode.Additive)
            {
                return;
            }

            if (TABSSceneManager.IsInMainMenuScene())
            {
                return;
            }

            // Alignment runs once at once and once after a delay, in case Bolt changes its scene
            // token again after this load. Only the host runs the unit resync.
            AlignBoltSceneToGameScene("GameSceneLoaded");
            MainThreadDispatch.StartCoroutine(AlignBoltSceneDelayed());
            if (BoltNetwork.IsServer)
            {
                MainThreadDispatch.StartCoroutine(ResyncUnitsAfterSceneLoad());
            }
        }

        private static IEnumerator AlignBoltSceneDelayed()
        {
            // Realtime waiting keeps working when Time.timeScale is zero, for example while the
            // game is paused.
            yield return new WaitForSecondsRealtime(0.3f);
            if (TABSSceneManager.IsInGameScene() && !TABSSceneManager.IsInMainMenuScene())
            {
                AlignBoltSceneToGameScene("GameSceneDelayed");
            }
        }

        /// <summary>
        /// 主机在 GameScene 加载完成后重同步已有实体，防止客户端永久空缺
        /// </summary>
        private static IEnumerator ResyncUnitsAfterSceneLoad()
        {
            yield return new WaitForSecondsRealtime(1.2f);
            // Checked again after the wait, because the session may have ended or this machine may
            // no longer be the host.
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning)
            {
                yield break;
            }

            if (!TABSSceneManager.IsInGameScene() || TABSSceneManager.IsInMainMenuScene())
            {
                yield break;
            }

            // Aligns again before resending, so the connections can accept entities when
            // ForceSyncAllUnitsToConnection runs.
            AlignBoltSceneToGameScene("SceneResync");

            if (BoltNetwork.Connections == null)
            {
                yield break;
            }

            foreach (var conn in BoltNetwork.Connections)
            {
                if (conn != null)
                {
                    UnitSyncFix.ForceSyncAllUnitsToConnection(conn);
                }
            }
        }

        /// <summary>
        /// 将 BoltCore._localSceneLoading 强制设为 GameScene。
        /// 服务端：GetLocalSceneIndex 对齐 Unity；客户端：mapIsLoaded==true 时禁止再 LoadScene。
        /// 该状态转 State=3，Bolt 才会允许 SetEntityAttached（避免 SetAttachToken 为 0 或 State=1 卡顿）。
        /// </summary>
        internal static void AlignBoltSceneToGameScene(string reason)
        {
            if (!BoltNetwork.IsRunning)
            {
                return;
            }

            try
            {
                if (!TABSSceneManager.IsInGameScene() || TABSSceneManager.IsInMainMenuScene())
                {
                    return;
                }

                BindingFlags staticPrivate = BindingFlags.Static | BindingFlags.NonPublic;
                // BoltCore is internal, so it is found through the assembly of the public
                // BoltNetwork type, and its private static field is read by reflection.
                Type boltCoreType = typeof(BoltNetwork).Assembly.GetType("Photon.Bolt.Internal.BoltCore");
                FieldInfo localSceneLoadingField = boltCoreType?.GetField("_localSceneLoading", staticPrivate);
                if (localSceneLoadingField == null)
                {
                    return;
                }

                // Fallback index, used when the lookup delegate is missing, throws or returns a
                // negative index.
                int gameSceneIdx = 4;
                try
                {
                    if (BoltNetworkInternal.GetSceneIndex != null)
                    {
                        int idx = BoltNetworkInternal.GetSceneIndex("GameScene");
                        // A negative index means "not found", so the fallback is kept.
                        if (idx >= 0)
                        {
                            gameSceneIdx = idx;
                        }
                    }
                }
                catch
                {
                    // 保留默认 GameScene 索引
                }

                // The token's type is taken from the field, and its public Scene and State fields
                // are set by reflection. A missing field aborts alignment with no change.
                Type sceneTokenType = localSceneLoadingField.FieldType;
                FieldInfo sceneField = sceneTokenType.GetField("Scene");
                FieldInfo stateField = sceneTokenType.GetField("State");
                if (sceneField == null || stateField == null)
                {
                    return;
                }

                // Activator picks the Scene constructor that takes two ints.
                object sceneObj = Activator.CreateInstance(sceneField.FieldType, new object[] { gameSceneIdx, 255 });
                object newLocal = Activator.CreateInstance(sceneTokenType);
                sceneField.SetValue(newLocal, sceneObj);
                stateField.SetValue(newLocal, 3); // Scene.Loaded
                // The field is static, so the target is null. The whole token is replaced instead
                // of changing the live one.
                localSceneLoadingField.SetValue(null, newLocal);

                // Lets both the local side and every current connection receive entities.
                // connCount counts only the non-null connections, for the log.
                BoltNetwork.SetCanReceiveEntities(true);
                int connCount = 0;
                if (BoltNetwork.Connections != null)
                {
                    foreach (BoltConnection conn in BoltNetwork.Connections)
                    {
                        if (conn != null)
                        {
                            conn.SetCanReceiveEntities(true);
                            connCount++;
                        }
                    }
                }

                // The token is rewritten on every call, but the flag and the log change only on
                // the first success after a reset.
                if (!boltSceneAligned)
                {
                    boltSceneAligned = true;
                    UnityEngine.Debug.Log(
                        $"[Caldalin] BoltSceneGate({reason}): 已对齐 Bolt 场景 GameScene index={gameSceneIdx} State=3, 连接数={connCount}");
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] BoltSceneGate({reason}) 失败: {ex.Message}");
            }
        }

        // 断线 / 离开房间后调用，避免影响下一次会话
        internal static void ResetBoltSceneAlign()
        {
            // Called by LoadMapPostfix on the host, so the next GameScene load logs and sets the
            // flag again.
            boltSceneAligned = false;
        }

        /// <summary>
        /// LoadMap 后缀补丁 - 地图加载完成后同步到客户端
        /// </summary>
        private static void LoadMapPostfix(MapAsset map, bool invokeExistingDismissActionOfPopupPanel)
        {
            if (!BoltNetwork.IsRunning)
            {
                return;
            }

            // 只在多人联机模式下执行
            try
            {
                GameModeService gameModeService = ServiceLocator.GetService<GameModeService>();
                if (gameModeService == null)
                {
                    return;
                }

                BaseGameMode currentGameMode = gameModeService.CurrentGameMode;
                // The exact type is compared, so a subclass of OnlineMultiplayerGameMode does not
                // pass this check.
                if (currentGameMode == null || currentGameMode.GetType() != typeof(OnlineMultiplayerGameMode))
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] SceneSyncManager 检查游戏模式失败: {ex.Message}");
                return;
            }

            // 防止重复同步
            if (isSyncingMap || map == null)
            {
                return;
            }

            string mapName = map.MapName;
            
            // 如果已经同步过这个地图，跳过
            if (string.IsNullOrEmpty(mapName) || lastSyncedMapName == mapName)
            {
                return;
            }

            // 服务端：地图加载已通过 Bolt 场景机制自动同步到所有客户端
            if (BoltNetwork.IsServer)
            {
                try
                {
                    isSyncingMap = true;
                    lastSyncedMapName = mapName;
                    // Clears the aligned flag so BoltSceneAligned reads false until
                    // OnSceneLoadedPostfix aligns again for the new map.
                    ResetBoltSceneAlign();
                    UnityEngine.Debug.Log($"[Caldalin] 主机加载地图: {mapName}，Bolt 将自动同步到客户端");
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogError($"[Caldalin] SceneSyncManager 同步场景失败: {ex.Message}");
                }
                finally
                {
                    isSyncingMap = false;
                }
            }
            // 客户端：自动跟随服务端加载地图
            else if (BoltNetwork.IsClient)
            {
                try
                {
                    // 客户端不需要手动加载场景，Bolt 会自动处理
                    // 但可以记录日志用于调试
                    UnityEngine.Debug.Log($"[Caldalin] 客户端加载地图: {mapName} (通过 Bolt 场景同步)");
                    
                    // 记录日志用于调试
                    lastSyncedMapName = mapName;
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogWarning($"[Caldalin] SceneSyncManager 客户端场景加载处理失败: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 重置同步状态（用于房间重连等场景）
        /// </summary>
        public static void Reset()
        {
            // Clears all three static fields. Unlike ResetBoltSceneAlign, it also forgets the last
            // map name.
            isSyncingMap = false;
            lastSyncedMapName = null;
            boltSceneAligned = false;
            UnityEngine.Debug.Log("[Caldalin] SceneSyncManager 已重置");
        }
    }
}
