/*
 * Billboarded world-space label that follows one unit and shows its possessor's name. Init
 * resolves the units service and the camera, reads the health-bar size setting by reflection,
 * builds a Canvas with a stretched Text child and sets the scale. LateUpdate then places the label
 * above the unit's head each frame, hides it when the unit is missing, behind the camera or
 * occluded, and rescales it when the setting changes. The static IsOccluded and GetMainCamStatic
 * helpers are shared with the IMGUI fallback, which therefore uses the same camera cache.
 */
using UnityEngine;
using UnityEngine.UI;
using TFBGames;
using Landfall.TABS;
using Caldalin;

namespace Caldalin
{
    /// <summary>Canvas + Text.fontSize 漂浮名牌：比 GUI.Label 更大，相机 worldCamera 确保菜单/滚动时正常显示</summary>
    internal sealed class PossessorNamePlate : MonoBehaviour
    {
        private int _unitInstanceId;
        private string _displayName;
        private Canvas _canvas;
        private Text _text;
        private INetworkUnitsManager _units;
        private Camera _mainCam;
        /// <summary>缓存 GAMEPLAY_HEALTHBAR_SIZE 选项，避免每帧反射，让名牌被其他 mod 动态调整时同步</summary>
        private object _healthBarSizeOption;
        /// <summary>
        /// Last applied size multiplier; changes are compared with a 0.001 tolerance so tiny float
        /// differences do not rescale.
        /// </summary>
        private float _currSizeMultiplier = 1f;
        /// <summary>
        /// World units per canvas unit: the 180×36 canvas spans 2.16×0.432 world units at
        /// multiplier 1, and 3.24×0.648 at 1.5.
        /// </summary>
        private const float BaseScale = 0.012f;

        /// <summary>与 IMGUI 一致：遮挡时不绘制；缓存最近一次遮挡判定避免每帧射线</summary>
        private bool _lastOccluded = false;

        // ===== 主相机缓存（热路径防反射）=====
        private static Camera _cachedMainCam;
        /// <summary>
        /// Unscaled time until which _cachedMainCam may be reused.
        /// </summary>
        private static float _cachedMainCamUntil;

        private static System.Type _mainCamType;
        private static System.Reflection.FieldInfo _mainCamInstanceField;
        private static System.Reflection.PropertyInfo _mainCamCamProp;
        /// <summary>
        /// Set before the reflection lookup, so the MainCam type and its members are looked up at
        /// most once, even when they are not found.
        /// </summary>
        private static bool _mainCamResolved;

        public void Init(int unitInstanceId, string displayName, Unit unit = null)
        {
            _unitInstanceId = unitInstanceId;
            // A null name falls back to "Player " plus the unit id.
            _displayName = displayName ?? "Player " + unitInstanceId;
            _units = ServiceLocator.GetService<INetworkUnitsManager>();
            _mainCam = GetMainCam();
            CacheHealthBarSizeOption();
            CreateWorldSpaceLabel();
            ApplyMinimalSorting();
            _currSizeMultiplier = GetHealthBarSizeMultiplier();
            // Replaces the BaseScale set in CreateWorldSpaceLabel with the multiplier applied,
            // e.g. 0.012 × 1.5 = 0.018.
            transform.localScale = Vector3.one * (BaseScale * _currSizeMultiplier);
        }

