/*
 * Tracks which network connection has possessed which unit, keyed by unit instance id, and shows
 * that player's name above the unit. SetPossessor stores the connection id and a resolved display
 * name, then CreateNamePlate spawns a PossessorNamePlate GameObject; ClearPossessor and
 * ClearByUnitInstanceId remove all three records again. ResolveDisplayName tries a chain of name
 * sources (event data, session metadata, Steam, the Photon room) and ends in placeholders such as
 * "Host" or "Player 3", which RefreshAllNamePlates can later replace once a real name is known.
 * DrawOverheadsFallback paints IMGUI labels for units whose plate is missing, and RunnerHolder
 * lazily creates one persistent runner object. Each of the three dictionaries is guarded by
 * locking on itself.
 */
using HarmonyLib;
using Landfall.TABS;
using Photon.Bolt;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TFBGames;
using UdpKit;
using UnityEngine;

namespace Caldalin
{
    internal static partial class PossessionSync
    {
        private static partial class PossessionNameOverhead
        {
            /// <summary>
            /// Unit instance id to the connection id of its possessor; connection id 0 is treated
            /// as the host by ResolveDisplayName.
            /// </summary>
            private static readonly Dictionary<int, uint> UnitToPossessor = new Dictionary<int, uint>();
            /// <summary>
            /// Unit instance id to the name last resolved for it; DrawOverheadsFallback draws from
            /// this map, so an entry here with no live plate produces an IMGUI label.
            /// </summary>
            private static readonly Dictionary<int, string> UnitToDisplayName = new Dictionary<int, string>();
            /// <summary>备份用字典副本，避免在遍历时修改字典导致枚举异常</summary>
            private static readonly List<KeyValuePair<int, string>> FallbackSnap = new List<KeyValuePair<int, string>>(16);

            /// <summary>当 Overhead 未成功创建名牌时的 IMGUI 兜底绘制（只要有附身记录就绘制）</summary>
            private static void DrawOverheadsFallback()
            {
                // Draws nothing outside a running Bolt session, even if records remain.
                if (!BoltNetwork.IsRunning)
                    return;
                // Copies the names under the lock so the drawing loop below reads a stable list
                // while other calls may change the dictionary; the list is reused on each call
                // instead of being allocated.
                lock (UnitToDisplayName)
                {
                    if (UnitToDisplayName.Count == 0)
                        return;
                    // 拷贝到备份列表，避免在遍历时修改字典
                    FallbackSnap.Clear();
                    foreach (var kv in UnitToDisplayName)
                        FallbackSnap.Add(kv);
                }
                // Skips the whole IMGUI pass when every recorded unit still has a live plate; a
                // destroyed plate compares equal to null under Unity's overloaded ==, so it counts
                // as missing.
                lock (UnitToNamePlate)
                {
                    bool uiOk = true;
                    for (int i = 0; i < FallbackSnap.Count; i++)
                    {
                        if (!UnitToNamePlate.TryGetValue(FallbackSnap[i].Key, out GameObject np) || np == null)
                        {
                            uiOk = false;
                            break;
                        }
                    }
                    if (uiOk)
                        return;
                }
                var units = ServiceLocator.GetService<INetworkUnitsManager>();
                if (units == null)
                    return;
                // GUI.skin is only usable during an OnGUI pass, so the style is built on the first
                // draw and then reused; its fontSize is overwritten for each label.
                if (_fallbackStyle == null)
                {
                    _fallbackStyle = new GUIStyle(GUI.skin.label);
                    _fallbackStyle.normal.textColor = Color.white;
                }
                var cam = PossessorNamePlate.GetMainCamStatic() ?? Camera.main;
                if (cam == null)
                    return;
                for (int i = 0; i < FallbackSnap.Count; i++)
                {
                    var kv = FallbackSnap[i];
                    lock (UnitToNamePlate)
                    {
                        // Units that do have a live plate are skipped, so only the missing ones
                        // get a fallback label.
                        if (UnitToNamePlate.TryGetValue(kv.Key, out GameObject np) && np != null)
                            continue;
                    }
                    var unit = units.GetUnitByInstanceId(kv.Key);
                    if (unit == null || unit.data == null)
                        continue;
                    // Anchors to the head, else the main rig, else the unit root.
                    var t = unit.data.head != null ? unit.data.head.transform : (unit.data.mainRig != null ? unit.data.mainRig.transform : unit.transform);
                    if (t == null)
                        continue;
                    var worldPos = t.position + Vector3.up * 2.0f;
                    // A point behind the camera has a non-positive z in camera space and would
                    // project to a mirrored screen position, so it is dropped; the sp.z test below
                    // repeats this on the projected point.
                    if (cam.transform.InverseTransformPoint(worldPos).z <= 0f)
                        continue;
                    var sp = cam.WorldToScreenPoint(worldPos);
                    if (sp.z <= 0f)
                        continue;
                    // 与血条界面一致，被遮挡则不画名牌
                    if (PossessorNamePlate.IsOccluded(cam, worldPos, unit.transform))
                        continue;
                    // 与 HealthBarMod 一致：按距离缩放，字号/尺寸可随远近变化
                    float distToCam = Vector3.Distance(cam.transform.position, worldPos);
                    // The distance is floored at 0.5, the ratio clamped to 0.25..3 and then scaled
                    // by 0.6, so distScale lies in 0.15..1.8; round(10 × distScale) therefore
                    // spans 2..18 and the 8..42 clamp lifts the small end, e.g. distScale 0.3
                    // gives 3, drawn at size 8.
                    float distScale = Mathf.Clamp(RefDistance / Mathf.Max(distToCam, 0.5f), 0.25f, 3f) * 0.6f;
                    float rectW = BaseRectW * distScale;
                    float rectH = BaseRectH * distScale;
                    int fontSize = Mathf.Clamp(Mathf.RoundToInt(10f * distScale), 8, 42);
                    _fallbackStyle.fontSize = fontSize;
                    // IMGUI: 原点左上，需翻转屏幕 y
                    float imguiY = Screen.height - sp.y;
                    // The rect is centred on the projected point; e.g. with Screen.height 1080 and
                    // sp.y 1000 the label centre sits at IMGUI y 80.
                    GUI.Label(new Rect(sp.x - rectW * 0.5f, imguiY - rectH * 0.5f, rectW, rectH), kv.Value, _fallbackStyle);
                }
            }

