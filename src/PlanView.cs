/*
 * Shows a training plan as labels. Memory and compute figures are always shown, and the data cost
 * only when requested and the game uses funds. After that comes either the blocker with its
 * warnings, or the hardware, layout, speed, time and efficiency stats followed by the warnings.
 */
using UnityEngine;

namespace KSPAICorp
{
    public static class PlanView
    {
        /// <summary>
        /// A null plan draws nothing. For a feasible plan, s is read directly for its time scale.
        /// </summary>
        public static void Draw(TrainingPlan p, AIModelRecord m, AICorpSettings s, bool showCost)
        {
            if (p == null) return;
            GUILayout.Label("Memory: model states " + Fmt.VramGB(p.statesGB) + " (" + Fmt.Num(TrainingSimulator.StateBytesPerParam(m), "0.#") +
                            " B/param) • activations " + Fmt.VramGB(p.activationsPerGpuGB) + " per GPU • one GPU would need " + Fmt.VramGB(p.perGpuNeedReplicatedGB), UIKit.Small);
            // totalFlops is divided by 1e21 to show zettaFLOP, so 3.2e21 FLOP prints as 3.2 ZFLOP.
            GUILayout.Label("Compute: " + Fmt.Num(p.totalFlops / 1e21, "0.###") + " ZFLOP total (" + Fmt.Count(TrainingSimulator.FlopsPerToken(m)) +
                            " FLOP per token) • batch " + Fmt.Count(p.batchTokens) + " tokens", UIKit.Small);
            if (showCost && FinanceService.UsesFunds)
            {
                // The cost of this training run's data and whether it is affordable.
                double cost = FinanceService.TrainingDataCost(m, s);
                GUILayout.Label("Training data cost: " + Fmt.Num(cost, "#,0") + " funds (you have " + Fmt.Num(FinanceService.Funds, "#,0") + ")",
                                FinanceService.CanAfford(cost) ? UIKit.Small : UIKit.Bad);
            }
            // An infeasible plan stops after its blocker and warnings, so no speed, time or
            // efficiency figures are shown for it.
            if (!p.feasible)
            {
                UIKit.Error(p.blocker);
                foreach (var w in p.warnings) UIKit.Warning(w);
                return;
            }
            // "datacentre" becomes plural for every count except exactly one.
            UIKit.Stat("Hardware", p.hardwareSummary + " (" + p.gpuCount + " GPUs in " + p.datacentres.Count + " datacentre" + (p.datacentres.Count == 1 ? "" : "s") + ")", 120f);
            UIKit.Stat("Layout", p.layout, 120f);
            UIKit.Stat("Speed", Fmt.Count(p.tokensPerSecond) + " tokens/s • " + Fmt.TFlops(p.effectiveTFlops) +
                               " effective (" + Fmt.Pct(p.EfficiencyVsPeak, "0") + " of " + Fmt.TFlops(p.peakTFlops) + " peak)", 120f);
            // The time-scale note appears only when the setting is not 1. For example, 0.5 adds
            // "(time scale ×0.5)".
            UIKit.Stat("Estimated time", Fmt.Duration(p.etaSeconds) + (s.trainingTimeScale != 1.0 ? "  (time scale ×" + Fmt.Num(s.trainingTimeScale, "0.##") + ")" : ""), 120f);
            string eff = "communication " + Fmt.Pct(p.commEfficiency, "0") + " • synchronisation " + Fmt.Pct(p.syncEfficiency, "0");
            // Network efficiency and the link's figures appear only for plans spanning more than
            // one datacentre. Latency is shown in milliseconds by multiplying seconds by 1000.
            if (p.datacentres.Count > 1)
                eff += " • network " + Fmt.Pct(p.networkEfficiency, "0") + " (link " + Fmt.Num(p.link.bandwidthGBs, "0.#") + " GB/s, " + Fmt.Num(p.link.latencySeconds * 1000, "0") + " ms)";
            if (p.pipeline)
                eff += " • pipeline " + Fmt.Pct(p.pipelineEfficiency, "0");
            UIKit.Stat("Efficiency", eff, 120f);
            foreach (var w in p.warnings) UIKit.Warning(w);
        }
    }
}
