/*
 * Turns a model record into memory, compute and timing estimates and chooses a hardware layout for
 * training it. Plan is the entry point: it computes the shared figures, validates the model, and
 * turns the candidate hardware into GPU groups with per-GPU state capacity and sustained
 * throughput. It then asks Evaluate to score a data-parallel layout over the datacentres that can
 * each hold all model states, and a pipeline layout across every datacentre, and keeps the faster
 * one. Evaluate writes plannedPerGpuGB onto the shared GpuGroup objects and calls linkOf for
 * cross-datacentre bandwidth and latency; LinkFor derives such figures from active cables. A
 * non-null blocker means there is no usable plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KSPAICorp
{
    public static class TrainingSimulator
    {
        /// <summary>
        /// Used by LinkFor to turn the worst cable distance into a one-way latency in seconds.
        /// </summary>
        const double SpeedOfLight = 299792458.0;
        /// <summary>
        /// Micro-batches per step in pipeline mode; with 2 datacentres the bubble efficiency is 8/9
        /// × 0.9 = 0.8, and each boundary pays one latency round trip per micro-batch.
        /// </summary>
        const int PipelineMicroBatches = 8;

        // ---------- memory model ----------

        // Width/depth inferred from parameter count (d_model:layers ~ 128).
        public static void Shape(double activeParams, out double hidden, out double layers)
        {
            // Solves params ≈ 12 × hidden² × layers with layers = hidden/128; 1e9 params gives
            // hidden ≈ 2201 and layers ≈ 17.2, while the 1e6 floor gives about 220, which is
            // raised to 256.
            hidden = Math.Max(256, Math.Pow(Math.Max(1e6, activeParams) * 128.0 / 12.0, 1.0 / 3.0));
            // Layers are left fractional, never rounded.
            layers = Math.Max(2, hidden / 128.0);
        }

        // Bytes per parameter that must live in distributed memory during training.
        // ZeRO/FSDP shard these across all GPUs, so only their per-GPU average matters.
        public static double StateBytesPerParam(AIModelRecord m)
        {
            var p = m.Precision;
            return p.weightBytes + p.gradBytes + (m.optimizer8bit ? p.optimizerBytes8bit : p.optimizerBytes);
        }

        public static double StatesGB(AIModelRecord m)
        {
            // Decimal gigabytes; 7e9 parameters at 16 bytes each would give 112 GB for the whole
            // model, before sharding.
            return m.Parameters * StateBytesPerParam(m) / 1e9;
        }

        // Activation estimate: ~17 * seq * hidden * layers * activation bytes, per GPU.
        public static double ActivationsPerGpuGB(AIModelRecord m)
        {
            var p = m.Precision;
            var a = m.Architecture;
            double hidden, layers;
            // Only the active share of parameters sets the width and depth, so sparse
            // architectures get smaller activations.
            Shape(m.Parameters * a.activeFraction, out hidden, out layers);
            // Context is floored at 128 tokens, and the product is in bytes until the division
            // below.
            double bytes = 17.0 * p.activationBytes * Math.Max(128, m.contextLength) * hidden * layers * a.activationFactor;
            if (m.activationCheckpointing)
            {
                bytes *= 0.12; // keep ~sqrt-L checkpoints plus one recomputed block
            }
            return bytes / 1e9;
        }

        public static double FlopsPerToken(AIModelRecord m)
        {
            var a = m.Architecture;
            double recompute = m.activationCheckpointing ? 4.0 / 3.0 : 1.0;
            // Six FLOPs per active parameter per token covers the forward and backward pass;
            // checkpointing adds a third more for the recomputed forward.
            return 6.0 * m.Parameters * a.activeFraction * a.flopsFactor * recompute;
        }

        public static double TotalFlops(AIModelRecord m)
        {
            return FlopsPerToken(m) * m.Tokens;
        }

        public static double BatchTokens(AIModelRecord m)
        {
            // Scales with the square root of size and is clamped to 125k–8M tokens; 7B gives 500k
            // × 2.65 ≈ 1.32M, 0.01B is raised to 125k and 400B is capped at 8M.
            return Math.Max(125000.0, Math.Min(8e6, 500000.0 * Math.Sqrt(Math.Max(0.001, m.parametersB))));
        }

        public static double Capability(AIModelRecord m, double progress = 1.0)
        {
            // Progress is clamped to 0–1; unlike FlopsPerToken this ignores flopsFactor and
            // recompute cost.
            double flops = 6.0 * m.Parameters * m.Architecture.activeFraction * m.Tokens * Math.Max(0, Math.Min(1, progress));
            double tokensPerParam = m.Tokens / Math.Max(1, m.Parameters);
            // Below 20 tokens per parameter the score shrinks, so 5 tokens/param gives 0.25^0.35 ≈
            // 0.62; at 20 or more it stays at 1.
            double optimality = Math.Pow(Math.Min(1.0, tokensPerParam / 20.0), 0.35);
            // 1e21 FLOPs gives 10 × log10(1001) ≈ 30 before the quality factors.
            return Math.Max(0, 10.0 * Math.Log10(1.0 + flops / 1e18) * optimality * m.Precision.quality * m.Architecture.quality);
        }

        // ---------- validation ----------

        public static string Validate(AIModelRecord m)
        {
            // Returns the first failing rule's message, or null when the model passes; Plan uses
            // the message as its blocker.
            if (m == null) return "No model.";
            if (string.IsNullOrEmpty(m.name) || m.name.Trim().Length == 0) return "Give the model a name.";
            // The NaN test is needed because a NaN comparison is false and would pass the range
            // check.
            if (double.IsNaN(m.parametersB) || m.parametersB < 0.001) return "Parameter count must be at least 1M (0.001B).";
            if (m.parametersB > 1e5) return "Parameter count above 100T is not supported.";
            if (double.IsNaN(m.tokensB) || m.tokensB < 0.001) return "Training tokens must be at least 1M (0.001B).";
            if (m.tokensB > 1e6) return "More than 1 quadrillion training tokens is not supported.";
            if (m.contextLength < 128 || m.contextLength > 1048576) return "Context length must be between 128 and 1M tokens.";
            return null;
        }

        // ---------- planning ----------

        public static TrainingPlan Plan(AIModelRecord m, IList<HardwareRecord> candidates, Func<HardwareRecord, DatacentreRecord> dcOf,
                                        Func<IList<DatacentreRecord>, LinkInfo> linkOf, AICorpSettings s, double tokensRemaining)
        {
            var plan = new TrainingPlan();
            var p = m.Precision;
            var a = m.Architecture;

            // Filled before validation so a blocked plan still reports these figures.
            plan.statesGB = StatesGB(m);
            plan.activationsPerGpuGB = ActivationsPerGpuGB(m);
            plan.totalFlops = TotalFlops(m);
            plan.batchTokens = BatchTokens(m);
            // Floored at 5%; it scales both effective FLOPS and tokens per second later.
            plan.stability = Math.Max(0.05, p.stability);

            double overhead = Math.Max(0, s.memoryOverheadFraction);
            double reserved = Math.Max(0, s.memoryReservedGB);
            // What each GPU would need if it held a full replica of the states.
            plan.perGpuNeedReplicatedGB = (plan.statesGB + plan.activationsPerGpuGB) * (1.0 + overhead) + reserved;

            string validation = Validate(m);
            if (validation != null)
            {
                plan.blocker = validation;
                return plan;
            }

            // Build usable GPU groups, excluding GPUs that cannot even hold the activations.
            var groups = new List<GpuGroup>();
            // Each candidate record becomes one group; records without a GPU spec are skipped
            // without any warning.
            foreach (var hw in candidates)
            {
                var spec = hw.Spec;
                var gpu = spec != null ? spec.Gpu : null;
                if (gpu == null) continue;
                var g = new GpuGroup { dc = dcOf(hw), hw = hw, spec = spec, gpu = gpu, gpus = spec.TotalGpus, nodes = spec.nodes };
                double peak = gpu.PeakFor(p.throughput);
                // Zero or negative peak for this precision's throughput type means the GPU cannot
                // train at that precision.
                if (peak <= 0)
                {
                    g.excludedReason = gpu.displayName + " does not support " + p.id + " training";
                    plan.excluded.Add(g);
                    continue;
                }
                // VRAM left for model states per GPU; 80 GB with 2 GB reserved, 10% overhead and
                // 10 GB of activations gives 78/1.1 − 10 ≈ 60.9 GB.
                g.stateCapacityGB = (gpu.vramGB - reserved) / (1.0 + overhead) - plan.activationsPerGpuGB;
                // A GPU that keeps 2% of its VRAM or less for states is excluded, e.g. 1.6 GB on
                // an 80 GB card.
                if (g.stateCapacityGB <= gpu.vramGB * 0.02)
                {
                    g.excludedReason = gpu.displayName + " (" + Fmt.VramGB(gpu.vramGB) + ") cannot even hold the " + Fmt.VramGB(plan.activationsPerGpuGB) + " of activations per GPU";
                    plan.excluded.Add(g);
                    continue;
                }
                double mfu = Math.Max(0.05, s.computeEfficiency) * Math.Max(0.05, a.efficiency);
                double membound = gpu.memoryBandwidthGBs * Math.Max(1.0, s.arithmeticIntensity) * Math.Max(0.1, p.intensity) / 1000.0;
                g.peakTFlops = peak * g.gpus;
                // Each GPU runs at the lower of its efficiency-scaled compute peak and its
                // memory-bandwidth roof, then is multiplied by the group's GPU count.
                g.sustainedTFlops = Math.Min(peak * mfu, membound) * g.gpus;
                groups.Add(g);
            }

            // Distinct keeps one warning per reason when several groups share the same GPU type.
            foreach (var reason in plan.excluded.Select(x => x.excludedReason).Distinct())
            {
                plan.warnings.Add("Not used: " + reason + ".");
            }

            if (groups.Count == 0)
            {
                // Separates an empty candidate list from one where every group was excluded.
                plan.blocker = candidates.Count == 0
                    ? "No running hardware is available at the selected location."
                    : "None of the available hardware can train this model (" + string.Join("; ", plan.excluded.Select(x => x.excludedReason).Distinct().ToArray()) + ").";
                return plan;
            }

            // A datacentre can run the data-parallel option only if its summed state capacity can
            // hold all the states.
            var byDc = groups.GroupBy(g => g.dc).ToList();
            double needGB = plan.statesGB;
            var fullDcs = new List<DatacentreRecord>();
            double totalCap = 0;
            foreach (var dcGroup in byDc)
            {
                double cap = dcGroup.Sum(g => g.stateCapacityGB * g.gpus);
                totalCap += cap;
                if (needGB <= cap) fullDcs.Add(dcGroup.Key);
            }
            plan.usableStateMemoryGB = totalCap;

            TrainingPlan best = null;

            // Option A: data parallel across the datacentres that can each hold the full model states.
            List<GpuGroup> dataParallelGroups = fullDcs.Count > 0
                ? groups.Where(g => fullDcs.Contains(g.dc)).ToList()
                : null;
            // Option A uses every group in every such datacentre.
            var dataParallel = dataParallelGroups != null ? Evaluate(m, dataParallelGroups, false, linkOf, s, plan) : null;

            // Option B: pipeline across datacentres (model split by layers).
            var pipelined = byDc.Count > 1 && needGB <= totalCap ? Evaluate(m, groups, true, linkOf, s, plan) : null;

            // Ties go to option A; when B was also evaluated, A is run again because B's
            // evaluation overwrote plannedPerGpuGB on the shared groups.
            if (dataParallel != null && (pipelined == null || dataParallel.tokensPerSecond >= pipelined.tokensPerSecond))
                best = pipelined != null ? Evaluate(m, dataParallelGroups, false, linkOf, s, plan) : dataParallel;
            else
                best = pipelined;

            // This happens only when the states exceed total capacity, since otherwise either a
            // single datacentre fits or a pipeline across several is possible.
            if (best == null)
            {
                plan.blocker = "Not enough GPU memory: the model states need " + Fmt.VramGB(needGB)
                    + " (" + Fmt.Num(StateBytesPerParam(m), "0.#") + " bytes/parameter at " + p.id + (m.optimizer8bit ? ", 8-bit optimiser" : "") + ") plus "
                    + Fmt.VramGB(plan.activationsPerGpuGB) + " of activations per GPU, but the available hardware can hold only "
                    + Fmt.VramGB(totalCap) + " of model state.";
                plan.blocker += MemoryHints(m, groups, s);
                return plan;
            }

            // Carry warnings raised while validating.
            foreach (var w in plan.warnings)
            {
                // Skips messages the chosen plan already carries.
                if (!best.warnings.Contains(w)) best.warnings.Add(w);
            }
            best.excluded.AddRange(plan.excluded);
            // Only the data-parallel option can leave groups unused, namely those in datacentres
            // that cannot hold the full states.
            foreach (var g in groups.Where(g => !best.used.Contains(g) && !best.excluded.Contains(g)))
            {
                g.excludedReason = "datacentre '" + g.dc.name + "' cannot hold a full copy of the model";
                best.excluded.Add(g);
            }

            // Zero throughput yields an infinite ETA instead of a division by zero.
            best.etaSeconds = best.tokensPerSecond > 0 ? tokensRemaining / best.tokensPerSecond : double.PositiveInfinity;
            AddModelWarnings(m, best);
            return best;
        }

        /// <summary>
        /// Builds a fresh plan for one layout from the shared figures, assigns states to each
        /// group, then derives step timing and throughput.
        /// </summary>
        static TrainingPlan Evaluate(AIModelRecord m, List<GpuGroup> groups, bool pipeline, Func<IList<DatacentreRecord>, LinkInfo> linkOf, AICorpSettings s, TrainingPlan shared)
        {
            var p = m.Precision;
            var a = m.Architecture;
            var r = new TrainingPlan
            {
                feasible = true,
                pipeline = pipeline,
                statesGB = shared.statesGB,
                activationsPerGpuGB = shared.activationsPerGpuGB,
                perGpuNeedReplicatedGB = shared.perGpuNeedReplicatedGB,
                usableStateMemoryGB = shared.usableStateMemoryGB,
                totalFlops = shared.totalFlops,
                batchTokens = shared.batchTokens,
                stability = shared.stability
            };
            r.used.AddRange(groups);

            var dcs = groups.Select(g => g.dc).Distinct().ToList();
            r.datacentres.AddRange(dcs);
            r.gpuCount = groups.Sum(g => g.gpus);

            double overhead = Math.Max(0, s.memoryOverheadFraction);
            double reserved = Math.Max(0, s.memoryReservedGB);
            double stateNeed = r.statesGB;
            double totalCap = groups.Sum(g => g.stateCapacityGB * g.gpus);
            bool sharded = false;
            double sustainedSum = 0, peakSum = 0;
            // In a pipeline each datacentre holds states in proportion to its share of capacity;
            // in data parallel each holds all of them.
            foreach (var dcGroup in groups.GroupBy(g => g.dc))
            {
                double dcCap = dcGroup.Sum(g => g.stateCapacityGB * g.gpus);
                double minPer = dcGroup.Min(g => g.stateCapacityGB);
                // Pipeline: each DC holds the fraction of layers its GPUs can carry.
                double dcNeed = pipeline ? stateNeed * dcCap / totalCap : stateNeed;
                // True only when every GPU in the datacentre can hold all the states alone, so
                // each gets the full amount; otherwise states are split across its GPUs and the
                // layout counts as sharded.
                bool dcSharded = !pipeline && stateNeed <= minPer;
                if (!dcSharded) sharded = true;
                foreach (var g in dcGroup)
                {
                    // Split by capacity: 100 GB over ten GPUs of 40 GB capacity (dcCap 400) gives
                    // 10 GB each.
                    double stateHere = dcSharded ? stateNeed : dcNeed * g.stateCapacityGB / dcCap;
                    g.plannedPerGpuGB = (stateHere + r.activationsPerGpuGB) * (1.0 + overhead) + reserved;
                    // Groups planned above 90% of VRAM contribute only 85% of their sustained
                    // throughput.
                    double highMem = g.plannedPerGpuGB / g.gpu.vramGB > 0.9 ? 0.85 : 1.0;
                    sustainedSum += g.sustainedTFlops * highMem;
                    peakSum += g.peakTFlops;
                }
            }
            r.sustainedTFlops = sustainedSum;
            r.peakTFlops = peakSum;

            if (dcs.Count == 1)
            {
                r.layout = sharded
                    ? "Sharded data parallel (model states split across " + r.gpuCount + " GPUs)"
                    : (r.gpuCount > 1 ? "Data parallel (" + r.gpuCount + " GPU replicas)" : "Single GPU");
            }
            else
            {
                r.layout = pipeline
                    ? "Pipeline across " + dcs.Count + " datacentres (model split by layers)"
                    : "Data parallel across " + dcs.Count + " datacentres" + (sharded ? " (sharded inside each)" : "");
            }

            // ---------- timing ----------
            double batchTokens = r.batchTokens;
            // With 4.2e10 FLOPs/token, a 1.32M-token batch and 1000 TFLOPS sustained, this is
            // about 55 s.
            double computeSec = FlopsPerToken(m) * batchTokens / Math.Max(1e-9, sustainedSum * 1e12);

            // Gradient synchronisation: ring reduce-scatter + all-gather ≈ 2 * grad bytes per GPU.
            double syncVolumeGB = 2.0 * m.Parameters * p.gradBytes * a.commFactor / 1e9;

            double hidden, layers;
            // Hidden width sets the size of the activations crossing pipeline boundaries below.
            Shape(m.Parameters * a.activeFraction, out hidden, out layers);
            double intraSec = 0;
            foreach (var g in groups)
            {
                // Only multi-GPU nodes run an intra-node ring, moving (n − 1)/n of the volume, 7/8
                // for 8 GPUs; the slowest group sets the time.
                if (g.spec.gpusPerNode > 1)
                {
                    double n = g.spec.gpusPerNode;
                    double vol = (pipeline ? syncVolumeGB * StageShare(g, groups, totalCap) : syncVolumeGB) * (n - 1) / n;
                    intraSec = Math.Max(intraSec, vol / Math.Max(0.1, g.gpu.interconnectGBs));
                }
            }
            double interSec = 0;
            foreach (var byDc in groups.GroupBy(g => g.dc))
            {
                int dcNodes = byDc.Sum(g => g.nodes);
                // Single-node datacentres have no node-network step.
                if (dcNodes <= 1) continue;
                // The slowest node NIC in the datacentre limits the ring.
                double nic = byDc.Min(g => g.spec.nodeNetworkGBs);
                double volPerNode = (pipeline ? syncVolumeGB * byDc.Sum(g => g.stateCapacityGB * g.gpus) / totalCap : syncVolumeGB);
                // A sharded layout moves half again as much data over the node network.
                if (sharded) volPerNode *= 1.5;
                interSec = Math.Max(interSec, volPerNode * (dcNodes - 1) / dcNodes / Math.Max(0.01, nic));
            }

            double interDcSec = 0;
            int nDc = dcs.Count;
            if (nDc > 1)
            {
                // Pipeline traffic is activations plus their gradients per boundary, plus a
                // latency round trip per micro-batch; data parallel uses a ring over the
                // datacentres plus ceil(log2 n) latency hops, two for three datacentres.
                r.link = linkOf(dcs);
                double bw = Math.Max(0.01, r.link.bandwidthGBs);
                if (pipeline)
                {
                    // activations + activation-gradients at the stage boundary
                    interDcSec = 2.0 * batchTokens * hidden * p.activationBytes * (nDc - 1) / 1e9 / bw
                               + 2.0 * r.link.latencySeconds * PipelineMicroBatches * (nDc - 1);
                }
                else
                {
                    interDcSec = syncVolumeGB * (nDc - 1) / nDc / bw
                               + 2.0 * r.link.latencySeconds * Math.Ceiling(Math.Log(nDc, 2));
                }
            }
            r.interDcCommSeconds = interDcSec;
            r.commSeconds = intraSec + interSec + interDcSec;

            // Up to 95% of compute time can hide communication; compute 10 s, overlap 0.5 and comm
            // 8 s give a 13 s step.
            double hide = Math.Max(0, Math.Min(0.95, s.commOverlap)) * computeSec;
            r.computeSeconds = computeSec;
            r.stepSeconds = computeSec + Math.Max(0, r.commSeconds - hide);

            r.commEfficiency = computeSec / Math.Max(1e-12, r.stepSeconds);
            // Counts only the inter-datacentre time that the intra-node and node-network time left
            // unhidden.
            r.networkEfficiency = computeSec / Math.Max(1e-12, computeSec + Math.Max(0, interDcSec - Math.Max(0, hide - intraSec - interSec)));
            // Falls with log2 of the GPU count; 0.02 per doubling on 1024 GPUs gives 1/1.2 ≈ 0.83.
            r.syncEfficiency = 1.0 / (1.0 + Math.Max(0, s.syncOverheadPerDoubling) * Math.Log(Math.Max(1, r.gpuCount), 2));
            r.pipelineEfficiency = pipeline ? (double)PipelineMicroBatches / (PipelineMicroBatches + nDc - 1) * 0.9 : 1.0;
            // Clamped to 5–100%.
            r.utilisation = Math.Max(0.05, Math.Min(1.0, r.commEfficiency * r.syncEfficiency * r.pipelineEfficiency));
            r.effectiveTFlops = sustainedSum * r.commEfficiency * r.syncEfficiency * r.pipelineEfficiency * r.stability;
            // Communication cost is already in stepSeconds, so commEfficiency is not applied again
            // here.
            r.tokensPerSecond = batchTokens / r.stepSeconds * r.syncEfficiency * r.pipelineEfficiency * r.stability * Math.Max(1e-4, s.trainingTimeScale);

            r.hardwareSummary = Summarise(groups);
            return r;
        }

        // Fraction of the layers assigned to this group's datacentre in a pipeline.
        static double StageShare(GpuGroup g, List<GpuGroup> all, double totalCap)
        {
            // The datacentre's share of total state capacity; a zero total counts as one stage
            // holding everything.
            double dcCap = all.Where(x => x.dc == g.dc).Sum(x => x.stateCapacityGB * x.gpus);
            return totalCap > 0 ? dcCap / totalCap : 1.0;
        }

        public static string Summarise(IEnumerable<GpuGroup> groups)
        {
            // Produces text such as "16× X, 8× Y", summing GPU counts per display name.
            var parts = groups.GroupBy(g => g.gpu.displayName).Select(x => x.Sum(g => g.gpus) + "× " + x.Key).ToArray();
            return string.Join(", ", parts);
        }

        static void AddModelWarnings(AIModelRecord m, TrainingPlan p)
        {
            // Warns below 20 or above 2000 tokens per parameter.
            double tokensPerParam = m.Tokens / Math.Max(1, m.Parameters);
            if (tokensPerParam < 20)
                p.warnings.Add("Only " + Fmt.Num(tokensPerParam, "0.#") + " tokens per parameter: the model will be undertrained (about 20 is compute-optimal).");
            else if (tokensPerParam > 2000)
                p.warnings.Add(Fmt.Num(tokensPerParam, "0") + " tokens per parameter: strongly diminishing returns.");

            if (m.Precision.quality < 0.95)
                p.warnings.Add(m.Precision.id + " training reduces the final model quality.");
            if (m.Precision.stability < 0.9)
                p.warnings.Add(m.Precision.id + " quantisation overhead costs " + Fmt.Pct(1 - m.Precision.stability, "0") + " of throughput.");
            if (p.pipeline)
                p.warnings.Add("The model does not fit in one datacentre, so it is split across datacentres: pipeline bubbles and link traffic slow it down.");
            // The link warning needs several datacentres and under 80% network efficiency, and it
            // suppresses the communication-bound warning.
            if (p.datacentres.Count > 1 && p.networkEfficiency < 0.8)
                p.warnings.Add("Datacentre link is a bottleneck: " + Fmt.Pct(1 - p.networkEfficiency, "0") + " of each step is spent waiting for the network.");
            else if (p.commEfficiency < 0.6)
                p.warnings.Add("Communication-bound: GPUs wait " + Fmt.Pct(1 - p.commEfficiency, "0") + " of the time for gradient synchronisation (slow machine networking).");
            if (p.used.Any(g => g.plannedPerGpuGB / g.gpu.vramGB > 0.9))
                p.warnings.Add("GPU memory is over 90% full: small micro-batches reduce efficiency.");
        }

        static string MemoryHints(AIModelRecord m, List<GpuGroup> groups, AICorpSettings s)
        {
            var hints = new List<string>();
            // Suggestions are added only where they would change memory use; the last one is
            // always added.
            if (!m.activationCheckpointing && ActivationsPerGpuGB(m) > 1.0) hints.Add("enable activation checkpointing");
            if (!m.optimizer8bit && m.Precision.optimizerBytes8bit < m.Precision.optimizerBytes) hints.Add("use an 8-bit optimiser");
            if (m.Precision.weightBytes > 1.0) hints.Add("try INT8/INT4 precision");
            hints.Add("add more GPUs or train a smaller model");
            return " Options: " + string.Join(", ", hints.ToArray()) + ".";
        }

        /// <summary>
        /// Each datacentre uses its shortest active cable to another member of the set, or the full
        /// range when it has none. Bandwidth drops linearly with distance by the falloff fraction,
        /// floored at 5%. For example, falloff 0.5 at half range gives 75% of connector bandwidth.
        /// The link keeps the lowest bandwidth and the longest distance found.
        /// </summary>
        public static LinkInfo LinkFor(IList<DatacentreRecord> dcs, AICorpSettings s)
        {
            var link = new LinkInfo { bandwidthGBs = double.PositiveInfinity };
            double falloff = Math.Max(1.0, s.EffectiveRangeMetres);
            foreach (var dc in dcs)
            {
                double dist = double.PositiveInfinity;
                foreach (var cable in NetworkService.LinksFor(dc))
                {
                    if (cable.status != LinkStatus.InRange) continue;
                    var other = cable.a == dc ? cable.b : cable.a;
                    if (dcs.Contains(other))
                        dist = Math.Min(dist, cable.distance);
                }
                if (double.IsInfinity(dist)) dist = falloff;
                double dcBw = s.connectorBandwidthGBs * Math.Max(0.05, 1.0 - Math.Max(0, Math.Min(1.0, s.connectorDistanceFalloff)) * Math.Min(1.0, dist / falloff));
                link.bandwidthGBs = Math.Min(link.bandwidthGBs, dcBw);
                link.worstDistance = Math.Max(link.worstDistance, dist);
            }
            // An empty list leaves bandwidth infinite, so the plain connector bandwidth is used.
            if (double.IsInfinity(link.bandwidthGBs)) link.bandwidthGBs = s.connectorBandwidthGBs;
            link.latencySeconds = link.worstDistance / SpeedOfLight;
            return link;
        }
    }
}