            /// <summary>
            /// Unit instance id to its PossessorNamePlate GameObject. An entry can outlive its
            /// object, since the plate destroys itself when the unit's anchor transform is gone, so
            /// readers treat a null value as absent.
            /// </summary>
            private static readonly Dictionary<int, GameObject> UnitToNamePlate = new Dictionary<int, GameObject>();

            /// <summary>
            /// Replaces any existing plate for the unit, so the map holds at most one plate per id;
            /// Init runs before the new object is registered.
            /// </summary>
            private static void CreateNamePlate(Unit unit, string displayName)
            {
                if (unit == null || unit.gameObject == null)
                    return;
                int instId = unit.InstanceId;
                lock (UnitToNamePlate)
                {
                    // Unity defers Destroy to the end of the frame, so the old and new plates both
                    // exist for the rest of this frame.
                    if (UnitToNamePlate.TryGetValue(instId, out var old) && old != null)
                    {
                        UnityEngine.Object.Destroy(old);
                        UnitToNamePlate.Remove(instId);
                    }
                }
                var go = new GameObject("Caldalin_PossessorName_" + instId);
                var np = go.AddComponent<PossessorNamePlate>();
                np.Init(instId, displayName, unit);
                lock (UnitToNamePlate)
                {
                    UnitToNamePlate[instId] = go;
                }
            }

            /// <summary>
            /// Reports whether a live plate exists and prunes an entry whose GameObject was already
            /// destroyed, so later checks see it as absent too.
            /// </summary>
            internal static bool HasNameplateForUnit(int unitInstanceId)
            {
                lock (UnitToNamePlate)
                {
                    if (!UnitToNamePlate.TryGetValue(unitInstanceId, out var go))
                        return false;
                    if (go == null)
                    {
                        UnitToNamePlate.Remove(unitInstanceId);
                        return false;
                    }
                    return true;
                }
            }

            /// <summary>
            /// Overwrites any earlier possessor for the unit, then resolves a name and rebuilds the
            /// plate; the name is not looked up again until RefreshAllNamePlates runs.
            /// </summary>
            public static void SetPossessor(Unit unit, uint connectionId, BoltConnection conn)
            {
                if (unit == null)
                    return;
                int instId = unit.InstanceId;
                lock (UnitToPossessor)
                {
                    UnitToPossessor[instId] = connectionId;
                }
                string displayName = ResolveDisplayName(connectionId, conn);
                lock (UnitToDisplayName)
                {
                    UnitToDisplayName[instId] = displayName;
                }
                CreateNamePlate(unit, displayName);
            }

            /// <summary>
            /// Null units are ignored; otherwise the id-based clear does the work.
            /// </summary>
            public static void ClearPossessor(Unit unit)
            {
                if (unit == null)
                    return;
                int instId = unit.InstanceId;
                ClearByUnitInstanceId(instId);
            }

