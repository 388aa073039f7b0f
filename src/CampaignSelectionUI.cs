/*
 * Shows a centered IMGUI window that lists the official campaigns with an icon, name and level
 * count, and passes the one the player picks to a callback. Callers run Ensure once to create the
 * persistent instance, then Show with a selection callback and a cancel callback. Show rebuilds
 * the shared row list and starts icon loading, and OnGUI draws that list each frame while the
 * window is visible. Icons can arrive later from asynchronous callbacks, which write into the same
 * rows by index. Picking a row, pressing Escape or clicking cancel hides the window and invokes
 * the matching callback.
 */
namespace Caldalin {
    using Landfall.TABS;
    using Landfall.TABS.Workshop;
    using System.Collections.Generic;
    using UnityEngine;
    internal class CampaignSelectionUI : MonoBehaviour {
        /// <summary>
        /// Stays null until Ensure runs, so Show must not be called on it before then.
        /// </summary>
        internal static CampaignSelectionUI Instance;
        private bool visible;
        private Vector2 scroll;
        private GUIStyle windowStyle;
        private GUIStyle labelStyle;
        private GUIStyle buttonStyle;
        /// <summary>
        /// Both callbacks are replaced on every Show and invoked with a null check.
        /// </summary>
        private System.Action<TABSCampaignAsset> onSelected;
        private System.Action onCancelled;


        /// <summary>
        /// The object is marked DontDestroyOnLoad so it survives scene changes, and later calls do
        /// nothing while the instance exists.
        /// </summary>
        public static void Ensure() {
            if (Instance == null) {
                GameObject go = new GameObject("Caldalin_CampaignSelectionUI");
                Object.DontDestroyOnLoad(go);
                Instance = go.AddComponent<CampaignSelectionUI>();
            }
        }

        public void Show(System.Action<TABSCampaignAsset> selected, System.Action cancelled) {
            onSelected = selected;
            onCancelled = cancelled;
            // Clearing first keeps repeated Show calls from duplicating rows, and null campaign
            // entries are dropped here.
            rows.Clear();
            List<TABSCampaignAsset> list = CampaignModeSystem.GetOfficialCampaigns();
            for (int i = 0; i < list.Count; i++) {
                if (list[i] != null) {
                    rows.Add(new CampaignRow { Asset = list[i] });
                }
            }
            LoadIcons();
            visible = true;
            scroll = Vector2.zero;
        }

