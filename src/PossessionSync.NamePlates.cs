/*
 * Tracks which network connection possesses each unit, keyed by unit instance id, and shows that
 * controller's name above the unit. SetPossessor records the connection and a resolved display
 * name, then builds a world-space nameplate whose PossessorNamePlate component follows the unit in
 * LateUpdate. ClearByUnitInstanceId removes the unit from all three maps and destroys its plate.
 * RefreshAllNamePlates re-resolves names later and rebuilds plates whose names changed. An IMGUI
 * fallback draws names only for units without a live plate, and both paths share a one-second
 * cached camera.
 */
using HarmonyLib;
using Landfall.TABS;
using Photon.Bolt;
using System;
using System.Collections.Generic;
using System.Linq;
using TFBGames;
using UdpKit;
using UdpKit.Platform.Photon;
using UnityEngine;
using UnityEngine.UI;

namespace Caldalin
{
    /// <summary>
    /// 附身状态同步：记录每个 Unit 被哪个 Connection 附身，并在单位头顶显示控制者名牌。
    /// </summary>
    internal static partial class PossessionSync
    {
        internal static class RunnerHolder
        {
            private static PossessionOverheadRunner _runner;

            /// <summary>
            /// Returns the cached runner, creating it on first use on a GameObject kept across
            /// scene loads; if that component has been destroyed, Unity's overloaded null check
            /// fails and a new one is built.
            /// </summary>
            public static PossessionOverheadRunner Ensure()
            {
                if (_runner != null) return _runner;
                var go = new GameObject("Caldalin_PossessionOverheadRunner");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _runner = go.AddComponent<PossessionOverheadRunner>();
                return _runner;
            }
        }

        private static partial class PossessionNameOverhead
        {
            // ---------------- Possession state ----------------
            private static readonly Dictionary<int, uint> UnitToPossessor = new Dictionary<int, uint>();

            // ---------------- UI state (local) ----------------
            private static readonly Dictionary<int, string> UnitToDisplayName = new Dictionary<int, string>();

            // ---------------- Current by-unitInstance nameplates ----------------
            private static readonly Dictionary<int, GameObject> UnitToNamePlate = new Dictionary<int, GameObject>();

            /// <summary>
            /// Reused buffer for each fallback draw, so names are copied out under the lock and
            /// drawn without holding it.
            /// </summary>
            private static readonly List<KeyValuePair<int, string>> FallbackSnap = new List<KeyValuePair<int, string>>(16);

