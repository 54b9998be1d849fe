/*
 * Plain data classes that carry a training plan's results. A GpuGroup ties a datacentre and a
 * hardware record to GPU and node counts, throughput, memory figures and an exclusion reason. A
 * TrainingPlan holds feasibility, blocker text, memory, compute, network and timing figures, and
 * the lists of used and excluded groups and datacentres; TrainingService reads these to assign
 * hardware.
 */
using System.Collections.Generic;

namespace KSPAICorp
{
    public class GpuGroup
    {
        public DatacentreRecord dc;
        public HardwareRecord hw;
        public HardwareSpec spec;
        public GpuSpec gpu;
        public int gpus;
        public int nodes;
        public double peakTFlops;
        public double sustainedTFlops;
        public double stateCapacityGB;
        public double plannedPerGpuGB;
        public string excludedReason;
    }

    public class TrainingPlan
    {
        public bool feasible;
        public string blocker = "";
        public bool pipeline;
        public int gpuCount;
        public readonly List<string> warnings = new List<string>();

        // memory
        public double statesGB;
        public double activationsPerGpuGB;
        public double perGpuNeedReplicatedGB;
        public double usableStateMemoryGB;

        // compute
        public double peakTFlops;
        public double sustainedTFlops;
        public double effectiveTFlops;
        /// <summary>
        /// Returns 0 when peak is 0. Example: effective 600 and peak 1000 TFlops give 0.6.
        /// </summary>
        public double EfficiencyVsPeak { get { return peakTFlops > 0 ? effectiveTFlops / peakTFlops : 0; } }
        public double batchTokens;
        public double computeSeconds;
        public double commSeconds;
        public double interDcCommSeconds;
        public double stepSeconds;
        public double commEfficiency;
        public double syncEfficiency;
        public double pipelineEfficiency;
        public double stability;
        public double utilisation;

        // network
        public LinkInfo link;
        /// <summary>
        /// Starts at 1, which means no network loss until a planner sets it.
        /// </summary>
        public double networkEfficiency = 1;
        public string layout = "";

        // result
        public double tokensPerSecond;
        public double totalFlops;
        public double etaSeconds;
        public string hardwareSummary = "";
        public readonly List<GpuGroup> used = new List<GpuGroup>();
        public readonly List<GpuGroup> excluded = new List<GpuGroup>();
        public readonly List<DatacentreRecord> datacentres = new List<DatacentreRecord>();
    }
}
