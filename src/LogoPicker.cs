/*
 * Draws inline pickers for a colour and for a logo. ColorPicker.Draw takes a colour and returns
 * the edited one every frame, using preset swatches and RGB sliders. It keeps no state, so the
 * caller must store the value it returns. LogoLibrary scans the game's loaded textures once and
 * caches the sorted list of logo paths for the rest of the session; it also loads a texture by
 * path. LogoPicker draws that list as a scrolling grid, keeps only its scroll position, and
 * returns the chosen path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KSPAICorp
{
    /// <summary>
    /// A small, dependency-free colour picker: a grid of preset swatches plus R/G/B sliders and a
    /// live hex readout.  Drawn inline (no popup window).
    /// </summary>
    public static class ColorPicker
    {
        /// <summary>
        /// There are twelve swatches, all drawn in one horizontal row.
        /// </summary>
        private static readonly Color[] presets = new Color[]
        {
            new Color(0.25f, 0.60f, 1.00f), new Color(0.10f, 0.85f, 0.75f), new Color(0.35f, 0.85f, 0.30f),
            new Color(0.95f, 0.80f, 0.20f), new Color(1.00f, 0.55f, 0.15f), new Color(0.95f, 0.25f, 0.25f),
            new Color(0.90f, 0.30f, 0.70f), new Color(0.60f, 0.40f, 1.00f), new Color(0.90f, 0.90f, 0.92f),
            new Color(0.45f, 0.48f, 0.52f), new Color(0.12f, 0.12f, 0.14f), new Color(0.55f, 0.35f, 0.20f)
        };

        public static Color Draw(Color current)
        {
            GUILayout.BeginHorizontal();
            foreach (var c in presets)
            {
                Rect r = GUILayoutUtility.GetRect(26f, 26f, GUILayout.Width(26f), GUILayout.Height(26f));
                // Clicking a swatch replaces the whole colour, and the sliders below then show the
                // new value and can adjust it in the same frame.
                if (GUI.Button(r, GUIContent.none)) current = c;
                // The swatch is drawn after its button and inset three pixels, so the button's
                // frame shows as a border around it.
                UIKit.ColorRect(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6), c);
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            current.r = Slider("R", current.r);
            current.g = Slider("G", current.g);
            current.b = Slider("B", current.b);
            // Alpha is forced to 1, so a translucent input colour comes back opaque.
            current.a = 1f;

            GUILayout.BeginHorizontal();
            // The hex readout leaves out alpha; pure red (1, 0, 0) reads FF0000.
            GUILayout.Label("Preview  #" + ColorUtility.ToHtmlStringRGB(current), UIKit.Label, GUILayout.Width(150f));
            UIKit.ColorRect(GUILayoutUtility.GetRect(120f, 18f, GUILayout.Width(120f)), current);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            return current;
        }

        private static float Slider(string label, float v)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, UIKit.Label, GUILayout.Width(18f));
            v = GUILayout.HorizontalSlider(v, 0f, 1f, GUILayout.Width(260f));
            // The readout shows the channel on a 0–255 scale, so 0.2 shows as 51.
            GUILayout.Label(Mathf.RoundToInt(v * 255f).ToString(), UIKit.Label, GUILayout.Width(36f));
            GUILayout.EndHorizontal();
            return v;
        }
    }

    /// <summary>
    /// Enumerates every texture the game has loaded that looks like a logo: our own Logos folder
    /// first, then the Flags folders (excluding the stock Agencies flags).
    /// </summary>
    public static class LogoLibrary
    {
        /// <summary>
        /// Null until All is first read. The list is then filled once and never rebuilt, so
        /// textures loaded later do not appear in it.
        /// </summary>
        private static List<string> urls;

        public static IList<string> All
        {
            get
            {
                if (urls != null) return urls;
                urls = new List<string>();
                // The list is cached before this check, so when the database is not available the
                // empty list is what later reads return.
                if (GameDatabase.Instance == null) return urls;

                var ours    = new List<string>();
                var others  = new List<string>();
                foreach (var ti in GameDatabase.Instance.databaseTexture)
                {
                    // Unnamed entries and normal maps are skipped. The add-on's own Logos folder
                    // is matched by path prefix, and any Flags folder by substring unless the path
                    // also contains /Agencies/.
                    if (ti == null || string.IsNullOrEmpty(ti.name) || ti.isNormalMap) continue;
                    if (ti.name.StartsWith(AICorpConstants.LogoFolder)) ours.Add(ti.name);
                    else if (ti.name.Contains("/Flags/") && !ti.name.Contains("/Agencies/")) others.Add(ti.name);
                }
                // Each group is sorted on its own, so the add-on's own logos always come before
                // the flags.
                ours.Sort(); others.Sort();
                urls.AddRange(ours);
                urls.AddRange(others);
                return urls;
            }
        }

        public static Texture2D Get(string url)
        {
            // Returns null for an empty path or when no texture database exists.
            return string.IsNullOrEmpty(url) || GameDatabase.Instance == null ? null
                 : GameDatabase.Instance.GetTexture(url, false);
        }

        /// <summary>
        /// The first listed path, or an empty string when no logos were found.
        /// </summary>
        public static string Default { get { return All.FirstOrDefault() ?? ""; } }
    }

    /// <summary>
    /// Logo chosen from a scrollable grid of the textures listed by <see cref="LogoLibrary"/>.
    /// </summary>
    public class LogoPicker
    {
        private Vector2 scroll;

        public string Draw(string current, float height = 170f)
        {
            var all = LogoLibrary.All;
            if (all.Count == 0)
            {
                GUILayout.Label("No logos found.", UIKit.Muted);
                return current;
            }

            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(height));
            // Seven logos per row, so 16 logos give rows of 7, 7 and 2.
            const int perRow = 7;
            for (int i = 0; i < all.Count; i += perRow)
            {
                GUILayout.BeginHorizontal();
                for (int j = i; j < Mathf.Min(i + perRow, all.Count); j++)
                {
                    var tex = LogoLibrary.Get(all[j]);
                    // Selection is matched by path string.
                    bool selected = all[j] == current;

                    Rect r = GUILayoutUtility.GetRect(84f, 56f, GUILayout.Width(84f), GUILayout.Height(56f));
                    // The selected cell is filled green, and because the button is drawn two
                    // pixels inside it, a green border stays visible.
                    if (selected) UIKit.ColorRect(r, UIKit.GoodColor);
                    if (GUI.Button(new Rect(r.x + 2, r.y + 2, r.width - 4, r.height - 4), GUIContent.none))
                        current = all[j];
                    // A path whose texture does not load still shows an empty, clickable button.
                    if (tex != null)
                        GUI.DrawTexture(new Rect(r.x + 5, r.y + 5, r.width - 10, r.height - 10), tex, ScaleMode.ScaleToFit);
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();

            GUILayout.Label("Custom logo: put a PNG (ideally 256×160) in GameData/KSPAICorporation/Logos/ or any Flags folder, then restart KSP.",
                UIKit.Small);
            return current;
        }
    }
}
