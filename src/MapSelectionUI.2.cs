/*
 * Draws an IMGUI window that lists the maps of one type from the content database, with Main and
 * Sim tabs, paging, and select and cancel buttons. ShowMapSelection stores two callbacks, resets
 * the page and calls LoadMaps. OnGUI then draws the window each frame while showMapSelection is
 * set. A map choice goes through OnMapSelected, and Cancel or Escape goes through
 * CloseMapSelection. Each of these hides the window and clears both callbacks, so one Show call
 * arms them for a single outcome. Icons arrive asynchronously and are patched into the list after
 * it is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Landfall.TABS;
using ContentDatabase = DM.ContentDatabase;

namespace Caldalin
{
    internal class MapSelectionUI : MonoBehaviour
    {
        private bool showMapSelection = false;
        private Vector2 scrollPosition = Vector2.zero;
        private List<MapInfo> availableMaps = new List<MapInfo>();
        /// <summary>
        /// totalPages and the slice drawn in DrawMapSelectionWindow both derive from this page
        /// size.
        /// </summary>
        private int mapsPerPage = 12;
        private int totalPages = 1;
        private GUIStyle windowStyle;
        private GUIStyle labelStyle;
        private GUIStyle buttonStyle;
        /// <summary>
        /// Shared by OnGUI and the draw method and never reset, so only the first drawing error in
        /// this component's lifetime is logged.
        /// </summary>
        private bool hasLoggedError = false;
        private MapAsset.MapType currentMapType = MapAsset.MapType.Main;
        private int currentPage = 0;
        private Action<MapAsset.MapType, int, string> onMapSelected;
        private Action onCancelled;

        /// <summary>
        /// A struct, so an entry in availableMaps cannot be changed in place. LoadMaps swaps in a
        /// whole new element when an icon arrives.
        /// </summary>
        private struct MapInfo
        {
            public MapAsset.MapType mapType;
            public int mapIndex;
            public string mapName;
            public Sprite mapIcon;

            public MapInfo(MapAsset.MapType type, int index, string name, Sprite icon)
            {
                this.mapType = type;
                this.mapIndex = index;
                this.mapName = name;
                this.mapIcon = icon;
            }
        }

        /// <summary>
        /// GUI.skin may only be used inside OnGUI, so the style setup here can throw.
        /// InitializeStyles catches and logs that, and OnGUI retries while any style is still null.
        /// </summary>
        private void Start()
        {
            InitializeStyles();
            LoadMaps();
        }

        private void Update()
        {
            // Escape counts as a cancel, so the cancel callback runs just as it does with the
            // Cancel button.
            if (showMapSelection && Input.GetKeyDown(KeyCode.Escape))
            {
                CloseMapSelection();
            }
        }

        void OnGUI()
        {
            if (!showMapSelection)
                return;

            try
            {
                if (windowStyle == null || labelStyle == null || buttonStyle == null)
                {
                    InitializeStyles();
                }

                // Centers an 800 by 600 window using integer halves of the screen size: on a 1920
                // by 1080 screen it starts at x 560, y 240.
                Rect windowRect = new Rect((float)(Screen.width / 2 - 400), (float)(Screen.height / 2 - 300), 800f, 600f);
                GUIStyle window = windowStyle ?? GUI.skin.window;
                windowRect = GUILayout.Window(12348, windowRect, new GUI.WindowFunction(DrawMapSelectionWindow), ModL10n.T("select_map"), window, Array.Empty<GUILayoutOption>());
            }
            catch (Exception ex)
            {
                if (!hasLoggedError)
                {
                    Debug.LogError("[Caldalin] MapSelectionUI OnGUI 错误: " + ex.Message);
                    hasLoggedError = true;
                }
                // Any exception while drawing hides the window without calling either callback.
                showMapSelection = false;
            }
        }

        private void DrawMapSelectionWindow(int windowID)
        {
            try
            {
                if (labelStyle == null || buttonStyle == null)
                {
                    InitializeStyles();
                }

                GUIStyle label = labelStyle ?? GUI.skin.label;
                GUIStyle button = buttonStyle ?? GUI.skin.button;

                GUILayout.BeginVertical(Array.Empty<GUILayoutOption>());

                GUILayout.BeginHorizontal(Array.Empty<GUILayoutOption>());
                GUILayout.Label(ModL10n.T("map_type"), label, new GUILayoutOption[]
                {
                    GUILayout.Width(80f)
                });
                // Switching type goes back to the first page and reloads, since page numbers from
                // the old list no longer apply.
                if (GUILayout.Button(ModL10n.T("map_main"), button, new GUILayoutOption[]
                {
                    GUILayout.Width(100f)
                }))
                {
                    currentMapType = MapAsset.MapType.Main;
                    currentPage = 0;
                    LoadMaps();
                }
                if (GUILayout.Button(ModL10n.T("map_sim"), button, new GUILayoutOption[]
                {
                    GUILayout.Width(100f)
                }))
                {
                    currentMapType = MapAsset.MapType.Sim;
                    currentPage = 0;
                    LoadMaps();
                }
                GUILayout.EndHorizontal();

                GUILayout.Space(10f);

                scrollPosition = GUILayout.BeginScrollView(scrollPosition, Array.Empty<GUILayoutOption>());

                // Visible slice of the list. With 30 maps and 12 per page, page index 2 starts at
                // 24, and endIndex is capped at the count of 30, so entries 24 to 29 show.
                int startIndex = currentPage * mapsPerPage;
                int endIndex = Mathf.Min(startIndex + mapsPerPage, availableMaps.Count);

                for (int i = startIndex; i < endIndex; i++)
                {
                    MapInfo map = availableMaps[i];

                    GUILayout.BeginHorizontal(Array.Empty<GUILayoutOption>());

                    if (map.mapIcon != null)
                    {
                        GUILayout.Label(map.mapIcon.texture, new GUILayoutOption[]
                        {
                            GUILayout.Width(64f),
                            GUILayout.Height(64f)
                        });
                    }

                    GUILayout.BeginVertical(Array.Empty<GUILayoutOption>());
                    GUILayout.Label(ModL10n.F("map_fmt", map.mapName), label);
                    GUILayout.Label(ModL10n.F("type_index_fmt", map.mapType, map.mapIndex), label);
                    GUILayout.EndVertical();

                    GUILayout.FlexibleSpace();

                    // Selecting hides the window and fires the selection callback, then returns at
                    // once instead of drawing the remaining rows.
                    if (GUILayout.Button(ModL10n.T("select"), button, new GUILayoutOption[]
                    {
                        GUILayout.Width(80f),
                        GUILayout.Height(64f)
                    }))
                    {
                        OnMapSelected(map.mapType, map.mapIndex, map.mapName);
                        return;
                    }

                    GUILayout.EndHorizontal();
                    GUILayout.Space(5f);
                }

                GUILayout.EndScrollView();

                GUILayout.Space(10f);

                GUILayout.BeginHorizontal(Array.Empty<GUILayoutOption>());
                if (GUILayout.Button(ModL10n.T("prev_page"), button, new GUILayoutOption[]
                {
                    GUILayout.Width(100f)
                }))
                {
                    // Paging stays within totalPages from LoadMaps, and the scroll resets so the
                    // new page starts at its top.
                    if (currentPage > 0)
                    {
                        currentPage--;
                        scrollPosition = Vector2.zero;
                    }
                }

                GUILayout.FlexibleSpace();

                GUILayout.Label(ModL10n.F("page_fmt", currentPage + 1, totalPages), label);

                GUILayout.FlexibleSpace();

                if (GUILayout.Button(ModL10n.T("next_page"), button, new GUILayoutOption[]
                {
                    GUILayout.Width(100f)
                }))
                {
                    if (currentPage < totalPages - 1)
                    {
                        currentPage++;
                        scrollPosition = Vector2.zero;
                    }
                }
                GUILayout.EndHorizontal();

                GUILayout.Space(10f);

                if (GUILayout.Button(ModL10n.T("cancel"), button, Array.Empty<GUILayoutOption>()))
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
                    Debug.LogError("[Caldalin] MapSelectionUI DrawMapSelectionWindow 错误: " + ex.Message);
                    hasLoggedError = true;
                }

                // Tries to close the outer vertical group begun at the top so the layout is not
                // left open; any error from that is swallowed.
                try
                {
                    GUILayout.EndVertical();
                }
                catch
                {
                }
            }
        }

        private void LoadMaps()
        {
            // The list is cleared first, so an early return on a missing database or a null result
            // leaves it empty.
            availableMaps.Clear();

            try
            {
                ContentDatabase database = ContentDatabase.Instance();
                if (database == null)
                {
                    Debug.LogError("[Caldalin] ContentDatabase.Instance() 返回 null");
                    return;
                }

                var mapEnumerable = database.GetMapAssetsByType(currentMapType, true);
                if (mapEnumerable == null)
                {
                    Debug.LogWarning(string.Format("[Caldalin] GetMapAssetsByType({0}) 返回 null", currentMapType));
                    return;
                }
                var mapArray = mapEnumerable.ToArray();

                foreach (MapAsset map in mapArray)
                {
                    // Null entries and the map named LevelScene are left out of the list.
                    if (map == null || map.MapName == "LevelScene")
                        continue;

                    int index = map.m_mapIndex;
                    // The display name prefers the entity's Name and falls back to the asset's
                    // MapName.
                    string mapName = map.Entity != null ? map.Entity.Name : map.MapName;

                    MapInfo info = new MapInfo(currentMapType, index, mapName, null);
                    availableMaps.Add(info);

                    if (map.Entity != null)
                    {
                        // The icon may arrive after the list is built, so the callback looks the
                        // entry up again by map index and the type current at that moment. It then
                        // writes back a new struct carrying the sprite. If the list was reloaded
                        // without that entry, the sprite is dropped.
                        map.Entity.GetSpriteIconAsync(delegate (Sprite sprite)
                        {
                            if (sprite != null)
                            {
                                int existingIndex = availableMaps.FindIndex(m => m.mapIndex == index && m.mapType == currentMapType);
                                if (existingIndex >= 0)
                                {
                                    MapInfo updatedInfo = availableMaps[existingIndex];
                                    availableMaps[existingIndex] = new MapInfo(updatedInfo.mapType, updatedInfo.mapIndex, updatedInfo.mapName, sprite);
                                }
                            }
                        });
                    }
                }

                // There is always at least one page. 30 maps give ceil(30 / 12) = 3 pages and 0
                // maps give 1. The current page is then clamped into that range.
                totalPages = Mathf.Max(1, Mathf.CeilToInt((float)availableMaps.Count / (float)mapsPerPage));
                currentPage = Mathf.Clamp(currentPage, 0, totalPages - 1);

                Debug.Log(string.Format("[Caldalin] 加载了 {0} 个 {1} 类型的地图", availableMaps.Count, currentMapType));
            }
            catch (Exception ex)
            {
                Debug.LogError("[Caldalin] 加载地图列表失败: " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Replaces any callbacks left from an earlier call without invoking them.
        /// </summary>
        public void ShowMapSelection(Action<MapAsset.MapType, int, string> onSelected, Action onCancel = null)
        {
            onMapSelected = onSelected;
            onCancelled = onCancel;
            showMapSelection = true;
            currentPage = 0;
            scrollPosition = Vector2.zero;
            LoadMaps();
        }

        public void CloseMapSelection()
        {
            showMapSelection = false;
            // Cancel runs before the callbacks are cleared. A selection takes the OnMapSelected
            // path instead, so cancel never follows a selection.
            onCancelled?.Invoke();
            onMapSelected = null;
            onCancelled = null;
        }

        private void OnMapSelected(MapAsset.MapType mapType, int mapIndex, string mapName)
        {
            showMapSelection = false;
            onMapSelected?.Invoke(mapType, mapIndex, mapName);
            onMapSelected = null;
            onCancelled = null;
        }

        private void InitializeStyles()
        {
            try
            {
                // Each style copies the current skin's style and changes only its font size, plus
                // word wrap for labels.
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
                Debug.LogError("[Caldalin] MapSelectionUI 初始化GUI样式失败: " + ex.Message);
            }
        }
    }
}
