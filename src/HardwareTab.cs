/*
 * Draws the hardware screen as one of two views, chosen each frame by the persisted showCatalogue
 * flag. The owned view walks the company's datacentres, skipping any with no hardware, and draws a
 * boxed section for each, with a column header and one row per hardware record. The catalogue
 * lists HardwareCatalogue entries, towers first and then servers, each sorted by ascending
 * training compute. Every catalogue entry is marked available or locked according to the research
 * tier it maps to.
 */
using System.Linq;
using UnityEngine;

namespace KSPAICorp
{
    /// <summary>Inventory of all computer hardware: owned AI hardware is grouped
    /// by datacentre; the catalogue shows every part kind, its preconfigured
    /// GPU configuration and aggregate specs, and whether it is unlocked.</summary>
    public class HardwareTab : AICorpTab
    {
        public override string Title { get { return "Hardware"; } }
        /// <summary>
        /// Kept on the tab instance so the chosen view survives the per-frame IMGUI redraw; false
        /// by default, so the company view shows first.
        /// </summary>
        bool showCatalogue;

        public override void Draw(AICorpScenario sc, AICorpUI ui)
        {
            GUILayout.BeginHorizontal();
            // The active view's button gets the TabOn style. A click sets the flag before the
            // check below reads it, so the switch shows in the same frame.
            if (GUILayout.Button("Company hardware", showCatalogue ? UIKit.TabOff : UIKit.TabOn, GUILayout.Width(180)))
                showCatalogue = false;
            if (GUILayout.Button("Hardware catalogue", showCatalogue ? UIKit.TabOn : UIKit.TabOff, GUILayout.Width(180)))
                showCatalogue = true;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);

            if (showCatalogue)
            {
                // Returning here keeps the owned view from being drawn under the catalogue.
                DrawCatalogue();
                return;
            }

            DrawOwned(sc.Company);
        }

        void DrawOwned(CompanyState c)
        {
            // Any is false for an empty datacentre list as well as for one where every datacentre
            // is empty, so both cases show this message instead of nothing.
            if (!c.datacentres.Any(d => d.hardware.Count > 0))
            {
                GUILayout.Label("No computer hardware registered yet. Hardware is discovered automatically " +
                    "when you connect a datacentre.", UIKit.Wrap);
                return;
            }

            foreach (var d in c.datacentres)
            {
                // The skip comes before BeginVertical, so the Begin/End pairs stay balanced for
                // skipped datacentres.
                if (d.hardware.Count == 0) continue;
                GUILayout.BeginVertical(UIKit.Box);
                GUILayout.BeginHorizontal();
                GUILayout.Label(d.name, UIKit.Header);
                GUILayout.FlexibleSpace();
                GUILayout.Label(d.StatusText, UIKit.StatusStyle(d));
                GUILayout.EndHorizontal();

                HeaderRow();
                foreach (var h in d.hardware) Row(d, h);
                GUILayout.EndVertical();
            }
        }