            /// <summary>按单位 InstanceId 清理附身与名牌（用于单位销毁路径）</summary>
            public static void ClearByUnitInstanceId(int unitInstanceId)
            {
                // Removing an id that has no record leaves each map unchanged; the plate itself is
                // destroyed after its lock is released.
                lock (UnitToPossessor)
                {
                    UnitToPossessor.Remove(unitInstanceId);
                }
                lock (UnitToDisplayName)
                {
                    UnitToDisplayName.Remove(unitInstanceId);
                }
                GameObject plate;
                lock (UnitToNamePlate)
                {
                    // With no plate entry the method returns early, but the possessor and name
                    // records above are already removed.
                    if (!UnitToNamePlate.TryGetValue(unitInstanceId, out plate))
                        return;
                    UnitToNamePlate.Remove(unitInstanceId);
                }
                if (plate != null)
                    UnityEngine.Object.Destroy(plate);
            }

            /// <summary>客户端收到名字后调用，用于将已显示的「Player」等刷新为正确昵称</summary>
            public static void RefreshAllNamePlates()
            {
                if (!BoltNetwork.IsRunning)
                    return;
                List<KeyValuePair<int, uint>> snapshot;
                lock (UnitToPossessor)
                {
                    // Iterates a copy so CreateNamePlate and logging run outside the possessor
                    // lock.
                    snapshot = UnitToPossessor.ToList();
                }
                if (snapshot.Count == 0)
                    return;
                var units = ServiceLocator.GetService<INetworkUnitsManager>();
                if (units == null)
                    return;
                foreach (var kv in snapshot)
                {
                    int unitId = kv.Key;
                    uint connectionId = kv.Value;
                    string current;
                    lock (UnitToDisplayName)
                    {
                        if (!UnitToDisplayName.TryGetValue(unitId, out current))
                            current = "";
                    }
                    // Resolves again without a connection object. A result equal to the stored
                    // name, empty, or exactly "Player" (the pure-client placeholder) is skipped,
                    // so that placeholder never overwrites a stored name; a numbered one such as
                    // "Player 3" is not filtered.
                    string fresh = ResolveDisplayName(connectionId, null);
                    if (fresh == current)
                        continue;
                    if (string.IsNullOrEmpty(fresh))
                        continue;
                    if (fresh == "Player")
                        continue;
                    lock (UnitToDisplayName)
                    {
                        UnitToDisplayName[unitId] = fresh;
                    }
                    // If the unit can no longer be found, the stored name is still updated but no
                    // plate is rebuilt.
                    var unit = units.GetUnitByInstanceId(unitId);
                    if (unit != null)
                    {
                        CreateNamePlate(unit, fresh);
                        UnityEngine.Debug.Log($"[Caldalin] RefreshAllNamePlates: 更新名牌 unit={unitId} name={fresh}");
                    }
                }
            }

            /// <summary>
            /// Returns the first non-empty source in order. For connection 0: event name, session
            /// metadata, the Steam persona name (server only), then "Host". For other ids on the
            /// server: event name, metadata, Photon nickname, then "Player " plus the id, e.g.
            /// "Player 3". A pure client with no event name gets "Player", which
            /// RefreshAllNamePlates refuses to apply.
            /// </summary>
            private static string ResolveDisplayName(uint connectionId, BoltConnection conn)
            {
                uint self = SelfConnectionIdForDisplay();
                string nameFromEvent = PossessionSync.GetPlayerNameFromEvent(connectionId);
                if (!string.IsNullOrEmpty(nameFromEvent))
                    return nameFromEvent;
                if (connectionId == 0)
                {
                    string o = TryGetOriginalPlayerName(0);
                    if (!string.IsNullOrEmpty(o))
                        return o;
                    if (BoltNetwork.IsServer)
                    {
                        string steam = TrySteamName();
                        if (!string.IsNullOrEmpty(steam))
                            return steam;
                    }
                    return "Host";
                }
                if (BoltNetwork.IsServer)
                {
                    // 服务端优先使用存储的原始玩家名（来自 Steam 等原始来源）
                    string orig = TryGetOriginalPlayerName(connectionId);
                    if (!string.IsNullOrEmpty(orig))
                        return orig;
                    // Photon: conn 可能为 null，从 Photon 房间玩家列表获取
                    string photonName = TryPhotonNicknameForConnection(connectionId, conn);
                    if (!string.IsNullOrEmpty(photonName))
                        return photonName;
                    if (conn == null && connectionId == 0)
                        return "Host";
                    return "Player " + connectionId;
                }
                // 客户端无法获取其他玩家的真实名字，只能显示"Player"
                if (BoltNetwork.IsClient && !BoltNetwork.IsServer)
                {
                    UnityEngine.Debug.Log($"[Caldalin] ResolveDisplayName: 客户端暂无名字，显示Player connectionId={connectionId}");
                    return "Player";
                }
                // Reached only when Bolt reports neither server nor client.
                return "Player " + connectionId;
            }

