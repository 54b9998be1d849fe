/*
 * Draws two tabs of the company window with Unity IMGUI, rebuilding every control on each GUI
 * pass. ResearchTab reads unlock state from ResearchService and HardwareCatalogue, lists every
 * tier with its GPUs and hardware, and in sandbox progression offers buttons that spend research
 * points. SettingsTab writes edits straight into the live CompanyState and AICorpSettings. It
 * notifies NetworkService when the range changes or settings are reset, and EditorFilter when
 * sandbox progression is toggled. State that must outlive one pass is kept in fields: the last
 * unlock error, the pending name, the dissolve confirmation step and the two picker toggles.
 */
using System;
using System.Linq;
using UnityEngine;

namespace KSPAICorp
{
    /// <summary>The Research tab: which hardware is unlocked, and (in Sandbox) how to unlock it.</summary>
    public class ResearchTab : AICorpTab
    {
        public override string Title => "Research";
        /// <summary>
        /// Holds the last failed unlock reason across GUI passes until a later unlock succeeds and
        /// sets it back to null.
        /// </summary>
        private string message;

        public override void Draw(AICorpScenario sc, AICorpUI ui)
        {
            // Tech-tree mode is checked first, so the sandbox text appears only when the save does
            // not use the tech tree; if neither applies, no intro text is drawn.
            if (ResearchService.UsesTechTree)
            {
                GUILayout.Label("AI hardware is unlocked in the Research & Development building. Look for the AI Computing nodes at the bottom of the tech tree.", UIKit.Wrap);
                if (ResearchAndDevelopment.Instance != null)
                    UIKit.Stat("Available science", Fmt.Num(ResearchAndDevelopment.Instance.Science, "0.#"));
            }
            else if (ResearchService.IsSandbox)
            {
                if (!sc.Settings.respectProgressionInSandbox)
                {
                    GUILayout.Label("Sandbox mode: all AI hardware is available. To play with the hardware progression, enable \"Respect AI hardware progression in Sandbox\" in Company Settings.", UIKit.Wrap);
                }
                else
                {
                    GUILayout.Label("Sandbox progression is on. Your online datacentres earn research points from their compute; spend them here to unlock hardware tiers. Locked hardware is hidden in the VAB/SPH.", UIKit.Wrap);
                    UIKit.Stat("Research points", Fmt.Num(sc.sandboxResearchPoints, "0.0"));
                    // The service rate is per second; multiplying by 3600 shows it per hour, so
                    // 0.002 points/s displays as 7.2 points / hour.
                    double perHour = ResearchService.SandboxPointsPerSecond(sc.Company, sc.Settings) * 3600.0;
                    UIKit.Stat("Earning", Fmt.Num(perHour, "0.###") + " points / hour");
                }
            }

            if (!string.IsNullOrEmpty(message)) GUILayout.Label(message, UIKit.Warn);

            GUILayout.Space(6);
            foreach (TechTier tier in HardwareCatalogue.Tiers)
            {
                bool unlocked = ResearchService.IsTierUnlocked(tier);
                GUILayout.BeginVertical(UIKit.Box);

                GUILayout.BeginHorizontal();
                GUILayout.Label(tier.title, UIKit.Header, GUILayout.Width(300));
                // A cost of zero or less shows "Free" instead of a science number.
                GUILayout.Label(tier.scienceCost > 0 ? tier.scienceCost + " science" : "Free", UIKit.Bold, GUILayout.Width(120));
                GUILayout.FlexibleSpace();
                GUILayout.Label(unlocked ? "Unlocked" : "Locked", unlocked ? UIKit.Good : UIKit.Warn);
                GUILayout.EndHorizontal();

                GUILayout.Label("GPUs: " + string.Join(", ", tier.Gpus.Select(g => g.displayName).ToArray()), UIKit.Label);
                // Collects the hardware whose tier, as resolved by TierFor, equals this tier; an
                // empty result prints "-".
                string[] tierHw = HardwareCatalogue.Hardware.Where(h => HardwareCatalogue.TierFor(h) == tier)
                    .Select(h => h.displayName).ToArray();
                GUILayout.Label("Hardware: " + (tierHw.Length > 0 ? string.Join(", ", tierHw) : "-"), UIKit.Small);

                // In tech-tree mode the node id is shown only for tiers that are still locked,
                // telling the player which R&D node to buy.
                if (ResearchService.UsesTechTree && !unlocked)
                    GUILayout.Label("Tech node: " + tier.title + " (" + tier.techNode + ")", UIKit.Muted);

                if (ResearchService.SandboxProgressionActive && !unlocked)
                {
                    // The button is enabled only when prerequisites are met and the points cover
                    // the cost. For example, 40 points against a cost of 50 leaves it disabled.
                    bool can = ResearchService.PrerequisitesMet(tier) && sc.sandboxResearchPoints >= tier.scienceCost;
                    // GUI.enabled is global IMGUI state; it must be restored to true after the
                    // button, or every later control in the window would also be greyed out.
                    GUI.enabled = can;
                    if (GUILayout.Button("Unlock for " + tier.scienceCost + " research points", UIKit.Button, GUILayout.Width(260)))
                    {
                        string reason;
                        // TrySandboxUnlock can still refuse; its reason is kept for display at the
                        // top of the tab, and a success clears any earlier message.
                        message = ResearchService.TrySandboxUnlock(tier, out reason) ? null : reason;
                    }
                    GUI.enabled = true;
                }
                GUILayout.EndVertical();
            }
        }
    }