        /// <summary>
        /// Each fixed width must match the same column in Row for the header to line up; Status has
        /// no width and takes the remaining space.
        /// </summary>
        static void HeaderRow()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Part", UIKit.Bold, GUILayout.Width(170));
            GUILayout.Label("GPUs", UIKit.Bold, GUILayout.Width(210));
            GUILayout.Label("VRAM", UIKit.Bold, GUILayout.Width(65));
            GUILayout.Label("Compute", UIKit.Bold, GUILayout.Width(95));
            GUILayout.Label("Power", UIKit.Bold, GUILayout.Width(70));
            GUILayout.Label("Temp", UIKit.Bold, GUILayout.Width(70));
            GUILayout.Label("Load", UIKit.Bold, GUILayout.Width(45));
            GUILayout.Label("Status", UIKit.Bold);
            GUILayout.EndHorizontal();
        }

        static void Row(DatacentreRecord d, HardwareRecord h)
        {
            // Spec can be null, and then the spec-based columns show "?" or "-" instead of
            // figures.
            var spec = h.Spec;
            var status = d.StatusFor(h);
            GUILayout.BeginHorizontal();
            GUILayout.Label(h.Title, UIKit.Label, GUILayout.Width(170));
            GUILayout.Label(spec != null ? spec.GpuConfigText : "?", UIKit.Label, GUILayout.Width(210));
            GUILayout.Label(spec != null ? Fmt.VramGB(spec.TotalVramGB) : "-", UIKit.Label, GUILayout.Width(65));
            GUILayout.Label(spec != null ? Fmt.TFlops(spec.TotalTrainingTFlops) : "-", UIKit.Label, GUILayout.Width(95));
            // Power comes from the spec at the current load only while the unit is on; otherwise
            // it reads "0 W".
            GUILayout.Label(spec != null && h.IsOn ? Fmt.Watts(spec.PowerW(h.load)) : "0 W", UIKit.Label, GUILayout.Width(70));
            // Temperature is shown whether or not the unit is on, using the last recorded value.
            GUILayout.Label(Fmt.TempC(h.lastTempK), UIKit.Label, GUILayout.Width(70));
            // A switched-off unit shows 0 load even if a nonzero load is still stored.
            GUILayout.Label(Fmt.Pct(h.IsOn ? h.load : 0d, "0"), UIKit.Label, GUILayout.Width(45));
            GUILayout.Label(UIKit.HardwareStatusText(status), UIKit.HardwareStyle(status));
            GUILayout.EndHorizontal();
        }

        void DrawCatalogue()
        {
            GUILayout.Label("Every computer part is a complete, preconfigured system. GPU figures are " +
                "approximate public peak numbers used for gameplay, not benchmarks.", UIKit.Small);

            // Only these two kinds are listed, in this order; entries of any other kind never
            // appear.
            foreach (var kind in new[] { HardwareKind.Tower, HardwareKind.Server })
            {
                GUILayout.Label(kind == HardwareKind.Tower ? "Tower PCs" : "Servers", UIKit.Header);
                // Ascending order, so an entry with 50 TFLOPS is listed before one with 200.
                foreach (var s in HardwareCatalogue.Hardware.Where(h => h.kind == kind)
                                                            .OrderBy(h => h.TotalTrainingTFlops))
                {
                    var tier = HardwareCatalogue.TierFor(s);
                    var unlocked = ResearchService.IsTierUnlocked(tier);
                    GUILayout.BeginVertical(UIKit.Box);
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(s.displayName, UIKit.Bold, GUILayout.Width(220));
                    GUILayout.Label(s.GpuConfigText, UIKit.Label, GUILayout.Width(300));
                    GUILayout.FlexibleSpace();
                    // A locked entry names its tier's title, or "?" when TierFor returned no tier.
                    GUILayout.Label(unlocked ? "Available" : "Locked (" + (tier != null ? tier.title : "?") + ")",
                        unlocked ? UIKit.Good : UIKit.Warn);
                    GUILayout.EndHorizontal();
                    var g = s.Gpu;
                    // Both spec lines need the GPU record; without one, only the name row and
                    // status are drawn.
                    if (g != null)
                        GUILayout.Label(Fmt.VramGB(s.TotalVramGB) + " VRAM (" + Fmt.VramGB(g.vramGB) + "/GPU) • " +
                            Fmt.TFlops(s.TotalTrainingTFlops) + " • " +
                            Fmt.Num(s.TotalBandwidthGBs, "0") + " GB/s • " +
                            Fmt.Watts(s.IdlePowerW) + " idle / " + Fmt.Watts(s.MaxPowerW) + " max", UIKit.Small);
                    if (g != null)
                        GUILayout.Label("Precisions: " + s.PrecisionSupportText + " • node network " +
                            Fmt.Num(s.nodeNetworkGBs, "0.###") + " GB/s • GPU link " + Fmt.Num(g.interconnectGBs, "0") +
                            " GB/s • shuts down at " + Fmt.TempC(s.maxOperatingTempK), UIKit.Small);
                    // The GPU description line is drawn only when there is a GPU and its
                    // description is non-empty.
                    if (g != null && !string.IsNullOrEmpty(g.description))
                        GUILayout.Label(g.description, UIKit.Muted);
                    GUILayout.EndVertical();
                }
            }
        }
    }
}