            // IMGUI 兜底：仅为尚无世界空间名牌的单位绘制名字
            private static void DrawOverheadsFallback()
            {
                if (!BoltNetwork.IsRunning) return;
                FallbackSnap.Clear();
                bool hasParentList;
                lock (UnitToDisplayName)
                {
                    // With no named units nothing can need a fallback label, so the method returns
                    // before touching the plate map.
                    if (UnitToDisplayName.Count == 0) return;
                    foreach (var kv in UnitToDisplayName)
                        FallbackSnap.Add(kv);
                }

                // The loop below clears this at the first named unit with no live plate; if every
                // unit has one, the world-space plates cover them all and the method returns
                // early.
                hasParentList = true;
                lock (UnitToNamePlate)
                {
                    for (int fi = 0; fi < FallbackSnap.Count; fi++)
                    {
                        if (!UnitToNamePlate.TryGetValue(FallbackSnap[fi].Key, out var plate) || plate == null) { hasParentList = false; break; }
                    }
                }
                if (hasParentList) return;

                var nm = ServiceLocator.GetService<INetworkUnitsManager>();
                if (nm == null) return;
                // Built lazily from the current label skin on first use, then only its font size
                // changes per label.
                if (_fallbackStyle == null)
                {
                    _fallbackStyle = new GUIStyle(GUI.skin.label);
                    _fallbackStyle.normal.textColor = Color.white;
                }

                var cam = PossessorNamePlate.GetMainCamStatic() ?? Camera.main;
                if (cam == null) return;

                for (int i = 0; i < FallbackSnap.Count; i++)
                {
                    var kv = FallbackSnap[i];
                    lock (UnitToNamePlate)
                    {
                        if (UnitToNamePlate.TryGetValue(kv.Key, out var existingPlate) && existingPlate != null)
                            continue;
                    }

                    var u = nm.GetUnitByInstanceId(kv.Key);
                    if (u == null || u.data == null) continue;

                    // Anchor preference is head, then main rig, then the unit root, the same chain
                    // the world-space plate uses.
                    var anchor = u.data.head != null ? u.data.head.transform :
                                 u.data.mainRig != null ? u.data.mainRig.transform : u.transform;
                    if (anchor == null) continue;

                    // Two units above the anchor, a little higher than the world-space plate's
                    // 1.75.
                    var worldPos = anchor.position + Vector3.up * 2.0f;
                    // Points at or behind the camera plane are skipped so they do not project to
                    // mirrored screen positions.
                    if (cam.transform.InverseTransformPoint(worldPos).z <= 0f) continue;

                    var screen = cam.WorldToScreenPoint(worldPos);
                    if (screen.z <= 0f) continue;

                    // 相机与锚点之间有物体遮挡时不绘制
                    if (PossessorNamePlate.IsOccluded(cam, worldPos, u.transform)) continue;

                    var d = Vector3.Distance(cam.transform.position, worldPos);
                    // k is RefDistance over the distance (floored at 0.5), clamped to 0.25..3,
                    // then times 0.6, so k runs from 0.15 to 1.8; the font is round(10k) clamped
                    // to 8..42, which gives 8 at k=0.15 and 18 at k=1.8.
                    var k = Mathf.Clamp(RefDistance / Mathf.Max(d, 0.5f), 0.25f, 3f) * 0.6f;
                    var w = BaseRectW * k;
                    var hh = BaseRectH * k;
                    int fs = Mathf.Clamp(Mathf.RoundToInt(10f * k), 8, 42);
                    _fallbackStyle.fontSize = fs;
                    // Screen points have their origin at the bottom left while IMGUI rects start
                    // at the top left, so y is flipped.
                    float sy = Screen.height - screen.y;
                    // The rect is centred on the projected point by offsetting half its width and
                    // height.
                    GUI.Label(new Rect(screen.x - w * 0.5f, sy - hh * 0.5f, w, hh), kv.Value, _fallbackStyle);
                }
            }

            /// <summary>
            /// 在单位头顶附近生成一个名牌 GameObject（世界空间 Canvas + Text）。
            /// </summary>
            private static void CreateNamePlate(Unit unit, string displayName)
            {
                // Unity's null check also catches a destroyed unit or GameObject.
                if (unit == null || unit.gameObject == null) return;

                int unitId = unit.InstanceId;

                // 已存在则销毁旧的
                lock (UnitToNamePlate)
                {
                    // At most one plate per unit: an existing one is destroyed and dropped before
                    // the new one is created and stored.
                    if (UnitToNamePlate.TryGetValue(unitId, out var old) && old != null)
                    {
                        UnityEngine.Object.Destroy(old);
                        UnitToNamePlate.Remove(unitId);
                    }
                }

                var go = new GameObject("Caldalin_PossessorName_" + unitId);
                var comp = go.AddComponent<PossessorNamePlate>();
                // Init builds the canvas and text immediately; afterwards the component finds the
                // unit by id each frame.
                comp.Init(unitId, displayName, unit);

                lock (UnitToNamePlate)
                {
                    UnitToNamePlate[unitId] = go;
                }
            }

            /// <summary>不创建 Canvas：仅查是否已有该 instanceId 的名牌。</summary>
            internal static bool HasNameplateForUnit(int unitInstanceId)
            {
                lock (UnitToNamePlate)
                {
                    // An entry whose plate was destroyed compares equal to null, so it is pruned
                    // here and reported as absent.
                    if (!UnitToNamePlate.TryGetValue(unitInstanceId, out var ui))
                        return false;
                    if (ui == null)
                    {
                        UnitToNamePlate.Remove(unitInstanceId);
                        return false;
                    }
                    return true;
                }
            }