        /// <summary>通过反射缓存 GAMEPLAY_HEALTHBAR_SIZE 的 SliderSetting，不 hard-link AdaptiveHealthbars</summary>
        private void CacheHealthBarSizeOption()
        {
            try
            {
                var settingsType = System.Type.GetType("GlobalSettingsHandler, Assembly-CSharp");
                if (settingsType == null) return;
                // GetService is closed over the runtime type because the settings type is only
                // known through reflection; any failure leaves the option null, which means a
                // multiplier of 1.
                var getInstance = typeof(ServiceLocator)
                    .GetMethod("GetService", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                    ?.MakeGenericMethod(settingsType);
                var handler = getInstance?.Invoke(null, null);
                if (handler == null) return;
                _healthBarSizeOption = settingsType.GetMethod("GetSettingsInstance", new[] { typeof(string) })
                    ?.Invoke(handler, new object[] { "GAMEPLAY_HEALTHBAR_SIZE" });
            }
            catch { }
        }

        private void CreateWorldSpaceLabel()
        {
            // Adding a Canvas gives this object a RectTransform, which the cast below relies on.
            _canvas = gameObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.WorldSpace;
            _canvas.overrideSorting = true;
            _canvas.sortingOrder = 20;
            if (_mainCam != null)
                _canvas.worldCamera = _mainCam;
            var rect = (RectTransform)transform;
            rect.sizeDelta = new Vector2(180f, 36f);
            rect.localScale = Vector3.one * BaseScale;

            var go = new GameObject("Text");
            go.transform.SetParent(transform, false);
            _text = go.AddComponent<Text>();
            _text.text = _displayName;
            _text.fontSize = 16;
            _text.color = Color.white;
            _text.alignment = TextAnchor.MiddleCenter;
            _text.horizontalOverflow = HorizontalWrapMode.Overflow;
            _text.verticalOverflow = VerticalWrapMode.Overflow;
            var font = LoadUiFont();
            if (font != null)
                _text.font = font;

            var textRect = (RectTransform)go.transform;
            // Stretches the text over the whole 180×36 canvas; overflow is allowed in both
            // directions so longer names are not clipped.
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
        }

        private static Font LoadUiFont()
        {
            // Falls back to an OS font at size 16 when the built-in font is unavailable; a null
            // result leaves the Text on its default font.
            Font font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            if (font != null)
                return font;
            try
            {
                font = Font.CreateDynamicFontFromOSFont(new[] { "Arial", "Microsoft YaHei", "Segoe UI" }, 16);
            }
            catch { }
            return font;
        }

        private void ApplyMinimalSorting()
        {
            if (_canvas == null)
                return;
            _canvas.overrideSorting = true;
            _canvas.sortingOrder = 20;
        }

        /// <summary>相机到 worldPos 是否被 ignoreRoot 以外的碰撞体挡住（单位/地形）。供 Overhead 与兜底共用</summary>
        public static bool IsOccluded(Camera cam, Vector3 worldPos, Transform ignoreRoot = null)
        {
            if (cam == null)
                return false;
            var camPos = cam.transform.position;
            var dir = worldPos - camPos;
            float dist = dir.magnitude;
            // A target essentially at the camera counts as visible.
            if (dist < 0.01f)
                return false;
            dir /= dist;
            // Stops 0.05 short of the target so a collider right at the label point does not
            // count; all layers are tested and triggers are ignored.
            float maxDist = Mathf.Max(0f, dist - 0.05f);
            if (!Physics.Raycast(camPos, dir, out var hit, maxDist, ~0, QueryTriggerInteraction.Ignore))
                return false;
            var hitTransform = hit.transform;
            // Only the first hit is considered: hitting the unit itself or any of its children
            // means nothing stands in front of it.
            if (ignoreRoot != null && (hitTransform == ignoreRoot || hitTransform.IsChildOf(ignoreRoot)))
                return false;
            return true;
        }

        /// <summary>读取玩家 GAMEPLAY_HEALTHBAR_SIZE 的 SliderSetting.currentSliderValue（反射）</summary>
        private float GetHealthBarSizeMultiplier()
        {
            if (_healthBarSizeOption == null)
                return 1f;
            try
            {
                // The value is converted to float; a missing property or any exception yields 1.
                var prop = _healthBarSizeOption.GetType().GetProperty("currentSliderValue");
                return prop != null
                    ? (float)System.Convert.ChangeType(prop.GetValue(_healthBarSizeOption), typeof(float))
                    : 1f;
            }
            catch { return 1f; }
        }

        private void LateUpdate()
        {
            // The service and camera can be missing when the plate is created, so they are retried
            // each frame until found.
            if (_units == null)
                _units = ServiceLocator.GetService<INetworkUnitsManager>();
            if (_mainCam == null)
            {
                _mainCam = GetMainCam();
                if (_mainCam != null && _canvas != null)
                    _canvas.worldCamera = _mainCam;
            }
            if (_units == null || _mainCam == null || _text == null)
                return;

            var unit = _units.GetUnitByInstanceId(_unitInstanceId);
            // The id may be a local or a remote instance id, so both lookups are tried.
            if (unit == null)
                unit = _units.GetUnitByRemoteInstanceId(_unitInstanceId);
            if (unit == null || unit.data == null)
            {
                // Hidden by moving far below the scene rather than deactivating, because
                // deactivating this GameObject would also stop this LateUpdate and the label could
                // never reappear.
                transform.position = Vector3.down * 1000f;
                return;
            }

            var t = unit.data.head != null ? unit.data.head.transform : (unit.data.mainRig != null ? unit.data.mainRig.transform : unit.transform);
            if (t == null)
            {
                // Destroying leaves a dead entry in the overhead plate map, which
                // HasNameplateForUnit and the fallback treat as missing.
                Destroy(gameObject);
                return;
            }

            var worldPos = t.position + Vector3.up * 1.75f;
            if (_mainCam.transform.InverseTransformPoint(worldPos).z <= 0f)
            {
                transform.position = Vector3.down * 1000f;
                return;
            }

            // 与血条一致：被遮挡时不绘制；每 4 帧做一次射线降低开销（cached last-known state）
            if ((Time.frameCount & 3) == 0)
                _lastOccluded = IsOccluded(_mainCam, worldPos, unit.transform);
            // Occlusion is refreshed only when frameCount is a multiple of 4; in between the
            // previous result is reused, so visibility can lag up to three frames.
            if (_lastOccluded)
            {
                transform.position = Vector3.down * 1000f;
                return;
            }

            // Canvas 世界空间：位置 + LookRotation 背向相机 → 画布面向相机，不反物体镜像
            transform.SetPositionAndRotation(worldPos, Quaternion.LookRotation(worldPos - _mainCam.transform.position));

            // 每 32 帧检测一次玩家设置的 GAMEPLAY_HEALTHBAR_SIZE 变化（反射方式，不 link AdaptiveHealthbars）
            if ((Time.frameCount & 31) == 0)
            {
                // Polled only when frameCount is a multiple of 32.
                float newMult = GetHealthBarSizeMultiplier();
                if (System.Math.Abs(newMult - _currSizeMultiplier) > 0.001f)
                {
                    _currSizeMultiplier = newMult;
                    transform.localScale = Vector3.one * (BaseScale * _currSizeMultiplier);
                }
            }
        }

        /// <summary>首选 MainCam.instance.cam，回退 Camera.main（与游戏血条一致）。热路径用 1s TTL 缓存防反射</summary>
        private static Camera GetMainCam()
        {
            return GetMainCamStatic();
        }

        /// <summary>主相机缓存读取（带 1s TTL，防反射开销）</summary>
        public static Camera GetMainCamStatic()
        {
            // Unscaled time keeps the cache expiring while the game is paused; a null camera is
            // never reused and is resolved again on the next call. E.g. a camera resolved at 10.2
            // s is reused until 11.2 s.
            float now = Time.unscaledTime;
            if (_cachedMainCam != null && now < _cachedMainCamUntil)
                return _cachedMainCam;
            var cam = ResolveMainCam();
            _cachedMainCam = cam;
            _cachedMainCamUntil = now + 1f;
            return cam;
        }

        private static Camera ResolveMainCam()
        {
            try
            {
                if (!_mainCamResolved)
                {
                    _mainCamResolved = true;
                    // Resolved by reflection to avoid a compile-time dependency; any failure falls
                    // through to Camera.main.
                    _mainCamType = System.Type.GetType("Landfall.TABC.MainCam, Assembly-CSharp");
                    if (_mainCamType != null)
                    {
                        _mainCamInstanceField = _mainCamType.GetField("instance",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                        _mainCamCamProp = _mainCamType.GetProperty("cam",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    }
                }
                if (_mainCamType != null)
                {
                    var instance = _mainCamInstanceField?.GetValue(null);
                    if (instance != null)
                    {
                        var c = _mainCamCamProp?.GetValue(instance) as Camera;
                        if (c != null) return c;
                    }
                }
            }
            catch { }
            return Camera.main;
        }
    }
}