        /// <summary>
        /// Tries the icon sources in order, and the first synchronous source that yields a sprite
        /// skips the rest through continue. An async result fills a row only if its index is still
        /// in range and the row has no icon, so it never replaces an icon found earlier.
        /// </summary>
        private void LoadIcons() {
            for (int i = 0; i < rows.Count; i++) {
                // This per-iteration copy is what the async lambdas capture.
                int idx = i;
                CampaignRow row = rows[i];
                TABSCampaignAsset asset = row.Asset;
                if (asset?.Entity == null) continue;

                // Path 1: Try LevelCellSpriteIcon from Entity (synchronous)
                try {
                    Sprite icon = asset.Entity.LevelCellSpriteIcon;
                    if (icon != null) { row.Icon = icon; continue; }
                } catch { }

                // Path 2: Try GetSpriteIconAsync on Entity
                asset.Entity.GetSpriteIconAsync(delegate (Sprite sprite) {
                    if (sprite != null && idx < rows.Count && rows[idx].Icon == null)
                        rows[idx].Icon = sprite;
                });

                // Path 3: Try GetCampaignSprite helper
                try {
                    Sprite s2 = CampaignHandler.GetCampaignSprite(asset);
                    if (s2 != null && row.Icon == null) { row.Icon = s2; continue; }
                } catch { }

                // Path 4: Try LevelsInCampaign first level icon
                TABSCampaignLevelAsset[] levels = asset.LevelsInCampaign;
                // Falls back to the first level's icon when the campaign itself produced none.
                if (row.Icon == null && levels != null && levels.Length > 0) {
                    TABSCampaignLevelAsset levelAsset = levels[0];
                    if (levelAsset?.Entity != null) {
                        try {
                            Sprite icon = levelAsset.Entity.LevelCellSpriteIcon;
                            if (icon != null) { row.Icon = icon; continue; }
                        } catch { }
                        levelAsset.Entity.GetSpriteIconAsync(delegate (Sprite sprite) {
                            if (sprite != null && idx < rows.Count && rows[idx].Icon == null)
                                rows[idx].Icon = sprite;
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Escape only cancels while the window is visible, so the cancel callback cannot fire when
        /// the window is hidden.
        /// </summary>
        private void Update() {
            if (visible && Input.GetKeyDown(KeyCode.Escape)) {
                visible = false;
                onCancelled?.Invoke();
            }
        }

        private void OnGUI() {
            if (!visible) return;
            EnsureStyles();
            // Centers an 800 by 600 window. For example, at 1920 by 1080 the corner is (560, 240).
            Rect windowRect = new Rect(Screen.width / 2 - 400, Screen.height / 2 - 300, 800, 600);
            windowRect = GUILayout.Window(12351, windowRect, DrawWindow, ModL10n.T("select_official_campaign"), windowStyle ?? GUI.skin.window);
        }

        private void DrawWindow(int id) {
            GUIStyle lbl = labelStyle ?? GUI.skin.label;
            GUIStyle btn = buttonStyle ?? GUI.skin.button;

            GUILayout.Label(ModL10n.T("campaign_from_first"), lbl);

            // Rows scroll inside a fixed 480-pixel area below the heading label.
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(480));
            for (int i = 0; i < rows.Count; i++) {
                CampaignRow row = rows[i];
                TABSCampaignAsset asset = row?.Asset;
                if (asset == null) continue;
                string name = asset.Entity != null ? asset.Entity.Name : ModL10n.T("campaign_fallback");
                GUILayout.BeginHorizontal("box");
                // The texture is checked as well because the label draws the texture, not the
                // sprite.
                if (row.Icon != null && row.Icon.texture != null) {
                    GUILayout.Label(row.Icon.texture, GUILayout.Width(64), GUILayout.Height(64));
                } else {
                    // Reserve space for missing icons
                    GUILayout.Label("", GUILayout.Width(64), GUILayout.Height(64));
                }
                GUILayout.BeginVertical();
                GUILayout.Label(name, lbl);
                int levelCount = asset.LevelsInCampaign != null ? asset.LevelsInCampaign.Length : 0;
                GUILayout.Label(ModL10n.F("level_count", levelCount), lbl);
                GUILayout.EndVertical();
                GUILayout.FlexibleSpace();
                // Before returning early, the open horizontal group and the scroll view are closed
                // so the GUILayout begin and end calls stay paired.
                if (GUILayout.Button(ModL10n.T("select"), btn, GUILayout.Width(80), GUILayout.Height(64))) {
                    visible = false;
                    onSelected?.Invoke(asset);
                    GUILayout.EndHorizontal();
                    GUILayout.EndScrollView();
                    return;
                }
                GUILayout.EndHorizontal();
                GUILayout.Space(5);
            }
            // With no rows, a message takes the place of the list.
            if (rows.Count == 0)
                GUILayout.Label(ModL10n.T("no_campaigns"), lbl);
            GUILayout.EndScrollView();

            if (GUILayout.Button(ModL10n.T("cancel"), btn)) {
                visible = false;
                onCancelled?.Invoke();
            }
            // Called last so that clicks elsewhere in the window drag it.
            GUI.DragWindow();
        }

        /// <summary>
        /// Styles copy GUI.skin, which is only read inside OnGUI. windowStyle alone marks whether
        /// all three have been built.
        /// </summary>
        private void EnsureStyles() {
            if (windowStyle == null) {
                windowStyle = new GUIStyle(GUI.skin.window) { fontSize = 16 };
                labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true };
                buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 14 };
            }
        }

        /// <summary>
        /// Shared by Show, LoadIcons, the icon callbacks and DrawWindow.
        /// </summary>
        private readonly List<CampaignRow> rows = new List<CampaignRow>();
        private class CampaignRow {
            public TABSCampaignAsset Asset;
            public Sprite Icon;
        }
    }
}