            /// <summary>
            /// 通过反射调用 PhotonPoller.Instance.LoadBalancerClient.CurrentRoom.Players 获取玩家昵称。
            /// 用于 conn==null 时无法通过 Bolt 连接获取昵称的情况。
            /// </summary>
            private static string TryPhotonNicknameForConnection(uint connectionId, BoltConnection conn)
            {
                try
                {
                    // Each link of the chain is looked up by name at run time; any step that
                    // resolves to null logs and returns null, and exceptions are caught below.
                    var pollerType = Type.GetType("UdpKit.Platform.Photon.PhotonPoller, udpkit.platform.photon");
                    if (pollerType == null)
                    {
                        UnityEngine.Debug.Log("[Caldalin] TryPhotonNicknameForConnection: 无法找到PhotonPoller类型");
                        return null;
                    }
                    
                    var instanceProp = pollerType.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public);
                    var pollerInstance = instanceProp?.GetValue(null);
                    if (pollerInstance == null)
                    {
                        UnityEngine.Debug.Log("[Caldalin] TryPhotonNicknameForConnection: 无法获取PhotonPoller实例");
                        return null;
                    }
                    
                    var lbClientProp = pollerType.GetProperty("LoadBalancerClient", BindingFlags.Instance | BindingFlags.Public);
                    var lbClient = lbClientProp?.GetValue(pollerInstance);
                    if (lbClient == null)
                    {
                        UnityEngine.Debug.Log("[Caldalin] TryPhotonNicknameForConnection: 无法获取LoadBalancerClient");
                        return null;
                    }
                    
                    // 直接访问 lbClient 的 .CurrentRoom
                    var currentRoomProp = lbClient.GetType().GetProperty("CurrentRoom", BindingFlags.Instance | BindingFlags.Public);
                    var currentRoom = currentRoomProp?.GetValue(lbClient);
                    if (currentRoom == null)
                    {
                        UnityEngine.Debug.Log("[Caldalin] TryPhotonNicknameForConnection: 无法获取CurrentRoom");
                        return null;
                    }
                    
                    var playersProp = currentRoom.GetType().GetProperty("Players", BindingFlags.Instance | BindingFlags.Public);
                    if (playersProp == null)
                    {
                        UnityEngine.Debug.Log("[Caldalin] TryPhotonNicknameForConnection: 无法获取Players属性");
                        return null;
                    }
                    
                    // Players is read as a non-generic IDictionary whose keys are compared with
                    // the connection id as actor numbers.
                    var players = playersProp.GetValue(currentRoom) as IDictionary;
                    if (players == null)
                    {
                        UnityEngine.Debug.Log("[Caldalin] TryPhotonNicknameForConnection: 无法获取玩家列表");
                        return null;
                    }
                    
                    UnityEngine.Debug.Log($"[Caldalin] TryPhotonNicknameForConnection: 开始查找玩家列表，目标connectionId={connectionId}");
                    
                    foreach (DictionaryEntry entry in players)
                    {
                        var playerObj = entry.Value;
                        if (playerObj == null)
                            continue;
                        
                        var nickNameProp = playerObj.GetType().GetProperty("NickName", BindingFlags.Instance | BindingFlags.Public);
                        if (nickNameProp == null)
                            continue;
                        
                        string photonNick = nickNameProp.GetValue(playerObj) as string;
                        if (string.IsNullOrEmpty(photonNick))
                            continue;
                        
                        // key 的类型是 object，转换为 int
                        int actorNr = (int)Convert.ChangeType(entry.Key, typeof(int));
                        UnityEngine.Debug.Log($"[Caldalin] TryPhotonNicknameForConnection: 找到玩家 actorNr={actorNr}, nickname={photonNick}");
                        // The uint id is cast to int, so ids above int.MaxValue become negative;
                        // e.g. actor key 2 matches connection id 2.
                        if (actorNr == (int)connectionId)
                        {
                            UnityEngine.Debug.Log($"[Caldalin] TryPhotonNicknameForConnection: 成功匹配 connectionId={connectionId} -> nickname={photonNick}");
                            return photonNick;
                        }
                    }
                    UnityEngine.Debug.Log($"[Caldalin] TryPhotonNicknameForConnection: 未找到匹配的connectionId={connectionId}");
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.Log($"[Caldalin] TryPhotonNicknameForConnection 异常: {ex.Message}");
                }
                return null;
            }