            /// <summary>设置附身关系，同时创建关联的名牌</summary>
            public static void SetPossessor(Unit unit, uint connectionId, BoltConnection conn)
            {
                // Overwrites any earlier possessor of the unit; conn is used only for name
                // resolution.
                if (unit == null) return;

                int unitInstanceId = unit.InstanceId;

                lock (UnitToPossessor)
                {
                    UnitToPossessor[unitInstanceId] = connectionId;
                }

                // The name is resolved before the plate is built, and the stored name lets
                // RefreshAllNamePlates detect later changes.
                var displayName = ResolveDisplayName(connectionId, conn);
                lock (UnitToDisplayName)
                {
                    UnitToDisplayName[unitInstanceId] = displayName;
                }

                // 创建/更新此单位的名牌
                CreateNamePlate(unit, displayName);
            }

            /// <summary>清除单位的附身状态和名牌</summary>
            public static void ClearPossessor(Unit unit)
            {
                if (unit == null) return;
                ClearByUnitInstanceId(unit.InstanceId);
            }

            /// <summary>
            /// Removing an id that is not present is a no-op for each map; each map is locked
            /// separately.
            /// </summary>
            public static void ClearByUnitInstanceId(int unitInstanceId)
            {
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
                    // With no plate entry, the method returns after clearing the two state maps.
                    if (!UnitToNamePlate.TryGetValue(unitInstanceId, out plate))
                        return;
                    UnitToNamePlate.Remove(unitInstanceId);
                }

                // Destroy runs outside the lock.
                if (plate != null)
                    UnityEngine.Object.Destroy(plate);
            }

            /// <summary>
            /// 当已知名称发生变化时，刷新所有已存在的附身归属名牌。
            /// </summary>
            public static void RefreshAllNamePlates()
            {
                if (!BoltNetwork.IsRunning) return;

                List<KeyValuePair<int, uint>> possessors;
                lock (UnitToPossessor)
                {
                    // Works on a copy so the possessor map can change while names are resolved and
                    // plates rebuilt.
                    possessors = UnitToPossessor.ToList();
                }
                if (possessors.Count == 0) return;

                var nm = ServiceLocator.GetService<INetworkUnitsManager>();
                if (nm == null) return;

                foreach (var kv in possessors)
                {
                    int unitId = kv.Key;
                    uint cid = kv.Value;

                    string oldName;
                    lock (UnitToDisplayName)
                    {
                        if (!UnitToDisplayName.TryGetValue(unitId, out oldName))
                            oldName = "";
                    }

                    var newName = ResolveDisplayName(cid, null);
                    // Skips unchanged names, empty ones and the bare "Player" placeholder that
                    // clients get, so a placeholder never replaces a stored name.
                    if (newName == oldName || string.IsNullOrEmpty(newName) || newName == "Player")
                        continue;

                    lock (UnitToDisplayName)
                    {
                        UnitToDisplayName[unitId] = newName;
                    }

                    // The stored name is updated even when the unit cannot be found; only the
                    // plate rebuild needs the unit.
                    var unit = nm.GetUnitByInstanceId(unitId);
                    if (unit != null)
                    {
                        CreateNamePlate(unit, newName);
                        UnityEngine.Debug.Log($"[Caldalin] RefreshAllNamePlates: 更新名牌 unit={unitId} name={newName}");
                    }
                }
            }

