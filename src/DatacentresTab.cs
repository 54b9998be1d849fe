/*
 * Draws the datacentre management tab: an empty-state prompt that links to the connections tab, or
 * a collapsible network overview followed by one box per datacentre record of the company.
 * Per-datacentre UI state (which detail panel is open, a rename in progress, a pending switch-off
 * or removal confirmation) lives in instance fields keyed by controllerId, so at most one rename,
 * one switch-off confirmation and one removal confirmation can be pending at once. Button handlers
 * delegate the real work to DatacentreService and HardwareService and report results through Say.
 * The message shows either at the top or inside one datacentre's box. Reference efficiency
 * estimates are shared through a static cache that is emptied every two seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KSPAICorp
{
    // Every datacentre known to the scenario, with working per-computer controls.
    public class DatacentresTab : AICorpTab
    {
        public override string Title => "Datacentres";

        /// <summary>
        /// Open detail panel per controllerId; a missing key reads as Detail.None through
        /// TryGetValue's default, so only one panel per datacentre can be open at a time.
        /// </summary>
        private readonly Dictionary<string, Detail> expanded = new Dictionary<string, Detail>();
        /// <summary>
        /// Shared edit buffer for the single rename in progress; it is reloaded from the
        /// datacentre's name whenever Rename is pressed.
        /// </summary>
        private string renameText = "";
        /// <summary>
        /// controllerId being renamed, or null; pressing Rename on another datacentre replaces it
        /// and abandons the first edit.
        /// </summary>
        private string renaming;
        /// <summary>
        /// controllerId waiting for the second "Yes" click before its record is archived; null when
        /// nothing is pending.
        /// </summary>
        private string confirmArchive;
        /// <summary>
        /// controllerId waiting for confirmation before it is switched off while jobs are active.
        /// </summary>
        private string confirmOff;
        /// <summary>
        /// Last text passed to Say; it is never cleared, it just stops being drawn once
        /// messageUntil has passed.
        /// </summary>
        private string message;
        /// <summary>
        /// Deadline in Time.realtimeSinceStartup seconds, so time warp and pause don't shorten or
        /// lengthen it.
        /// </summary>
        private float messageUntil;
        /// <summary>
        /// Which datacentre box shows the message; null means it is drawn at the top of the tab
        /// instead.
        /// </summary>
        private string messageDc;
        private bool showClusters = true;

        // Reference estimates are cached briefly; recomputing them for every cluster on every draw would be wasteful.
        private static readonly double[] referenceSizesB = { 7d, 1d, 0.1 };
        /// <summary>
        /// Keyed by the cluster's member ids and running GPU counts; static, so every instance of
        /// the tab reads and writes the same entries.
        /// </summary>
        private static readonly Dictionary<string, string> refCache = new Dictionary<string, string>();
        /// <summary>
        /// Real time of the last wholesale clear of refCache.
        /// </summary>
        private static float refCacheAt;

        /// <summary>
        /// None must stay the first member: it is default(Detail), which is what an absent
        /// dictionary entry yields.
        /// </summary>
        private enum Detail { None, Hardware, Network, Jobs }

        /// <summary>
        /// Opens the hardware panel for this id, replacing any other panel open for it; an id with
        /// no matching datacentre just leaves an unused entry.
        /// </summary>
        public void Focus(string controllerId)
        {
            expanded[controllerId] = Detail.Hardware;
        }

        /// <summary>
        /// With no datacentres it shows the prompt and returns before the overview; otherwise the
        /// overview comes first, then every datacentre box in list order.
        /// </summary>
        public override void Draw(AICorpScenario sc, AICorpUI ui)
        {
            var company = sc.Company;
            if (company.datacentres.Count == 0)
            {
                GUILayout.Label("No datacentres connected yet.", UIKit.Wrap);
                if (GUILayout.Button("Open Possible Connections", UIKit.Button, GUILayout.Width(240f)))
                {
                    ui.SelectTab<ConnectionsTab>();
                }
                return;
            }
            // The global message shows only when Say was called without a datacentre id and the
            // eight-second window hasn't expired.
            if (message != null && messageDc == null && Time.realtimeSinceStartup < messageUntil)
            {
                GUILayout.Label(message, UIKit.Warn);
            }

            DrawNetworkOverview(sc);

            // Iterating a copy means a handler that changes company.datacentres during this loop
            // doesn't invalidate the enumeration.
            foreach (var d in company.datacentres.ToList())
            {
                DrawDatacentre(sc, d);
            }
        }

        /// <summary>
        /// Overwrites any earlier message, so only the latest one is ever visible; it lasts eight
        /// real-time seconds.
        /// </summary>
        private void Say(string text, string dcId = null)
        {
            message = text;
            messageDc = dcId;
            messageUntil = Time.realtimeSinceStartup + 8f;
        }

        // ---------- networking overview ----------

        private void DrawNetworkOverview(AICorpScenario sc)
        {
            var company = sc.Company;
            // GUILayout.Button returns true only on the click, so each click flips showClusters
            // once.
            bool toggleClicked = GUILayout.Button(
                (showClusters ? "▼ " : "► ") + "Network and compute clusters",
                UIKit.SmallButton, GUILayout.Width(240f));
            if (toggleClicked)
            {
                showClusters = !showClusters;
            }
            if (!showClusters)
            {
                return;
            }
            GUILayout.BeginVertical(UIKit.Box);
            GUILayout.Label(
                "Connector range " + Fmt.Distance(sc.Settings.EffectiveRangeMetres)
                + " • link bandwidth up to " + Fmt.Num(sc.Settings.connectorBandwidthGBs, "0")
                + " GB/s, falling with distance • light-time latency applies",
                UIKit.Small);

            // Single-member clusters are standalone datacentres and are left out here; their
            // reasons appear in the role list below.
            var bigClusters = NetworkService.Clusters.Where(x => x.members.Count > 1).ToList();
            if (bigClusters.Count == 0)
            {
                GUILayout.Label(
                    "No multi-datacentre clusters right now. Datacentres need an enabled Datacentre Connector, power, and another datacentre within range.",
                    UIKit.Muted);
            }
            foreach (var c in bigClusters)
            {
                GUILayout.Label(c.Name + ": " + string.Join(", ", c.members.Select(m => m.name).ToArray()), UIKit.Bold);
                // LinkFor's bandwidth, worst distance and latency describe the whole cluster;
                // latency is in seconds, so 0.0123 s shows as "12 ms".
                var link = TrainingSimulator.LinkFor(c.members, sc.Settings);
                GUILayout.Label(
                    c.members.Sum(m => m.RunningGpuCount) + " running GPUs (" + LocationPicker.GpuMix(c.members)
                    + ") • " + Fmt.TFlops(c.members.Sum(m => m.RunningTFlops))
                    + " • usable VRAM " + Fmt.VramGB(c.members.Sum(m => m.RunningVramGB))
                    + " • network: " + Fmt.Num(link.bandwidthGBs, "0.#") + " GB/s over " + Fmt.Distance(link.worstDistance)
                    + " (" + Fmt.Num(link.latencySeconds * 1000.0, "0") + " ms)"
                    + ReferenceEfficiencyText(sc, c.members),
                    UIKit.Small);
            }

            // Every datacentre's role in the network, and why.
            GUILayout.Space(2f);
            // Uses the live list rather than a snapshot, since nothing in this loop modifies it.
            foreach (var d in company.datacentres)
            {
                GUIStyle style;
                string role = NetworkRole(d, out style);
                GUILayout.BeginHorizontal();
                GUILayout.Label(d.name, UIKit.Label, GUILayout.Width(200f));
                GUILayout.Label(role, style);
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();
        }

        // Plain-language answer to "why is my datacentre not part of the cluster?", for the overview list.
        public static string NetworkRole(DatacentreRecord d, out GUIStyle style)
        {
            style = UIKit.Muted;
            if (!d.IsOperational)
            {
                return "Registered but unavailable (" + d.StatusText + ")";
            }
            if (!d.IsOnline)
            {
                style = UIKit.Warn;
                // Strips the "Offline (" prefix and trailing ')' characters from StatusText before
                // rewrapping, so "Offline (no power)" stays "Offline (no power)" rather than
                // nesting the parentheses.
                return "Offline (" + d.StatusText.Replace("Offline (", "").TrimEnd(')') + ")";
            }
            var cluster = NetworkService.ClusterOf(d);
            if (cluster != null && cluster.members.Count > 1)
            {
                style = UIKit.Good;
                return "Online • participating in " + cluster.Name;
            }
            // Online but alone: say why.
            if (!d.hasConnector)
            {
                style = UIKit.Warn;
                return "Online • no Datacentre Connector (standalone)";
            }
            if (!d.connectorEnabled)
            {
                style = UIKit.Warn;
                return "Online • connector link disabled";
            }
            if (NetworkService.LinksFor(d).Any(l => l.status == LinkStatus.OutOfRange))
            {
                style = UIKit.Warn;
                return "Online • has a connector but every other datacentre is out of range";
            }
            // Fallback: connector installed and enabled, no peer cluster and no link reported
            // OutOfRange.
            style = UIKit.Label;
            return "Online • connector ready, no peers online";
        }

        // What the cluster is worth on a standard dense BF16 reference training of common sizes.
        // The largest reference size the cluster can train is shown.
        private static string ReferenceEfficiencyText(AICorpScenario sc, IList<DatacentreRecord> members)
        {
            // Member order matters: the same members listed in another order give a different key,
            // such as "a:8,b:4" versus "b:4,a:8".
            string key = string.Join(",", members.Select(m => m.controllerId + ":" + m.RunningGpuCount).ToArray());
            // The whole cache is emptied once more than two seconds have passed since the last
            // clear; entries don't expire one by one.
            if (Time.realtimeSinceStartup - refCacheAt > 2f)
            {
                refCache.Clear();
                refCacheAt = Time.realtimeSinceStartup;
            }
            string cached;
            if (refCache.TryGetValue(key, out cached))
            {
                return cached;
            }
            // Kept when no member has running hardware or when no reference size is feasible.
            string text = " • est. distributed efficiency n/a (no reference model fits)";
            // Pairs every running hardware record with the member datacentre it belongs to, so the
            // plan can map each computer to its site.
            var all = members.SelectMany(m => m.RunningHardware.Select(h => new KeyValuePair<HardwareRecord, DatacentreRecord>(h, m))).ToList();
            if (all.Count > 0)
            {
                // ToDictionary throws if the same HardwareRecord appears under two members, so
                // each record must belong to exactly one member.
                var owner = all.ToDictionary(x => x.Key, x => x.Value);
                foreach (double size in referenceSizesB)
                {
                    var reference = new AIModelRecord
                    {
                        name = "ref", parametersB = size, tokensB = size * 20d,
                        precisionId = "BF16", architectureId = "Dense", contextLength = 4096,
                        activationCheckpointing = true
                    };
                    // The plan gets the running hardware, an owner lookup, a link function for any
                    // subset of datacentres, and the reference model's token count.
                    var plan = TrainingSimulator.Plan(reference, all.Select(x => x.Key).ToList(), h => owner[h],
                        x => TrainingSimulator.LinkFor(x, sc.Settings), sc.Settings, reference.Tokens);
                    if (plan.feasible)
                    {
                        double efficiency = plan.commEfficiency * plan.syncEfficiency * plan.pipelineEfficiency;
                        text = " • est. distributed efficiency " + Fmt.Pct(efficiency, "0")
                            + " (" + Fmt.Num(size, "0.#") + "B BF16 reference, "
                            + plan.datacentres.Count + " datacentre" + (plan.datacentres.Count == 1 ? "" : "s") + " used)";
                        break;
                    }
                }
            }
            // The n/a text is cached as well, so an infeasible cluster isn't replanned on every
            // draw within the two-second window.
            refCache[key] = text;
            return text;
        }

        // ---------- one datacentre ----------

        private void DrawDatacentre(AICorpScenario sc, DatacentreRecord d)
        {
            Detail detail;
            // A datacentre with no entry gets Detail.None, so no panel is drawn.
            expanded.TryGetValue(d.controllerId, out detail);
            GUILayout.BeginVertical(UIKit.Box);

            // Title / rename
            GUILayout.BeginHorizontal();
            if (renaming == d.controllerId)
            {
                renameText = UIKit.TextField("rename", renameText, GUILayout.Width(240f));
                // Save is ignored while the trimmed text is empty, leaving the editor open; the
                // stored name is the trimmed text.
                if (GUILayout.Button("Save", UIKit.SmallButton, GUILayout.Width(50f)) && renameText.Trim().Length > 0)
                {
                    d.name = renameText.Trim();
                    renaming = null;
                }
                if (GUILayout.Button("Cancel", UIKit.SmallButton, GUILayout.Width(60f)))
                {
                    renaming = null;
                }
            }
            else
            {
                GUILayout.Label(d.name, UIKit.Header);
                if (GUILayout.Button("Rename", UIKit.SmallButton, GUILayout.Width(60f)))
                {
                    renaming = d.controllerId;
                    renameText = d.name;
                }
            }
            GUILayout.FlexibleSpace();
            GUILayout.Label(d.StatusText, UIKit.StatusStyle(d));
            GUILayout.EndHorizontal();

            // Overview
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(340f));
            UIKit.Stat("Celestial body", d.bodyName, 140f);
            UIKit.Stat("Location", LocationText.Of(d.location)
                + (d.location == LocationCategory.Surface ? "" : " (" + Fmt.Distance(d.altitude) + ")"), 140f);
            UIKit.Stat("Vessel", d.vesselName + (d.isLoaded ? " (loaded)" : ""), 140f);
            UIKit.Stat("Computers", d.RunningHardware.Count() + " running / " + d.ComputerCount, 140f);
            UIKit.Stat("GPUs / VRAM", d.RunningGpuCount + " / " + d.GpuCount + " GPUs • " + Fmt.VramGB(d.RunningVramGB), 140f);
            GUILayout.EndVertical();

            GUILayout.BeginVertical(GUILayout.Width(560f));
            UIKit.Stat("Compute", Fmt.TFlops(d.RunningTFlops) + " running", 140f);
            // The multiplier suffix appears only for more than one connector, e.g. "Installed,
            // link enabled (×2)".
            UIKit.Stat("Connector", d.hasConnector
                ? (d.connectorEnabled ? "Installed, link enabled" : "Installed, link disabled")
                    + (d.connectorCount > 1 ? " (×" + d.connectorCount + ")" : "")
                : "None installed", 140f);
            UIKit.Stat("Power", PowerText(sc, d), PowerStyle(sc, d), 140f);
            UIKit.Stat("Heat", HeatText(sc, d), HeatStyle(d), 140f);
            UIKit.Stat("Training", d.activeJobIds.Count == 0 ? "Idle"
                : (d.activeJobIds.Count + " job(s) • " + Fmt.Pct(d.gpuLoad, "0") + " utilisation"),
                d.activeJobIds.Count > 0 ? UIKit.Good : UIKit.Label, 140f);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();

            DrawWarnings(sc, d);

            // Datacentre-wide controls
            GUILayout.BeginHorizontal();
            // Switch, restart and cooling controls exist only for operational datacentres; detail
            // toggles are drawn for every datacentre.
            if (d.IsOperational)
            {
                // Two-step switch-off: the first click on Turn OFF with active jobs sets
                // confirmOff, and only "Turn off anyway" calls SetSwitchedOn. Switching on, or off
                // with no jobs, applies immediately.
                if (confirmOff == d.controllerId)
                {
                    GUILayout.Label("Active training here loses 10% of its progress.", UIKit.Warn);
                    if (GUILayout.Button("Turn off anyway", UIKit.SmallButton, GUILayout.Width(110f)))
                    {
                        DatacentreService.SetSwitchedOn(d, false);
                        confirmOff = null;
                    }
                    if (GUILayout.Button("Keep on", UIKit.SmallButton, GUILayout.Width(70f)))
                    {
                        confirmOff = null;
                    }
                }
                else if (GUILayout.Button(d.switchedOn ? "Turn OFF" : "Turn ON", UIKit.Button, GUILayout.Width(90f)))
                {
                    if (d.switchedOn && d.activeJobIds.Count > 0)
                    {
                        confirmOff = d.controllerId;
                    }
                    else
                    {
                        DatacentreService.SetSwitchedOn(d, !d.switchedOn);
                    }
                }
                // The condition comes first so the button is only drawn when some present computer
                // isn't On; swapping the operands of && would draw it every time.
                if (d.hardware.Any(h => h.present && h.state != HardwarePowerState.On)
                    && GUILayout.Button("Restart all computers", UIKit.SmallButton, GUILayout.Width(150f)))
                {
                    string note;
                    int restarted = HardwareService.RestartAll(d, out note);
                    Say(restarted + " computer(s) restarted." + (note != null ? " " + note : ""), d.controllerId);
                }
                // Index 0 gates the button and index 1 picks the direction: a nonzero second count
                // makes the click switch cooling off, zero makes it switch on.
                int[] radiators = DatacentreService.RadiatorCounts(d);
                if (radiators[0] > 0)
                {
                    if (GUILayout.Button(radiators[1] > 0 ? "Cooling OFF" : "Cooling ON", UIKit.SmallButton, GUILayout.Width(90f)))
                    {
                        bool on = radiators[1] == 0;
                        int changed = DatacentreService.SetCooling(d, on);
                        Say(changed + " radiator(s) switched " + (on ? "on." : "off — computers will heat up and can overheat."), d.controllerId);
                    }
                }
            }
            // Clicking the open panel's button closes it; clicking another panel's button replaces
            // it, since only one Detail is stored per datacentre.
            if (GUILayout.Button((detail == Detail.Hardware ? "▼ " : "► ") + "Hardware", UIKit.SmallButton, GUILayout.Width(100f)))
            {
                expanded[d.controllerId] = detail == Detail.Hardware ? Detail.None : Detail.Hardware;
            }
            if (GUILayout.Button((detail == Detail.Network ? "▼ " : "► ") + "Networking", UIKit.SmallButton, GUILayout.Width(110f)))
            {
                expanded[d.controllerId] = detail == Detail.Network ? Detail.None : Detail.Network;
            }
            if (GUILayout.Button((detail == Detail.Jobs ? "▼ " : "► ") + "Training jobs", UIKit.SmallButton, GUILayout.Width(120f)))
            {
                expanded[d.controllerId] = detail == Detail.Jobs ? Detail.None : Detail.Jobs;
            }
            GUILayout.FlexibleSpace();
            // Removal is offered only for non-operational records that aren't merged, and needs
            // the "Yes" confirmation before Archive runs.
            if (!d.IsOperational && d.lifecycle != DatacentreLifecycle.Merged)
            {
                if (confirmArchive == d.controllerId)
                {
                    GUILayout.Label("Remove from records?", UIKit.Warn);
                    if (GUILayout.Button("Yes", UIKit.SmallButton, GUILayout.Width(40f)))
                    {
                        DatacentreService.Archive(d);
                        confirmArchive = null;
                    }
                    if (GUILayout.Button("No", UIKit.SmallButton, GUILayout.Width(40f)))
                    {
                        confirmArchive = null;
                    }
                }
                else if (GUILayout.Button("Remove record", UIKit.SmallButton, GUILayout.Width(110f)))
                {
                    confirmArchive = d.controllerId;
                }
            }
            GUILayout.EndHorizontal();
            // Messages from Say with this datacentre's id appear under its control row instead of
            // at the top of the tab.
            if (message != null && messageDc == d.controllerId && Time.realtimeSinceStartup < messageUntil)
            {
                GUILayout.Label(message, UIKit.Warn);
            }

            // Detail.None matches no case, so nothing extra is drawn.
            switch (detail)
            {
                case Detail.Hardware: DrawHardware(sc, d); break;
                case Detail.Network: DrawNetwork(sc, d); break;
                case Detail.Jobs: DrawJobs(sc, d); break;
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Cases are checked in order: unavailable, switched off (nominal draw), no power
        /// (full-load draw plus battery and generation), then normal running. The ecMax &gt; 0
        /// guard avoids dividing by zero, e.g. 250 of 1000 EC shows "battery 25% of 1000".
        /// </summary>
        private static string PowerText(AICorpScenario sc, DatacentreRecord d)
        {
            if (!d.IsOperational)
            {
                return "-";
            }
            double nominal = PowerModel.DatacentreDrawEC(d, sc.Settings);
            if (!d.switchedOn)
            {
                return "Switched off (needs " + Fmt.Num(nominal, "0.##") + " EC/s)";
            }
            if (!d.hasPower)
            {
                return "NO POWER (needs " + Fmt.Num(PowerModel.DatacentreMaxDrawEC(d, sc.Settings), "0.##")
                    + " EC/s at full load)"
                    + (d.ecMax > 0 ? " • battery " + Fmt.Pct(d.ecAmount / d.ecMax, "0") + " of " + Fmt.Num(d.ecMax, "0")
                        + (d.isLoaded ? ", restarts at 10%" : "") : "")
                    + (d.generationKnown ? " • generation ≈" + Fmt.Num(d.generationEC, "0.##") + " EC/s" : "");
            }
            // Falls back to the nominal draw whenever the measured currentDrawEC is zero or
            // negative.
            string text = Fmt.Num(d.currentDrawEC > 0 ? d.currentDrawEC : nominal, "0.##") + " EC/s";
            if (d.generationKnown)
            {
                text += " • generation ≈" + Fmt.Num(d.generationEC, "0.##");
            }
            if (d.ecMax > 0)
            {
                text += " • battery " + Fmt.Pct(d.ecAmount / d.ecMax, "0") + " of " + Fmt.Num(d.ecMax, "0");
            }
            else
            {
                text += " • no batteries";
            }
            return text;
        }

        /// <summary>
        /// The 0.999 factor allows a 0.1% shortfall: with 10 EC/s current draw, 9.995 EC/s
        /// generation gives no warning while 9.98 does. This compares with the current draw,
        /// whereas DrawWarnings compares with the nominal draw.
        /// </summary>
        private static GUIStyle PowerStyle(AICorpScenario sc, DatacentreRecord d)
        {
            if (!d.IsOperational)
            {
                return UIKit.Muted;
            }
            if (!d.hasPower)
            {
                return UIKit.Bad;
            }
            if (d.generationKnown && d.generationEC < d.currentDrawEC * 0.999)
            {
                return UIKit.Warn;
            }
            return UIKit.Wrap;
        }

        /// <summary>
        /// Returns "-" for a non-operational datacentre or one with no hardware, so MaxTempK is
        /// only read when there are computers.
        /// </summary>
        private static string HeatText(AICorpScenario sc, DatacentreRecord d)
        {
            if (!d.IsOperational || d.hardware.Count == 0)
            {
                return "-";
            }
            string text = "hottest " + Fmt.TempC(d.MaxTempK);
            double fullLoad = ThermalModel.FullLoadHeatKW(d, sc.Settings);
            text += " • heat " + Fmt.Num(d.heatKW, "0.#") + " kW (" + Fmt.Num(fullLoad, "0.#") + " at full load)";
            text += " • radiators " + Fmt.Num(d.coolingKW, "0.#") + " kW";
            return text;
        }

        /// <summary>
        /// An overheated computer always wins over the near-limit check. Near the limit means
        /// within 15 K of the spec's maximum, e.g. with a 358 K limit, 344 K warns because it is
        /// above 343 K.
        /// </summary>
        private static GUIStyle HeatStyle(DatacentreRecord d)
        {
            if (d.TrippedCount(HardwarePowerState.Overheated) > 0)
            {
                return UIKit.Bad;
            }
            foreach (var h in d.hardware)
            {
                if (h.present && h.Spec != null && h.lastTempK > h.Spec.maxOperatingTempK - 15.0)
                {
                    return UIKit.Warn;
                }
            }
            return UIKit.Wrap;
        }

        /// <summary>
        /// Power failure and generation shortfall are alternatives, so at most one power message
        /// shows. The time to empty is ecAmount / (currentDraw − generation), e.g. 500 EC / (12 −
        /// 8) EC/s = 125 s. It is only computed when the denominator and battery are positive.
        /// </summary>
        private static void DrawWarnings(AICorpScenario sc, DatacentreRecord d)
        {
            if (!d.IsOperational)
            {
                return;
            }
            var settings = sc.Settings;
            if (!d.hasPower)
            {
                UIKit.Error("No power: all computers shut down. Add solar panels/RTGs/batteries, then press 'Restart all computers'.");
            }
            else if (d.switchedOn && d.generationKnown && d.generationEC < PowerModel.DatacentreDrawEC(d, settings) * 0.999)
            {
                UIKit.Warning("Power generation (≈" + Fmt.Num(d.generationEC, "0.##") + " EC/s) is below the draw ("
                    + Fmt.Num(PowerModel.DatacentreDrawEC(d, settings), "0.##") + " EC/s): batteries are draining"
                    + (d.ecMax > 0 && d.ecAmount > 0 && d.currentDrawEC > d.generationEC
                        ? ", empty in ~" + Fmt.Duration(d.ecAmount / (d.currentDrawEC - d.generationEC)) : "") + ".");
            }
            int tripped = d.TrippedCount(HardwarePowerState.Overheated);
            if (tripped > 0)
            {
                UIKit.Error(tripped + " computer(s) OVERHEATED and shut down. Add radiators or a Datacentre Cooling Unit, let them cool, then restart them manually.");
            }
            int failed = d.TrippedCount(HardwarePowerState.PowerLoss);
            // Power-loss trips are not reported while the datacentre has no power, since the
            // no-power error already covers them.
            if (failed > 0 && d.hasPower)
            {
                UIKit.Warning(failed + " computer(s) are waiting for a manual restart after a power failure.");
            }
            // Only the first running computer within 15 K of its limit is named; break stops after
            // one warning.
            foreach (var h in d.hardware)
            {
                if (h.IsOn && h.Spec != null && h.lastTempK > h.Spec.maxOperatingTempK - 15.0)
                {
                    UIKit.Warning("'" + h.Title + "' is running hot (" + Fmt.TempC(h.lastTempK) + ", limit "
                        + Fmt.TempC(h.Spec.maxOperatingTempK) + ").");
                    break;
                }
            }
            // The out-of-range warning needs the datacentre to be alone in its cluster and at
            // least one link to be OutOfRange; with no cluster at all, nothing is shown.
            if (!d.hasConnector)
            {
                UIKit.Warning("No Datacentre Connector: this datacentre cannot join a cluster.");
            }
            else if (NetworkService.ClusterOf(d) != null
                && NetworkService.ClusterOf(d).members.Count == 1
                && NetworkService.LinksFor(d).Any(l => l.status == LinkStatus.OutOfRange))
            {
                UIKit.Warning("Every other datacentre is outside networking range.");
            }
        }

        // ---------- detail panels ----------

        private void DrawHardware(AICorpScenario sc, DatacentreRecord d)
        {
            if (d.hardware.Count == 0)
            {
                GUILayout.Label("No computer parts detected on this vessel.", UIKit.Muted);
                return;
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label("Computer", UIKit.Bold, GUILayout.Width(150f));
            GUILayout.Label("GPUs", UIKit.Bold, GUILayout.Width(150f));
            GUILayout.Label("Status", UIKit.Bold, GUILayout.Width(120f));
            GUILayout.Label("Temp", UIKit.Bold, GUILayout.Width(80f));
            GUILayout.Label("Load", UIKit.Bold, GUILayout.Width(45f));
            GUILayout.Label("EC/s", UIKit.Bold, GUILayout.Width(50f));
            GUILayout.EndHorizontal();

            var company = sc.Company;
            foreach (var h in d.hardware)
            {
                var spec = h.Spec;
                var status = d.StatusFor(h);
                GUILayout.BeginHorizontal();
                GUILayout.Label(h.Title, UIKit.Label, GUILayout.Width(150f));
                // Without a spec the raw hardwareId is shown; GPU names are shortened by removing
                // the vendor prefixes.
                GUILayout.Label(spec != null
                    ? spec.TotalGpus + "× " + (spec.Gpu != null ? spec.Gpu.displayName.Replace("GeForce ", "").Replace("NVIDIA ", "") : "?")
                    : h.hardwareId, UIKit.Small, GUILayout.Width(150f));
                GUILayout.Label(UIKit.HardwareStatusText(status), UIKit.HardwareStyle(status), GUILayout.Width(120f));
                GUILayout.Label(Fmt.TempC(h.lastTempK), spec != null && h.lastTempK > spec.maxOperatingTempK - 15.0 ? UIKit.Warn : UIKit.Label, GUILayout.Width(80f));
                // Load reads 0 for any computer that isn't on, whatever its stored load value.
                GUILayout.Label(Fmt.Pct(h.IsOn ? h.load : 0, "0"), UIKit.Label, GUILayout.Width(45f));
                GUILayout.Label(Fmt.Num(PowerModel.HardwareDrawEC(h, sc.Settings), "0.##"), UIKit.Label, GUILayout.Width(50f));
                // Controls are drawn only for computers still present on an operational
                // datacentre.
                if (h.present && d.IsOperational)
                {
                    if (h.state == HardwarePowerState.On)
                    {
                        if (GUILayout.Button("Switch off", UIKit.SmallButton, GUILayout.Width(80f)))
                        {
                            HardwareService.SetOn(d, h, false);
                        }
                    }
                    else
                    {
                        // Any state other than On gets a switch-on button, labelled Restart when
                        // the computer tripped; a non-null string from SetOn is shown as this
                        // datacentre's message.
                        if (GUILayout.Button(h.IsTripped ? "Restart" : "Switch on", UIKit.SmallButton, GUILayout.Width(80f)))
                        {
                            string failure = HardwareService.SetOn(d, h, true);
                            if (failure != null)
                            {
                                Say(failure, d.controllerId);
                            }
                        }
                    }
                }
                GUILayout.EndHorizontal();
                if (h.jobId != null)
                {
                    // A missing job or model shows "?" rather than failing.
                    var job = company.FindJob(h.jobId);
                    var model = job != null ? company.FindModel(job.modelId) : null;
                    GUILayout.Label("      training '" + (model != null ? model.name : "?") + "'", UIKit.Small);
                }
            }
        }

        /// <summary>
        /// Link speeds here are bandwidth × max(0.05, 1 − falloff × min(1, distance / range)). With
        /// 10 GB/s, falloff 0.5 and half range, that is 10 × 0.75 = 7.5 GB/s. The 0.05 floor keeps
        /// it at 0.5 GB/s or more.
        /// </summary>
        private static void DrawNetwork(AICorpScenario sc, DatacentreRecord d)
        {
            GUILayout.Label("Link range: " + Fmt.Distance(sc.Settings.EffectiveRangeMetres)
                + ". Distances use the datacentres' actual positions right now.", UIKit.Small);
            if (!d.hasConnector)
            {
                GUILayout.Label("This datacentre has no Datacentre Connector, so it cannot join other datacentres.", UIKit.Warn);
            }
            else if (d.IsOperational)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(d.connectorEnabled ? "Network link: enabled" : "Network link: disabled (not sharing compute)",
                    d.connectorEnabled ? UIKit.Good : UIKit.Warn, GUILayout.Width(300f));
                if (GUILayout.Button(d.connectorEnabled ? "Disable link" : "Enable link", UIKit.SmallButton, GUILayout.Width(100f)))
                {
                    DatacentreService.SetConnectorLink(d, !d.connectorEnabled);
                }
                GUILayout.EndHorizontal();
            }
            // Membership is listed even for a single-member cluster, unlike the overview.
            var cluster = NetworkService.ClusterOf(d);
            if (cluster != null)
            {
                GUILayout.Label("Member of " + cluster.Name + ": "
                    + string.Join(", ", cluster.members.Select(m => m.name).ToArray()), UIKit.Bold);
            }
            var links = NetworkService.LinksFor(d).ToList();
            if (links.Count == 0)
            {
                GUILayout.Label("No other datacentres to link with.", UIKit.Muted);
            }
            // Flooring the range at 1 m keeps distance / range from dividing by zero when the
            // effective range is zero.
            double range = Math.Max(1.0, sc.Settings.EffectiveRangeMetres);
            foreach (var l in links)
            {
                // Each link stores two ends; reference equality with d picks the opposite one.
                var other = ReferenceEquals(l.a, d) ? l.b : l.a;
                GUILayout.BeginHorizontal();
                GUILayout.Label("→ " + other.name, UIKit.Label, GUILayout.Width(200f));
                GUILayout.Label(other.bodyName + " • " + LocationText.Of(other.location), UIKit.Small, GUILayout.Width(160f));
                GUILayout.Label(Fmt.Distance(l.distance), UIKit.Label, GUILayout.Width(90f));
                string speed = l.status == LinkStatus.InRange
                    ? " (" + Fmt.Num(sc.Settings.connectorBandwidthGBs * Math.Max(0.05, 1.0 - sc.Settings.connectorDistanceFalloff * Math.Min(1.0, l.distance / range)), "0.#") + " GB/s)"
                    : "";
                // InRange is shown as good, OutOfRange as bad, and every other status as a warning.
                GUILayout.Label(NetworkService.StatusText(l.status) + speed,
                    l.status == LinkStatus.InRange ? UIKit.Good : (l.status == LinkStatus.OutOfRange ? UIKit.Bad : UIKit.Warn));
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Includes jobs whose datacentreIds list this site, plus any job active here now, newest
        /// start time first; a job whose model was deleted still appears, labelled "(deleted
        /// model)".
        /// </summary>
        private static void DrawJobs(AICorpScenario sc, DatacentreRecord d)
        {
            var jobs = sc.Company.trainingJobs.Where(j => j.datacentreIds.Contains(d.controllerId) || d.activeJobIds.Contains(j.id)).ToList();
            if (jobs.Count == 0)
            {
                GUILayout.Label("No training jobs have used this datacentre.", UIKit.Muted);
                return;
            }
            foreach (var job in jobs.OrderByDescending(x => x.startUT))
            {
                var model = sc.Company.FindModel(job.modelId);
                bool active = d.activeJobIds.Contains(job.id);
                GUILayout.Label("• " + (model != null ? model.name : "(deleted model)") + " — " + job.state + " " + Fmt.Pct(job.Progress, "0.#") + (active ? " • using this datacentre now" : ""),
                    active ? UIKit.Good : UIKit.Label);
            }
        }
    }
}