    /// <summary>Company-level settings: identity, and the tunable multipliers (network range, power, heat, training).</summary>
    public class SettingsTab : AICorpTab
    {
        public override string Title => "Company Settings";

        /// <summary>
        /// Kept as an instance field so the same picker object, with whatever state it holds, is
        /// reused across GUI passes.
        /// </summary>
        private readonly LogoPicker logoPicker = new LogoPicker();
        private string editName;
        private int dissolveStep;
        private bool showLogo, showColour;

        /// <summary>
        /// Clearing editName makes the next Draw reload it from the current company name. Zeroing
        /// dissolveStep drops a half-finished dissolve confirmation whenever the tab is reopened.
        /// </summary>
        public override void OnSelected()
        {
            editName = null;
            dissolveStep = 0;
            foreach (string id in NumberIds) UIKit.ResetNumberField(id);
        }

        /// <summary>
        /// Every NumberField id used in Draw, so adding a number field means adding its id here
        /// or its box will not be reset when the tab is selected or the settings are reset.
        /// </summary>
        private static readonly string[] NumberIds = { "range", "powerScale", "heatScale", "radKW", "passive", "tts", "mfu", "memOv", "memRes", "penalty", "connBw", "dataCost", "licRate" };

        /// <summary>One tunable multiplier: a labelled number box, copying its value back.</summary>
        private static void Num(string label, string id, ref double value, double min, double max)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, UIKit.Label, GUILayout.Width(240));
            value = UIKit.NumberField(id, value, min, max, GUILayout.Width(110));
            GUILayout.EndHorizontal();
        }

        public override void Draw(AICorpScenario sc, AICorpUI ui)
        {
            CompanyState co = sc.Company;
            AICorpSettings s = sc.Settings;

            // Lazily seeds the edit box from the company name, so typed text survives between
            // passes without being overwritten.
            if (editName == null) editName = co.name;
            GUILayout.BeginVertical(UIKit.Box);
            GUILayout.Label("Identity", UIKit.Header);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Company name", UIKit.Label, GUILayout.Width(150));
            editName = UIKit.TextField("settingsName", editName, GUILayout.Width(280));
            // Rename is enabled only for a trimmed, non-empty name that differs from the current
            // one. A name that differs only by surrounding spaces counts as unchanged.
            GUI.enabled = editName.Trim().Length > 0 && editName.Trim() != co.name;
            if (GUILayout.Button("Rename", UIKit.SmallButton, GUILayout.Width(70))) co.name = editName.Trim();
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            // Both pickers can be several rows deep - keep them behind a toggle
            // instead of showing them permanently.
            showColour = GUILayout.Toggle(showColour, " Change company colour", UIKit.Toggle);
            // The picker returns a colour on every pass while open, and it is assigned directly,
            // so changes apply immediately.
            if (showColour) co.color = ColorPicker.Draw(co.color);
            showLogo = GUILayout.Toggle(showLogo, " Change company logo", UIKit.Toggle);
            if (showLogo) co.logoUrl = logoPicker.Draw(co.logoUrl, 160);
            GUILayout.EndVertical();

            GUILayout.BeginVertical(UIKit.Box);
            GUILayout.Label("Networking", UIKit.Header);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Connector range (km)", UIKit.Label, GUILayout.Width(200));
            double rangeKm = UIKit.NumberField("range", s.networkRangeKm, 1, s.maxNetworkRangeKm, GUILayout.Width(110));
            // NetworkService is marked dirty only when the value actually changes, not on every
            // redraw. The field clamps input to between 1 km and the configured maximum.
            if (rangeKm != s.networkRangeKm) { s.networkRangeKm = rangeKm; NetworkService.MarkDirty(); }
            // The maximum is stored in km, so it is multiplied by 1000 to pass metres to
            // Fmt.Distance: 150,000 km becomes 150,000,000 m.
            GUILayout.Label("= " + Fmt.Distance(s.EffectiveRangeMetres) + " (max " + Fmt.Distance(s.maxNetworkRangeKm * 1000.0) + ")", UIKit.Muted);
            GUILayout.EndHorizontal();
            GUILayout.Label("Default 150,000 km covers the whole Kerbin system (Mun and Minmus). Interplanetary distances (Kerbin–Duna ≥ ~7 million km) are always beyond the hard maximum.", UIKit.Small);
            GUILayout.EndVertical();

            GUILayout.BeginVertical(UIKit.Box);
            GUILayout.Label("Power and heat", UIKit.Header);
            GUILayout.BeginHorizontal();
            GUILayout.Label("EC/s per real kW", UIKit.Label, GUILayout.Width(200));
            // Unlike the range, power and heat scales are written back every pass with no dirty
            // notification.
            s.powerScale = UIKit.NumberField("powerScale", s.powerScale, 0, 10, GUILayout.Width(110));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Heat (kW per real kW)", UIKit.Label, GUILayout.Width(200));
            s.heatScale = UIKit.NumberField("heatScale", s.heatScale, 0, 10, GUILayout.Width(110));
            GUILayout.EndHorizontal();
            Num("Radiator kW per 'xfer' unit", "radKW", ref s.radiatorKWPerTransfer, 0, 1);
            Num("Passive cooling factor", "passive", ref s.passiveCoolingFactor, 0, 5);
            s.backgroundPower = GUILayout.Toggle(s.backgroundPower, " Simulate power for unloaded datacentres (solar, RTGs, converters, batteries)", UIKit.Toggle);
            s.backgroundThermal = GUILayout.Toggle(s.backgroundThermal, " Simulate heat for unloaded / time-warped datacentres", UIKit.Toggle);
            GUILayout.EndVertical();

            GUILayout.BeginVertical(UIKit.Box);
            GUILayout.Label("Training simulation", UIKit.Header);
            Num("Training speed multiplier", "tts", ref s.trainingTimeScale, 0.001, 1000000);
            Num("Compute efficiency (MFU)", "mfu", ref s.computeEfficiency, 0.05, 1);
            Num("Memory overhead fraction", "memOv", ref s.memoryOverheadFraction, 0, 2);
            Num("Reserved VRAM per GPU (GB)", "memRes", ref s.memoryReservedGB, 0, 16);
            Num("Shutdown penalty fraction", "penalty", ref s.shutdownPenaltyFraction, 0, 1);
            Num("Connector bandwidth (GB/s)", "connBw", ref s.connectorBandwidthGBs, 0.01, 10000);
            GUILayout.Label("A multiplier above 1 makes training faster than real hardware would be. The penalty (default 0.10) is the share of progress lost when a datacentre in use shuts down.", UIKit.Small);
            GUILayout.EndVertical();

            GUILayout.BeginVertical(UIKit.Box);
            GUILayout.Label("Finances", UIKit.Header);
            GUILayout.Label(FinanceService.ModeText, UIKit.Small);
            Num("Data cost (funds / B tokens)", "dataCost", ref s.dataCostPerBillionTokens, 0, 1000000);
            s.licensingEnabled = GUILayout.Toggle(s.licensingEnabled, " Allow licensing trained models for income (Career)", UIKit.Toggle);
            Num("Licensing (funds/day per capability)", "licRate", ref s.licensingFundsPerDayPerCapability, 0, 1000000);
            GUILayout.EndVertical();

            GUILayout.BeginVertical(UIKit.Box);
            GUILayout.Label("Research", UIKit.Header);
            // The previous value is captured so that EditorFilter is refreshed only on the pass
            // where the toggle flips.
            bool prevSandbox = s.respectProgressionInSandbox;
            s.respectProgressionInSandbox = GUILayout.Toggle(s.respectProgressionInSandbox, " Respect AI hardware progression in Sandbox", UIKit.Toggle);
            if (prevSandbox != s.respectProgressionInSandbox) EditorFilter.RefreshIfActive();
            GUILayout.Label(ResearchService.IsSandbox ? "This is a Sandbox save." : "This save uses the tech tree; this option only affects Sandbox saves.", UIKit.Small);
            GUILayout.EndVertical();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Reset settings to defaults", UIKit.SmallButton, GUILayout.Width(200)))
            {
                // Swaps in a fresh settings object and resets every number box.
                sc.Settings = AICorpSettings.Defaults();
                foreach (string id in NumberIds) UIKit.ResetNumberField(id);
                NetworkService.MarkDirty();
            }
            GUILayout.FlexibleSpace();
            // Dissolving takes two clicks: the first only sets dissolveStep to 1 and shows the
            // warning. Dissolve or Cancel both return it to 0.
            if (dissolveStep == 0)
            {
                if (GUILayout.Button("Dissolve company…", UIKit.SmallButton, GUILayout.Width(150))) dissolveStep = 1;
            }
            else
            {
                GUILayout.Label("Delete ALL company records? Your vessels are not affected.", UIKit.Bad);
                if (GUILayout.Button("Dissolve", UIKit.SmallButton, GUILayout.Width(80))) { sc.DissolveCompany(); dissolveStep = 0; }
                if (GUILayout.Button("Cancel", UIKit.SmallButton, GUILayout.Width(70))) dissolveStep = 0;
            }
            GUILayout.EndHorizontal();
        }
    }
}