            /// <summary>根据连接ID从多个来源解析玩家显示名称</summary>
            private static string ResolveDisplayName(uint connectionId, BoltConnection conn)
            {
                var selfCid = SelfConnectionIdForDisplay();

                // Names received through events take priority over every other source.
                var fromEvents = PossessionSync.GetPlayerNameFromEvent(connectionId);
                if (!string.IsNullOrEmpty(fromEvents))
                    return fromEvents;

                // Connection 0 is the host: session metadata name, then on the server the local
                // Steam name, else "Host".
                if (connectionId == 0)
                {
                    var fromOriginal0 = TryGetOriginalPlayerName(0);
                    if (!string.IsNullOrEmpty(fromOriginal0))
                        return fromOriginal0;
                    if (BoltNetwork.IsServer)
                    {
                        var s = TrySteamName();
                        if (!string.IsNullOrEmpty(s)) return s;
                    }
                    return "Host";
                }

                // On the server, other connections fall back to the Photon room nickname, then
                // "Player N"; for example connection 3 with no event name and no room entry gives
                // "Player 3".
                if (BoltNetwork.IsServer)
                {
                    var fromOriginal = TryGetOriginalPlayerName(connectionId);
                    if (!string.IsNullOrEmpty(fromOriginal))
                        return fromOriginal;
                    var fromPhoton = TryPhotonNicknameForConnection(connectionId, conn);
                    if (!string.IsNullOrEmpty(fromPhoton))
                        return fromPhoton;
                    if (conn == null && connectionId == 0) return "Host";
                    return "Player " + connectionId;
                }

                if (BoltNetwork.IsClient && !BoltNetwork.IsServer)
                {
                    UnityEngine.Debug.Log($"[Caldalin] ResolveDisplayName: 客户端暂无名字，显示Player connectionId={connectionId}");
                    // Pure clients get the bare "Player" placeholder, which RefreshAllNamePlates
                    // treats as not yet known.
                    return "Player";
                }

                // Reached when Bolt is neither server nor client.
                return "Player " + connectionId;
            }

            /// <summary>从 Photon Room.Players 取房间显示名</summary>
            private static string TryPhotonNicknameForConnection(uint connectionId, BoltConnection conn)
            {
                // Any missing link in the chain yields null; the room is looked up with the
                // connection id as the player key.
                var pl = PhotonPoller.Instance?.LoadBalancerClient?.CurrentRoom?.Players;
                if (pl != null && pl.TryGetValue((int)connectionId, out var player))
                {
                    if (!string.IsNullOrEmpty(player?.NickName))
                        return player.NickName;
                }

                return null;
            }

            /// <summary>
            /// 本机的连接ID：Server 为 0；客户端优先取事件映射，否则取第一个连接。
            /// </summary>
            private static uint SelfConnectionIdForDisplay()
            {
                // Returns 0 when not running or on the server; a client uses the event mapping if
                // nonzero, else its first Bolt connection, else 0.
                if (!BoltNetwork.IsRunning)
                    return 0;
                if (BoltNetwork.IsServer)
                    return 0u;

                var fromEventsMapping = PossessionSync.GetMyServerConnectionId();
                if (fromEventsMapping != 0u)
                    return fromEventsMapping;

                return BoltNetwork.Connections?.FirstOrDefault()?.ConnectionId ?? 0u;
            }

            /// <summary>本机 Steam 名</summary>
            private static string TrySteamName()
            {
                return SteamName.Local();
            }

