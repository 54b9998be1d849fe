/*
 * Draws the company dashboard from the scenario's company data, recomputing every figure on each
 * call with no caching. It first totals hardware, capacity and jobs over the operational
 * datacentres and their online subset. It then lays out two side-by-side columns, company
 * statistics on the left and clusters plus research on the right, followed by one row per
 * datacentre. Cluster, finance and research figures come from static services rather than the
 * local totals. The Begin and End layout calls must stay paired in their nested order.
 */
using System.Linq;
using UnityEngine;

namespace KSPAICorp
{
    public class DashboardTab : AICorpTab
    {
        public override string Title => "Dashboard";

        public override void Draw(AICorpScenario sc, AICorpUI ui)
        {
            var co = sc.Company;
            // Totals count only operational datacentres; the rest show as archived, so 5 listed
            // with 4 operational reads "4  (+1 archived)".
            var dcs = co.datacentres.Where(d => d.IsOperational).ToList();
            // Online is a subset of dcs, so each "online / total" pair has the online figure at or
            // below the total.
            var online = dcs.Where(d => d.IsOnline).ToList();
            int totalCpu = dcs.Sum(d => d.ComputerCount);
            int totalGpu = dcs.Sum(d => d.GpuCount);
            int onlineGpu = online.Sum(d => d.GpuCount);
            double totalVram = dcs.Sum(d => d.VramGB);
            double onlineVram = online.Sum(d => d.VramGB);
            double onlineTflops = online.Sum(d => d.TrainingTFlops);
            // Any model that is not Cancelled counts as active, so trained models appear in both
            // this figure and the trained count.
            int activeModels = co.models.Count(m => m.status != ModelStatus.Cancelled);
            int runningJobs = co.trainingJobs.Count(j => j.state == JobState.Running);
            // Waiting and Paused jobs are counted together and shown in brackets after the running
            // count.
            int queuedJobs = co.trainingJobs.Count(j => j.state == JobState.Waiting || j.state == JobState.Paused);

            GUILayout.BeginHorizontal();
            // The left column has a fixed width, and the second vertical group takes the remaining
            // horizontal space.
            GUILayout.BeginVertical(UIKit.Box, GUILayout.Width(390f));
            GUILayout.Label("Company overview", UIKit.Header);
            UIKit.Stat("Total computer hardware", totalCpu + " parts", 220f);
            UIKit.Stat("Connected datacentres", dcs.Count + (co.datacentres.Count > dcs.Count ? "  (+" + (co.datacentres.Count - dcs.Count) + " archived)" : ""), 220f);
            UIKit.Stat("Datacentres online", online.Count + " / " + dcs.Count, 220f);
            UIKit.Stat("Available GPUs (online)", onlineGpu + " / " + totalGpu, 220f);
            UIKit.Stat("Available VRAM (online)", Fmt.VramGB(onlineVram) + " / " + Fmt.VramGB(totalVram), 220f);
            UIKit.Stat("Online compute", Fmt.TFlops(onlineTflops), 220f);
            UIKit.Stat("Active AI models", activeModels.ToString(), 220f);
            UIKit.Stat("Running training jobs", runningJobs + (queuedJobs > 0 ? "  (" + queuedJobs + " waiting or paused)" : ""), 220f);
            UIKit.Stat("Trained models", co.models.Count(m => m.status == ModelStatus.Trained).ToString(), 220f);
            // Power draw adds up only online datacentres, using their current draw.
            UIKit.Stat("Total power draw", Fmt.Num(online.Sum(d => d.currentDrawEC), "0.##") + " EC/s", 220f);
            // Adds up computers tripped by overheating or power loss; the warning row appears only
            // when that total is above zero.
            int down = dcs.Sum(d => d.TrippedCount(HardwarePowerState.Overheated) + d.TrippedCount(HardwarePowerState.PowerLoss));
            if (down > 0) UIKit.Stat("Computers shut down", down + " (need a manual restart)", UIKit.Bad, 220f);
            // Both finance rows are skipped entirely when the finance service reports that funds
            // are not in use.
            if (FinanceService.UsesFunds)
            {
                UIKit.Stat("Company income", Fmt.Num(FinanceService.IncomePerDay(co, sc.Settings), "#,0") + " funds/day", 220f);
                UIKit.Stat("Spent / earned", Fmt.Num(co.totalSpent, "#,0") + " / " + Fmt.Num(co.totalEarned, "#,0") + " funds", 220f);
            }
            GUILayout.EndVertical();

            GUILayout.BeginVertical(UIKit.Box);
            GUILayout.Label("Compute clusters", UIKit.Header);
            // Cluster rows sum each member's running GPUs, VRAM and compute, so they can differ
            // from the column totals.
            var clusters = NetworkService.Clusters;
            if (clusters.Count == 0) GUILayout.Label("No datacentres online.", UIKit.Muted);
            foreach (var c in clusters)
            {
                GUILayout.Label(c.Name, UIKit.Bold);
                GUILayout.Label(c.members.Count + " datacentre(s) • " + c.members.Sum(m => m.RunningGpuCount) + " running GPUs • " +
                                Fmt.VramGB(c.members.Sum(m => m.RunningVramGB)) + " • " + Fmt.TFlops(c.members.Sum(m => m.RunningTFlops)), UIKit.Small);
            }
            GUILayout.Space(6f);
            GUILayout.Label("Research", UIKit.Header);
            if (ResearchService.SandboxProgressionActive) UIKit.Stat("Research points", Fmt.Num(sc.sandboxResearchPoints, "0.0"), 190f);
            // Counts the catalogue tiers for which IsTierUnlocked returns true.
            int unlocked = HardwareCatalogue.Tiers.Count(ResearchService.IsTierUnlocked);
            UIKit.Stat("Hardware tiers unlocked", unlocked + " / " + HardwareCatalogue.Tiers.Count, 190f);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();

            GUILayout.Label("Datacentres", UIKit.Header);
            // With no datacentres, guidance and a button that switches to the connections tab are
            // shown, and the loop below draws nothing.
            if (co.datacentres.Count == 0)
            {
                GUILayout.Label("You have no datacentres yet. Build a vessel with a Datacentre Controller and some computers, launch it, then connect it in the Possible Connections tab.", UIKit.Wrap);
                if (GUILayout.Button("Look for possible connections", UIKit.Button, GUILayout.Width(260f))) ui.SelectTab<ConnectionsTab>();
            }
            // Rows list every datacentre, including non-operational ones that the totals leave
            // out.
            foreach (var dc in co.datacentres)
            {
                GUILayout.BeginHorizontal(UIKit.Box);
                GUILayout.Label(dc.name, UIKit.Bold, GUILayout.Width(220f));
                GUILayout.Label(dc.bodyName + " • " + LocationText.Of(dc.location), UIKit.Label, GUILayout.Width(200f));
                GUILayout.Label(dc.GpuCount + " GPUs", UIKit.Label, GUILayout.Width(80f));
                GUILayout.Label(dc.StatusText, UIKit.StatusStyle(dc));
                GUILayout.EndHorizontal();
            }
        }
    }
}