            /// <summary>
            /// Returns 0 off-network and on the server; a client prefers the id from
            /// GetMyServerConnectionId, then the first Bolt connection's id, then 0.
            /// </summary>
            private static uint SelfConnectionIdForDisplay()
            {
                if (!BoltNetwork.IsRunning)
                    return 0;
                if (BoltNetwork.IsServer)
                    return 0;
                uint c = PossessionSync.GetMyServerConnectionId();
                if (c != 0)
                    return c;
                return BoltNetwork.Connections?.FirstOrDefault()?.ConnectionId ?? 0;
            }

            /// <summary>
            /// Resolved by reflection so there is no compile-time dependency; any failure,
            /// including a missing type, yields null.
            /// </summary>
            private static string TrySteamName()
            {
                try
                {
                    var steam = Type.GetType("Steamworks.SteamFriends, Steamworks.NET");
                    var getPersonaName = steam?.GetMethod("GetPersonaName", BindingFlags.Public | BindingFlags.Static);
                    if (getPersonaName != null)
                        return getPersonaName.Invoke(null, null) as string;
                }
                catch { }
                return null;
            }

            /// <summary>
            /// 尝试获取原始玩家名（来自 Steam 等原始来源）
            /// </summary>
            private static string TryGetOriginalPlayerName(uint connectionId)
            {
                try
                {
                    // Returns null when the TFBGames.NetworkService type cannot be resolved,
                    // before the service lookup is attempted.
                    var networkServiceType = Type.GetType("TFBGames.NetworkService, Assembly-CSharp");
                    if (networkServiceType == null)
                        return null;

                    var networkService = ServiceLocator.GetService<INetworkService>();
                    if (networkService == null)
                        return null;

                    var session = networkService.GetCurrentSession();
                    if (session?.Metadata == null)
                        return null;

                    // 检查是否是主机
                    if (BoltNetwork.IsServer && connectionId == 0)
                    {
                        // Only the server maps id 0 to the host name; on a client id 0 falls
                        // through to the other-players lookup. The value may be empty, which
                        // callers treat as a miss.
                        return session.Metadata.HostPlayerDisplayName;
                    }

                    // 检查其他玩家字典
                    var otherPlayersField = session.Metadata.GetType().GetProperty("OtherPlayersDisplayNames");
                    // The dictionary is read by reflection; each key is converted to int and
                    // compared with the connection id, and an entry with an empty name is passed
                    // over.
                    if (otherPlayersField != null)
                    {
                        var dict = otherPlayersField.GetValue(session.Metadata) as System.Collections.IDictionary;
                        if (dict != null)
                        {
                            foreach (System.Collections.DictionaryEntry entry in dict)
                            {
                                // A key that cannot be converted throws and ends the lookup
                                // through the catch, returning null.
                                int entryConnId = (int)Convert.ChangeType(entry.Key, typeof(int));
                                if (entryConnId == (int)connectionId)
                                {
                                    string name = entry.Value as string;
                                    if (!string.IsNullOrEmpty(name))
                                    {
                                        UnityEngine.Debug.Log($"[Caldalin] TryGetOriginalPlayerName: 从会话元数据获取到玩家名 connectionId={connectionId} -> name={name}");
                                        return name;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.Log($"[Caldalin] TryGetOriginalPlayerName 异常: {ex.Message}");
                }
                return null;
            }
        }

        // ========== 名牌管理：挂游戏内 MonoBehaviour，用 Canvas + Text.fontSize 获得更大的文字，不碰 GUI 会话状态，不受菜单 GUI 影响 ==========
        /// <summary>用 MonoBehaviour 更新名牌，独立于菜单 GUI，不会因打开菜单而消失</summary>
        internal static class RunnerHolder
        {
            private static PossessionOverheadRunner _runner;
            /// <summary>
            /// Creates one runner on a GameObject kept across scene loads; if that object is
            /// destroyed, Unity's null check makes the next call create a fresh one.
            /// </summary>
            public static PossessionOverheadRunner Ensure()
            {
                if (_runner != null)
                    return _runner;
                var go = new GameObject("Caldalin_PossessionOverheadRunner");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _runner = go.AddComponent<PossessionOverheadRunner>();
                return _runner;
            }
        }

    }
}
