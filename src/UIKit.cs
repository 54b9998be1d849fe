/*
 * Builds a shared set of text styles once from the game skin, and maps datacentre, job and
 * hardware states to those styles and to status text. Callers must run Ensure before using any
 * style field, because the fields stay null until then. The drawing helpers lay out label/value
 * rows, solid colour bars and captioned progress bars through GUILayout. Text fields get control
 * names with a shared prefix, so IsTextFieldFocused can tell when the player is typing.
 * NumberField keeps the text being typed for each id in a static dictionary that lasts across
 * frames until ResetNumberField removes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace KSPAICorp
{
    /// <summary>
    /// UIKit provides the styles, status colours and small helpers shared by every tab.
    /// </summary>
    public static class UIKit
    {
        // ---------------------------------------------------------------- colours / styles
        private static bool built;

        /// <summary>
        /// These stay null until Ensure runs, so every helper below that hands one of them to
        /// GUILayout or returns one depends on Ensure having been called first.
        /// </summary>
        public static GUIStyle Title, Header, Label, Small, Wrap, Bold;
        public static GUIStyle TabOn, TabOff;
        public static GUIStyle Box, Good, Warn, Bad, Muted, Button, SmallButton, Field, Toggle;

        /// <summary>
        /// These status colours are used both by the coloured label styles built in Ensure and by
        /// callers that paint chips or bars with ColorRect.
        /// </summary>
        public static readonly Color GoodColor = new Color(0.45f, 0.95f, 0.45f);
        public static readonly Color WarnColor = new Color(1f, 0.75f, 0.25f);
        public static readonly Color BadColor  = new Color(1.0f, 0.40f, 0.35f);
        public static readonly Color MutedColor = new Color(0.65f, 0.65f, 0.65f);

        /// <summary>
        /// The flag is set before the styles are built, so calling this every frame costs one
        /// check. Each style is a new GUIStyle copied from HighLogic.Skin, so changing these styles
        /// does not change the game's own skin.
        /// </summary>
        public static void Ensure()
        {
            if (built) return; built = true;
            var skin = HighLogic.Skin;

            Label   = new GUIStyle(skin.label) { wordWrap = false };
            Wrap    = new GUIStyle(skin.label) { wordWrap = true };
            Small   = new GUIStyle(skin.label) { fontSize = 11, wordWrap = true };
            Bold    = new GUIStyle(skin.label) { fontStyle = FontStyle.Bold };
            Title   = new GUIStyle(skin.label) { fontSize = 20, fontStyle = FontStyle.Bold };
            Header  = new GUIStyle(skin.label) { fontSize = 15, fontStyle = FontStyle.Bold };
            Box     = new GUIStyle(skin.box) { padding = new RectOffset(8, 8, 6, 6), margin = new RectOffset(2, 2, 3, 3) };
            Button  = new GUIStyle(skin.button);
            SmallButton = new GUIStyle(skin.button) { fontSize = 11, padding = new RectOffset(4, 4, 2, 2) };
            TabOff  = new GUIStyle(skin.button) { fontSize = 12 };
            TabOn   = new GUIStyle(skin.button) { fontSize = 12, fontStyle = FontStyle.Bold };
            // The selected tab draws its normal state with the skin button's pressed look, so it
            // appears held down.
            TabOn.normal = skin.button.active;
            Field   = new GUIStyle(skin.textField);
            Toggle  = new GUIStyle(skin.toggle);

            Good  = Colored(skin.label, GoodColor);
            Warn  = Colored(skin.label, WarnColor);
            Bad   = Colored(skin.label, BadColor);
            Muted = Colored(skin.label, MutedColor);
        }

        private static GUIStyle Colored(GUIStyle baseStyle, Color c)
        {
            // Only the normal-state text colour changes and word wrap is turned on; the hover and
            // active states keep the skin's colours.
            var s = new GUIStyle(baseStyle) { wordWrap = true };
            s.normal.textColor = c;
            return s;
        }

        /// <summary>
        /// Checks run in priority order: online is green before destroyed is tested, destroyed is
        /// red, any other non-operational state is grey, and an operational datacentre that is not
        /// online falls through to amber.
        /// </summary>
        public static GUIStyle StatusStyle(DatacentreRecord d)
        {
            if (d.IsOnline) return Good;
            if (d.lifecycle == DatacentreLifecycle.Destroyed) return Bad;
            if (!d.IsOperational) return Muted;
            return Warn;
        }

        // ---------------------------------------------------------------- drawing helpers

        /// <summary>Solid coloured rectangle (for status chips and bars).</summary>
        public static void ColorRect(Rect r, Color c)
        {
            // A tinted white texture gives a solid fill, and GUI.color is put back afterwards so
            // the tint does not spill onto later controls.
            var prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        /// <summary>Full-width coloured bar / horizontal rule.</summary>
        public static void ColorBar(Color c, float height = 4f)
        {
            // Reserves a row of the given height that stretches across the full width available in
            // the current layout group.
            var r = GUILayoutUtility.GetRect(1f, height, GUILayout.ExpandWidth(true));
            ColorRect(r, c);
        }

        /// <summary>A label/value row.</summary>
        public static void Stat(string label, string value, float labelWidth = 220f)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, Label, GUILayout.Width(labelWidth));
            GUILayout.Label(value, Bold);
            GUILayout.EndHorizontal();
        }

        public static void Stat(string label, string value, GUIStyle valueStyle, float labelWidth = 220f)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, Label, GUILayout.Width(labelWidth));
            GUILayout.Label(value, valueStyle);
            GUILayout.EndHorizontal();
        }

        /// <summary>Coloured progress bar with a caption drawn over it.</summary>
        public static void ProgressBar(double fraction, Color fill, string caption = null, float height = 16f)
        {
            if (barLabel == null)
            {   // built lazily from the live skin, caption text in white
                barLabel = new GUIStyle(HighLogic.Skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 11, fontStyle = FontStyle.Bold };
                barLabel.normal.textColor = Color.white;
            }

            Rect r = GUILayoutUtility.GetRect(1f, height, GUILayout.ExpandWidth(true));
            // The dark background is always drawn, and the fill sits one pixel inside it on every
            // side. For example, a fraction of 0.25 on a 202-pixel rect gives a fill (202 − 2) ×
            // 0.25 = 50 pixels wide; a fraction above 1 draws a full bar.
            ColorRect(r, new Color(0.10f, 0.10f, 0.12f, 0.9f));
            float f = Mathf.Clamp01((float)fraction);
            if (f > 0) ColorRect(new Rect(r.x + 1, r.y + 1, (r.width - 2) * f, r.height - 2), fill);
            // The caption is centred over the whole bar, including the unfilled part.
            if (caption != null) GUI.Label(r, caption, barLabel);
        }

        private static GUIStyle barLabel;

        /// <summary>Coloured marker lines used for inline validation feedback.</summary>
        public static void Warning(string text) { GUILayout.Label("» " + text, Warn); }
        public static void Error(string text)   { GUILayout.Label("× " + text, Bad); }
        public static void Ok(string text)      { GUILayout.Label("✓ " + text, Good); }

        // ---------------------------------------------------------------- status helpers

        public static GUIStyle JobStyle(JobState s)
        {
            // Running and completed are both green, waiting and paused are amber, and any other
            // job state is grey.
            switch (s)
            {
                case JobState.Running: return Good;
                case JobState.Completed: return Good;
                case JobState.Waiting: return Warn;
                case JobState.Paused: return Warn;
                default: return Muted;
            }
        }

        /// <summary>
        /// Removed and any unlisted status fall through to grey; Idle gets the plain label style
        /// rather than a status colour.
        /// </summary>
        public static GUIStyle HardwareStyle(HardwareStatus s)
        {
            switch (s)
            {
                case HardwareStatus.Training: return Good;
                case HardwareStatus.Idle: return Label;     // normal KSP text colour — healthy but not doing anything
                case HardwareStatus.Overheated: return Bad;
                case HardwareStatus.PowerLost: return Bad;
                case HardwareStatus.DatacentreOffline: return Warn;
                case HardwareStatus.SwitchedOff: return Warn;
                case HardwareStatus.Destroyed: return Bad;
                default: return Muted;
            }
        }

        /// <summary>
        /// Destroyed, and any status not listed here, returns "Destroyed".
        /// </summary>
        public static string HardwareStatusText(HardwareStatus s)
        {
            switch (s)
            {
                case HardwareStatus.Training: return "Training";
                case HardwareStatus.Idle: return "Online, idle";
                case HardwareStatus.SwitchedOff: return "Switched off";
                case HardwareStatus.Overheated: return "OVERHEATED";
                case HardwareStatus.PowerLost: return "Power failure";
                case HardwareStatus.DatacentreOffline: return "Datacentre offline";
                case HardwareStatus.Removed: return "Removed";
                default: return "Destroyed";
            }
        }

        /// <summary>Single-line text field.  Its control is named with a common prefix so
        /// <see cref="IsTextFieldFocused"/> can tell when the player is typing.</summary>
        public const string TextFieldPrefix = "AICorp_txt_";

        /// <summary>
        /// A null value is shown as empty, and input is capped at 64 characters. The id becomes
        /// part of the control name that IsTextFieldFocused checks.
        /// </summary>
        public static string TextField(string id, string value, params GUILayoutOption[] opts)
        {
            GUI.SetNextControlName(TextFieldPrefix + id);
            return GUILayout.TextField(value ?? "", 64, Field, opts);
        }

        /// <summary>
        /// Holds the raw text typed into each NumberField, keyed by id. Entries last across frames
        /// until ResetNumberField removes them, so two fields given the same id share one buffer.
        /// </summary>
        private static readonly Dictionary<string, string> numBuffers = new Dictionary<string, string>();

        /// <summary>A numeric text box that stays editable.  The string being typed is kept separately from the underlying
        /// value — otherwise <c>float.TryParse(ToString())</c> reformats every keystroke and makes decimals impossible to enter.</summary>
        public static double NumberField(string id, double value, double min, double max, params GUILayoutOption[] opts)
        {
            string text;
            // The value is formatted only when no buffer exists yet, using invariant culture and
            // at most three decimals: 2.5 gives "2.5" and 1.23456 gives "1.235".
            if (!numBuffers.TryGetValue(id, out text)) text = value.ToString("0.###", CultureInfo.InvariantCulture);

            GUI.SetNextControlName(TextFieldPrefix + id);
            string edited = GUILayout.TextField(text, 16, Field, opts);
            // The edited text is stored back every frame, so once a buffer exists it decides what
            // the box shows. A value changed elsewhere does not appear in the box until
            // ResetNumberField is called.
            numBuffers[id] = edited;

            double parsed;
            // Parsing uses invariant culture, so "." is the decimal separator. The result is
            // clamped to [min, max]: typing "150" with a max of 100 returns 100 while the box
            // still shows "150".
            if (double.TryParse(edited, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                return Math.Max(min, Math.Min(max, parsed));
            return value;   // still typing / not yet a valid number
        }

        /// <summary>Forget the buffered text for a field once the player has committed a different value (e.g. after launch).</summary>
        public static void ResetNumberField(string id) { numBuffers.Remove(id); }

        public static bool IsTextFieldFocused
        {
            get
            {
                // True only when the focused control's name starts with the shared prefix, as
                // names set by TextField and NumberField do.
                string name = GUI.GetNameOfFocusedControl();
                return !string.IsNullOrEmpty(name) && name.StartsWith(TextFieldPrefix);
            }
        }
    }
}
