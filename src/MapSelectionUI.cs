/*
 * Draws an IMGUI window for choosing a map from the game's ContentDatabase. MapSelectionUIManager
 * creates one persistent GameObject holding a MapSelectionUI. ShowMapSelection stores two
 * callbacks, resets the page and scroll position and loads maps of the current type. OnGUI then
 * draws the window each frame while showMapSelection is true. Picking a map hides the window and
 * invokes the selection callback. Cancel or Escape invokes the cancel callback instead. Both paths
 * null the callbacks afterwards, so a callback fires at most once per show. The list is split into
 * pages of mapsPerPage entries, and icons are filled in as they load asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DM;
using Landfall.TABS;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// 地图选择UI类（重写版本）
    /// </summary>
    internal class MapSelectionUI : MonoBehaviour
    {
        /// <summary>
        /// Fixed id passed to GUILayout.Window, which IMGUI uses to recognise this window from
        /// frame to frame.
        /// </summary>
        private const int MapSelWindowId = 12348;

        // 地图选择UI
        private bool showMapSelection = false;  // 显示地图选择
        private UnityEngine.Vector2 scrollPosition = UnityEngine.Vector2.zero;  // 滚动位置
        private List<MapInfo> availableMaps = new List<MapInfo>();  // 可用的地图列表
        /// <summary>
        /// With 12 per page, 30 maps give CeilToInt(30 / 12) = 3 pages.
        /// </summary>
        private int mapsPerPage = 12;  // 每页显示的地图数
        private int totalPages = 1;  // 总页数
        private GUIStyle windowStyle;  // 窗口样式
        private GUIStyle labelStyle;  // 标签样式
        private GUIStyle buttonStyle;  // 按钮样式
        /// <summary>
        /// Once set, later drawing errors are not logged again; nothing resets it.
        /// </summary>
        private bool hasLoggedError = false;  // 是否已记录错误（避免重复记录）
        /// <summary>
        /// Not reset by ShowMapSelection, so reopening the window shows the type chosen last time.
        /// </summary>
        private MapAsset.MapType currentMapType;  // 当前地图类型
        private int currentPage = 0;  // 当前页码
        private Action<MapAsset.MapType, int, string> onMapSelected;  // 地图选择回调
        private Action onCancelled;  // 取消回调

        /// <summary>
        /// 地图信息结构
        /// </summary>
        private struct MapInfo
        {
            public MapAsset.MapType mapType;
            public int mapIndex;
            public string mapName;
            public Sprite mapIcon;

            public MapInfo(MapAsset.MapType type, int index, string name, Sprite icon)
            {
                mapType = type;
                mapIndex = index;
                mapName = name;
                mapIcon = icon;
            }
        }

        /// <summary>
        /// Unity生命周期：脚本启动时调用
        /// </summary>
        void Start()
        {
            InitializeStyles();
            LoadMaps();
        }

        /// <summary>
        /// Unity生命周期：每帧更新
        /// </summary>
        void Update()
        {
            // Escape goes through the same path as the Cancel button, so onCancelled is invoked.
            if (showMapSelection && Input.GetKeyDown(KeyCode.Escape))
            {
                CloseMapSelection();
            }
        }

        /// <summary>
        /// Unity生命周期：绘制GUI
        /// </summary>
        void OnGUI()
        {
            if (!showMapSelection) return;

            try
            {
                // 确保样式已初始化
                if (windowStyle == null || labelStyle == null || buttonStyle == null)
                {
                    // Styles are rebuilt whenever any of them is still null, for example when
                    // InitializeStyles failed during Start.
                    InitializeStyles();
                }

                // 绘制地图选择窗口
                UnityEngine.Rect mapSelRect = new UnityEngine.Rect(
                    Screen.width / 2 - 400,
                    Screen.height / 2 - 300,
                    800,
                    600
                );
                // The window is 800 by 600 and centred; on a 1920 by 1080 screen its corner is at
                // (560, 240).
                var wStyle = windowStyle ?? GUI.skin.window;
                mapSelRect = GUILayout.Window(
                    MapSelWindowId,
                    mapSelRect,
                    new GUI.WindowFunction(DrawMapSelectionWindow),
                    ModL10n.T("select_map"),
                    wStyle
                );
            }
            catch (Exception ex)
            {
                if (!hasLoggedError)
                {
                    Debug.LogError($"[Caldalin] MapSelectionUI OnGUI 错误: {ex.Message}");
                    hasLoggedError = true;
                }
                // Any exception hides the window without invoking either callback.
                showMapSelection = false;
            }
        }

        /// <summary>
        /// 绘制地图选择窗口
        /// </summary>
        void DrawMapSelectionWindow(int windowID)
        {
            try
            {
                // 确保样式已初始化
                if (labelStyle == null || buttonStyle == null)
                {
                    InitializeStyles();
                }

                var labelStyleLocal = labelStyle ?? GUI.skin.label;
                var buttonStyleLocal = buttonStyle ?? GUI.skin.button;

                GUILayout.BeginVertical();

                // 地图类型选择
                GUILayout.BeginHorizontal();
                GUILayout.Label(ModL10n.T("map_type"), labelStyleLocal, GUILayout.Width(80));
                if (GUILayout.Button(ModL10n.T("map_main"), buttonStyleLocal, GUILayout.Width(100)))
                {
                    // Switching type resets to the first page and reloads the list for the new
                    // type.
                    currentMapType = MapAsset.MapType.Procedural;
                    currentPage = 0;
                    LoadMaps();
                }
                if (GUILayout.Button(ModL10n.T("map_sim"), buttonStyleLocal, GUILayout.Width(100)))
                {
                    currentMapType = MapAsset.MapType.SimMap;
                    currentPage = 0;
                    LoadMaps();
                }
                GUILayout.EndHorizontal();

                GUILayout.Space(10);

                // 地图列表（带滚动条）
                scrollPosition = GUILayout.BeginScrollView(scrollPosition);

                // Only one page's slice is drawn; with 30 maps, page index 1 shows entries 12 to
                // 23, and page index 2 shows 24 to 29 because endIndex is capped at the count.
                int startIndex = currentPage * mapsPerPage;
                int endIndex = Mathf.Min(startIndex + mapsPerPage, availableMaps.Count);

                for (int i = startIndex; i < endIndex; i++)
                {
                    var map = availableMaps[i];
                    GUILayout.BeginHorizontal();

                    // 地图图标（如果有的话）
                    if (map.mapIcon != null)
                    {
                        GUILayout.Label(map.mapIcon.texture, GUILayout.Width(64), GUILayout.Height(64));
                    }

                    // 地图信息
                    GUILayout.BeginVertical();
                    GUILayout.Label(ModL10n.F("map_fmt", map.mapName), labelStyleLocal);
                    GUILayout.Label(ModL10n.F("type_index_fmt", map.mapType, map.mapIndex), labelStyleLocal);
                    GUILayout.EndVertical();

                    GUILayout.FlexibleSpace();

                    // 选择按钮
                    if (GUILayout.Button(ModL10n.T("select"), buttonStyleLocal, GUILayout.Width(80), GUILayout.Height(64)))
                    {
                        // Selection hides the window and passes the map's type, index and name to
                        // the stored callback.
                        OnMapSelected(map.mapType, map.mapIndex, map.mapName);
                        return;
                    }

                    GUILayout.EndHorizontal();
                    GUILayout.Space(5);
                }

                GUILayout.EndScrollView();

                GUILayout.Space(10);

                // 分页控制
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(ModL10n.T("prev_page"), buttonStyleLocal, GUILayout.Width(100)))
                {
                    // Paging stays within 0 to totalPages - 1, and each page change scrolls back
                    // to the top.
                    if (currentPage > 0)
                    {
                        currentPage--;
                        scrollPosition = UnityEngine.Vector2.zero;
                    }
                }
                GUILayout.FlexibleSpace();
                GUILayout.Label(ModL10n.F("page_fmt", currentPage + 1, totalPages), labelStyleLocal);
                GUILayout.FlexibleSpace();
                if (GUILayout.Button(ModL10n.T("next_page"), buttonStyleLocal, GUILayout.Width(100)))
                {
                    if (currentPage < totalPages - 1)
                    {
                        currentPage++;
                        scrollPosition = UnityEngine.Vector2.zero;
                    }
                }
                GUILayout.EndHorizontal();

                GUILayout.Space(10);

                // 取消按钮
                if (GUILayout.Button(ModL10n.T("cancel"), buttonStyleLocal))
                {
                    CloseMapSelection();
                }

                GUILayout.EndVertical();

                GUI.DragWindow();
            }
            catch (Exception ex)
            {
                if (!hasLoggedError)
                {
                    Debug.LogError($"[Caldalin] MapSelectionUI DrawMapSelectionWindow 错误: {ex.Message}");
                    hasLoggedError = true;
                }
                // Tries to close the outer vertical group after an error; a second exception from
                // that is ignored.
                try { GUILayout.EndVertical(); } catch { }
            }
        }

        /// <summary>
        /// 加载地图列表
        /// </summary>
        void LoadMaps()
        {
            // The list is cleared first, so an early return or an exception leaves the window
            // showing no maps.
            availableMaps.Clear();

            try
            {
                var contentDB = ContentDatabase.Instance();
                if (contentDB == null)
                {
                    Debug.LogError("[Caldalin] ContentDatabase.Instance() 返回 null");
                    return;
                }

                IEnumerable<MapAsset> mapAssets = contentDB.GetMapAssetsByType(currentMapType, true);

                if (mapAssets == null)
                {
                    Debug.LogWarning($"[Caldalin] GetMapAssetsByType({currentMapType}) 返回 null");
                    return;
                }

                var mapAssetsArray = mapAssets.ToArray();
                foreach (var mapAsset in mapAssetsArray)
                {
                    // Null assets and assets whose MapName is "LevelScene" are left out of the
                    // list.
                    if (mapAsset == null || mapAsset.MapName == "LevelScene")
                        continue;

                    // The display name is the entity's Name when an entity exists, and MapName
                    // otherwise.
                    string mapName = mapAsset.Entity != null ? mapAsset.Entity.Name : mapAsset.MapName;

                    var mapInfo = new MapInfo(currentMapType, mapAsset.m_mapIndex, mapName, null);
                    // The entry is added before the icon is requested, so a callback that fires at
                    // once can still find it.
                    availableMaps.Add(mapInfo);

                    if (mapAsset.Entity != null)
                    {
                        int index = mapAsset.m_mapIndex;
                        mapAsset.Entity.GetSpriteIconAsync(sprite =>
                        {
                            if (sprite != null)
                            {
                                // Matches by map index and by the currentMapType value read when
                                // the callback runs.
                                var idx = availableMaps.FindIndex(m => m.mapIndex == index && m.mapType == currentMapType);
                                if (idx >= 0)
                                {
                                    var old = availableMaps[idx];
                                    // Replaces the whole element, because the list indexer returns
                                    // a copy and setting a field on it would be lost.
                                    availableMaps[idx] = new MapInfo(old.mapType, old.mapIndex, old.mapName, sprite);
                                }
                            }
                        });
                    }
                }

                // An empty list still counts as one page; the clamp pulls a stale page index back
                // into range, for example page index 4 becomes 1 when only 2 pages remain.
                totalPages = Mathf.Max(1, Mathf.CeilToInt((float)availableMaps.Count / mapsPerPage));
                currentPage = Mathf.Clamp(currentPage, 0, totalPages - 1);

                Debug.Log($"[Caldalin] 加载了 {availableMaps.Count} 个 {currentMapType} 类型的地图");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Caldalin] 加载地图列表失败: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// 显示地图选择界面
        /// </summary>
        public void ShowMapSelection(Action<MapAsset.MapType, int, string> onSelected, Action onCancel = null)
        {
            // Replaces any earlier callbacks without invoking them.
            onMapSelected = onSelected;
            onCancelled = onCancel;
            showMapSelection = true;
            currentPage = 0;
            scrollPosition = UnityEngine.Vector2.zero;
            LoadMaps();
        }

        /// <summary>
        /// 关闭地图选择界面
        /// </summary>
        public void CloseMapSelection()
        {
            showMapSelection = false;
            // The cancel callback runs after showMapSelection has been set to false and before
            // both callbacks are cleared.
            onCancelled?.Invoke();
            onMapSelected = null;
            onCancelled = null;
        }

        /// <summary>
        /// 地图选择回调
        /// </summary>
        void OnMapSelected(MapAsset.MapType mapType, int mapIndex, string mapName)
        {
            // The window is hidden before the selection callback runs.
            showMapSelection = false;
            onMapSelected?.Invoke(mapType, mapIndex, mapName);
            onMapSelected = null;
            onCancelled = null;
        }

        /// <summary>
        /// 初始化GUI样式
        /// </summary>
        void InitializeStyles()
        {
            try
            {
                // Each style is built only once, from a copy of the current skin: the window at
                // size 14, and the label and button at size 12. The label wraps words, so long map
                // names break onto new lines.
                if (windowStyle == null)
                {
                    windowStyle = new GUIStyle(GUI.skin.window);
                    windowStyle.fontSize = 14;
                }

                if (labelStyle == null)
                {
                    labelStyle = new GUIStyle(GUI.skin.label);
                    labelStyle.fontSize = 12;
                    labelStyle.wordWrap = true;
                }

                if (buttonStyle == null)
                {
                    buttonStyle = new GUIStyle(GUI.skin.button);
                    buttonStyle.fontSize = 12;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Caldalin] MapSelectionUI 初始化GUI样式失败: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// 地图选择UI管理器（简单的单例管理器）
    /// </summary>
    internal static class MapSelectionUIManager
    {
        private static GameObject uiObject;
        private static MapSelectionUI mapSelectionUI;

        /// <summary>
        /// 初始化地图选择UI
        /// </summary>
        public static void Initialize()
        {
            // Calling this more than once is harmless; only one UI object is ever created.
            if (uiObject != null)
                return;

            uiObject = new GameObject("Caldalin_MapSelectionUI");
            mapSelectionUI = uiObject.AddComponent<MapSelectionUI>();
            UnityEngine.Object.DontDestroyOnLoad(uiObject);
            Debug.Log("[Caldalin] MapSelectionUI 已初始化");
        }

        /// <summary>
        /// 显示地图选择界面
        /// </summary>
        public static void ShowMapSelection(Action<MapAsset.MapType, int, string> onSelected, Action onCancel = null)
        {
            // Creates the UI on first use if Initialize has not run yet.
            if (mapSelectionUI == null)
            {
                Initialize();
            }

            if (mapSelectionUI != null)
            {
                mapSelectionUI.ShowMapSelection(onSelected, onCancel);
            }
        }

        /// <summary>
        /// 销毁UI对象
        /// </summary>
        public static void Destroy()
        {
            if (uiObject != null)
            {
                // After this, a later ShowMapSelection builds a new object through Initialize.
                UnityEngine.Object.Destroy(uiObject);
                uiObject = null;
                mapSelectionUI = null;
            }
        }
    }
}