            /// <summary>服务端当前会话元数据中的 Host 显示名。</summary>
            private static string TryGetOriginalPlayerName(uint connectionId)
            {
                // Only the server's own entry, connection 0, comes from session metadata; all
                // other cases return null, as does any null link.
                if (!BoltNetwork.IsServer || connectionId != 0) return null;
                var network = ServiceLocator.GetService<INetworkService>();
                return network?.GetCurrentSession()?.Metadata?.HostPlayerDisplayName;
            }
        }
    }

    /// <summary>
    /// Self-contained world-space label: it builds its own canvas and text, then in LateUpdate
    /// places itself above the unit and faces it away from the camera, or parks itself far below
    /// the scene when it should not be seen.
    /// </summary>
    internal sealed class PossessorNamePlate : MonoBehaviour
    {
        private int _unitInstanceId;
        private string _displayName;

        private Canvas _canvas;
        private Text _text;

        private INetworkUnitsManager _units;
        private Camera _mainCam;
        private SettingsInstance _healthBarSizeOption;

        /// <summary>
        /// World units per canvas pixel; at multiplier 1 the 180 by 36 canvas measures 2.16 by
        /// 0.432 units.
        /// </summary>
        private const float BaseScale = 0.012f;
        private bool _lastOccluded;

        /// <summary>
        /// Static camera cache shared by every plate and by the IMGUI fallback.
        /// </summary>
        private static Camera _cachedMainCam;
        private static float _cachedMainCamUntil;

        private float _currSizeMultiplier = 1f;

        public void Init(int unitInstanceId, string displayName, Unit unit = null)
        {
            _unitInstanceId = unitInstanceId;
            // A null name becomes "Player " plus the unit instance id.
            _displayName = displayName ?? "Player " + unitInstanceId;
            _units = ServiceLocator.GetService<INetworkUnitsManager>();
            // The camera is resolved before the canvas is created so the canvas can take it as its
            // world camera.
            _mainCam = GetMainCam();
            CacheHealthBarSizeOption();

            // 创建世界空间 Canvas
            CreateWorldSpaceLabel();
            ApplyMinimalSorting();

            // 跟随游戏血条大小缩放
            _currSizeMultiplier = GetHealthBarSizeMultiplier();
            // Applied after label creation, so this scale replaces the plain BaseScale set there.
            transform.localScale = Vector3.one * (BaseScale * _currSizeMultiplier);
        }

        /// <summary>缓存游戏血条大小选项</summary>
        private void CacheHealthBarSizeOption()
        {
            var partitioner = ServiceLocator.GetService<GlobalSettingsHandler>();
            // Null when the settings handler is missing, and the size multiplier then stays 1.
            _healthBarSizeOption = partitioner?.GetSettingsInstance("GAMEPLAY_HEALTHBAR_SIZE");
        }

        /// <summary>
        /// 创建世界空间名牌：Canvas + 动态 Font Text，sortingOrder 置前。
        /// </summary>
        private void CreateWorldSpaceLabel()
        {
            _canvas = gameObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.WorldSpace;
            _canvas.overrideSorting = true;
            _canvas.sortingOrder = 20;
            if (_mainCam != null) _canvas.worldCamera = _mainCam;

            // Adding a Canvas gives the GameObject a RectTransform, which makes this cast valid.
            var canvasRt = (RectTransform)transform;
            canvasRt.sizeDelta = new Vector2(180f, 36f);
            canvasRt.localScale = Vector3.one * BaseScale;

            var childGo = new GameObject("Text");
            childGo.transform.SetParent(transform, false);
            _text = childGo.AddComponent<Text>();
            _text.text = _displayName;
            _text.fontSize = 16;
            _text.color = Color.white;
            _text.alignment = TextAnchor.MiddleCenter;
            // Overflow lets long names extend past the 180 by 36 rect instead of wrapping or being
            // clipped.
            _text.horizontalOverflow = HorizontalWrapMode.Overflow;
            _text.verticalOverflow = VerticalWrapMode.Overflow;

            var font = LoadUiFont();
            if (font != null)
                _text.font = font;

            var textRt = (RectTransform)childGo.transform;
            // The text fills the whole canvas rect.
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            textRt.offsetMin = Vector2.zero;
            textRt.offsetMax = Vector2.zero;
        }

        private static Font LoadUiFont()
        {
            // 优先内建 Arial；取不到时用系统字体兜底
            var builtInFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
            if (builtInFont != null)
                return builtInFont;

            try
            {
                // Exceptions are swallowed; a null result leaves the Text's default font in place.
                builtInFont = Font.CreateDynamicFontFromOSFont(new[] { "Arial", "Microsoft YaHei", "Segoe UI" }, 16);
            }
            catch { }
            return builtInFont;
        }

        private void ApplyMinimalSorting()
        {
            if (_canvas == null) return;
            _canvas.overrideSorting = true;
            _canvas.sortingOrder = 20;
        }

        /// <summary>
        /// 相机 → 名牌锚点的线段上是否有任何碰撞体（命中即判遮挡）。
        /// <paramref name="ignoreRoot"/> 内的碰撞体（目标单位自身）不计遮挡。
        /// </summary>
        public static bool IsOccluded(Camera cam, Vector3 worldPos, Transform ignoreRoot = null)
        {
            // A null camera or an anchor within 0.01 of the camera counts as visible.
            if (cam == null) return false;
            Vector3 camPos = cam.transform.position;
            Vector3 delta = worldPos - camPos;
            float dist = delta.magnitude;
            if (dist < 0.01f) return false;

            delta /= dist;
            // 终点留 0.05 单位
            float maxDist = Mathf.Max(0f, dist - 0.05f);
            // The ray stops 0.05 short of the anchor, so a collider exactly at it does not count;
            // all layers are tested and triggers ignored.
            if (!Physics.Raycast(camPos, delta, out RaycastHit hit, maxDist, ~0,
                    QueryTriggerInteraction.Ignore))
                return false;
            var hitT = hit.transform;
            // Only the nearest hit is examined, and a hit on the target unit or its children
            // counts as not occluded.
            if (ignoreRoot != null && (hitT == ignoreRoot || hitT.IsChildOf(ignoreRoot)))
                return false;
            return true;
        }

        private float GetHealthBarSizeMultiplier()
        {
            if (_healthBarSizeOption == null) return 1f;
            // The raw slider value is used directly as the scale multiplier.
            return _healthBarSizeOption.currentSliderValue;
        }

        private void LateUpdate()
        {
            // Services and camera are re-resolved lazily, because they may not exist yet when Init
            // runs.
            if (_units == null)
                _units = ServiceLocator.GetService<INetworkUnitsManager>();

            // 相机丢失时重解析
            if (_mainCam == null)
            {
                _mainCam = GetMainCam();
                if (_mainCam != null && _canvas != null)
                    _canvas.worldCamera = _mainCam;
            }

            if (_units == null || _mainCam == null || _text == null)
                return;

            // 本地查不到时按远端实例ID解析
            var unit = _units.GetUnitByInstanceId(_unitInstanceId) ?? _units.GetUnitByRemoteInstanceId(_unitInstanceId);
            if (unit == null || unit.data == null)
            {
                // Hidden plates are moved far below the scene rather than disabled, so LateUpdate
                // keeps running and the plate reappears by itself.
                transform.position = Vector3.down * 1000f;
                return;
            }

            // 跟随单位头部 / 主刚体 / 根节点
            Transform anchor = unit.data.head != null ? unit.data.head.transform :
                                unit.data.mainRig != null ? unit.data.mainRig.transform :
                                unit.transform;

            if (anchor == null)
            {
                Destroy(gameObject);
                return;
            }

            Vector3 worldPos = anchor.position + Vector3.up * 1.75f;

            // Anchors at or behind the camera plane are hidden.
            if (_mainCam.transform.InverseTransformPoint(worldPos).z <= 0f)
            {
                transform.position = Vector3.down * 1000f;
                return;
            }

            // 遮挡约每 4 帧采样一次，结果复用
            if ((Time.frameCount & 3) == 0)
                _lastOccluded = IsOccluded(_mainCam, worldPos, unit.transform);
            if (_lastOccluded)
            {
                transform.position = Vector3.down * 1000f;
                return;
            }

            // Facing forward along the camera-to-plate direction turns the canvas's readable side
            // toward the camera.
            transform.SetPositionAndRotation(worldPos, Quaternion.LookRotation(worldPos - _mainCam.transform.position));

            // 每 32 帧读取一次血条大小设置
            if ((Time.frameCount & 31) == 0)
            {
                var newSizeMultiplier = GetHealthBarSizeMultiplier();
                if (Math.Abs(newSizeMultiplier - _currSizeMultiplier) > 0.001f)
                {
                    _currSizeMultiplier = newSizeMultiplier;
                    transform.localScale = Vector3.one * (BaseScale * _currSizeMultiplier);
                }
            }
        }

        private static Camera GetMainCam()
        {
            return GetMainCamStatic();
        }

        public static Camera GetMainCamStatic()
        {
            // 共享主相机约 1 秒缓存一次
            float t = Time.unscaledTime;
            // The cache lasts one second of unscaled time, so pausing or time scale cannot freeze
            // it; a destroyed cached camera reads as null and forces an early re-resolve.
            if (_cachedMainCam != null && t < _cachedMainCamUntil)
                return _cachedMainCam;
            var cam = ResolveMainCam();
            _cachedMainCam = cam;
            _cachedMainCamUntil = t + 1.0f;
            return cam;
        }

        private static Camera ResolveMainCam()
        {
            var tabsCamera = Landfall.TABC.MainCam.instance?.cam;
            // Prefers the game's MainCam instance camera and otherwise uses Camera.main.
            return tabsCamera != null ? tabsCamera : Camera.main;
        }
    }
}
