/*
 * Builds read-only catalogue records for GPUs, machines, research tiers, training precisions and
 * model architectures from game config nodes, and derives machine totals, power, heat and tooltip
 * text from them. HardwareCatalogue loads every kind on the first access to any of its members and
 * keeps the results in static collections. GPUs and machines are keyed by id, ignoring case. A
 * HardwareSpec stores only its GPU id and resolves it through the catalogue on each property read,
 * so an unknown GPU gives zero compute, VRAM and GPU power rather than an error. If GameDatabase
 * is not ready yet, loading is tried again on the next access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace KSPAICorp
{
    /// A GPU model (e.g. NVIDIA A100). Peak values are for the datasheet's densest supported
    /// tensor precision at that GPU's preferred training precision.
    public class GpuSpec
    {
        public string id;
        public string displayName;
        public double vramGB;
        public double trainingTFlops;        // tensor/BF16 TFLOPS — the model's baseline
        public double fp32TFlops;
        public double memoryBandwidthGBs;
        public double interconnectGBs = 16;  // GPU-to-GPU link within a node (NVLink-class vs PCIe-class)
        public double powerW;
        public string techTier;              // unlock tier
        public string description;
        // Per-precision peak throughput (TFLOPS / TOPS) for the datasheet's dense rates.
        // tf32TFlops / fp16TFlops / bf16TFlops / int8Tops / int4Tops. 0 = unsupported.
        public double tf32TFlops;
        public double fp16TFlops;
        public double bf16TFlops;
        public double int8Tops;
        public double int4Tops;
        /// Peak throughput for a throughput class ("fp32","fp16","bf16","int8","int4").
        public double PeakFor(string throughput)
        {
            // Matching ignores case, so "BF16" and "bf16" give the same rate. A null or
            // unrecognised class falls through to trainingTFlops, so a precision with an
            // unexpected throughput string still gets a nonzero rate if the GPU has one.
            switch ((throughput ?? "").ToLowerInvariant())
            {
                // The FP32 class reports the faster of plain FP32 and TF32. For example,
                // fp32TFlops 19.5 with tf32TFlops 156 returns 156.
                case "fp32": return Math.Max(fp32TFlops, tf32TFlops);
                case "fp16": return fp16TFlops;
                case "bf16": return bf16TFlops;
                case "int8": return int8Tops;
                case "int4": return int4Tops;
                default: return trainingTFlops;
            }
        }

        public static GpuSpec FromNode(ConfigNode n)
        {
            // Base fields are parsed first. The per-precision rates are set afterwards because
            // their defaults read fp32TFlops and trainingTFlops from this object. A missing
            // displayName falls back to the id.
            var g = new GpuSpec
            {
                id = CfgUtil.S(n, "id", ""),
                displayName = CfgUtil.S(n, "displayName", CfgUtil.S(n, "id", "")),
                vramGB = CfgUtil.D(n, "vramGB", 0),
                trainingTFlops = CfgUtil.D(n, "trainingTFlops", 0),
                fp32TFlops = CfgUtil.D(n, "fp32TFlops", 0),
                memoryBandwidthGBs = CfgUtil.D(n, "memoryBandwidthGBs", 0),
                interconnectGBs = CfgUtil.D(n, "interconnectGBs", 16),
                powerW = CfgUtil.D(n, "powerW", 0),
                techTier = CfgUtil.S(n, "techTier", ""),
                description = CfgUtil.S(n, "description", "")
            };
            // Default TF32 to the FP32 rate and FP16/BF16 to the training rate; INT8/INT4 stay 0
            // unless the GPU config opts into them.
            g.tf32TFlops = CfgUtil.D(n, "tf32TFlops", g.fp32TFlops);
            g.fp16TFlops = CfgUtil.D(n, "fp16TFlops", g.trainingTFlops);
            g.bf16TFlops = CfgUtil.D(n, "bf16TFlops", g.trainingTFlops);
            // With INT8 or INT4 left at 0, PeakFor returns 0 for that class, and
            // PrecisionSupportText leaves out any precision that uses it.
            g.int8Tops = CfgUtil.D(n, "int8Tops", 0);
            g.int4Tops = CfgUtil.D(n, "int4Tops", 0);
            return g;
        }
    }

    /// A training precision from the AICORP_PRECISION configs. Precision decides memory per
    /// parameter (weights + gradients + optimiser state), activation memory, the GPU throughput
    /// class, and training quality.
    public class PrecisionSpec
    {
        public string id;
        public string displayName;
        public string throughput;        // fp32 | bf16 | fp16 — which GPU rate to use
        public string description;
        public double weightBytes = 2;   // model weight memory (per param)
        public double gradBytes = 2;
        public double optimizerBytes = 12;     // full optimiser state
        public double optimizerBytes8bit = 6;  // 8-bit optimiser state
        public double activationBytes = 2;
        /// Power/heat intensity: FP32 is slower and runs hotter than BF16 on the same FLOPs.
        public double intensity = 1;
        /// Numerical stability weight (higher = fewer NaN/divergence incidents).
        public double stability = 1;
        public double quality = 1;       // score multiplier

        /// <summary>
        /// Each missing key falls back to the same value as its field initializer. A node with only
        /// an id therefore gets throughput bf16, 2 bytes each for weights, gradients and
        /// activations, and 12 bytes of optimiser state per parameter.
        /// </summary>
        public static PrecisionSpec FromNode(ConfigNode n)
        {
            return new PrecisionSpec
            {
                id = CfgUtil.S(n, "id", ""),
                displayName = CfgUtil.S(n, "displayName", CfgUtil.S(n, "id", "")),
                throughput = CfgUtil.S(n, "throughput", "bf16"),
                description = CfgUtil.S(n, "description", ""),
                weightBytes = CfgUtil.D(n, "weightBytes", 2.0),
                gradBytes = CfgUtil.D(n, "gradBytes", 2.0),
                optimizerBytes = CfgUtil.D(n, "optimizerBytes", 12.0),
                optimizerBytes8bit = CfgUtil.D(n, "optimizerBytes8bit", 6.0),
                activationBytes = CfgUtil.D(n, "activationBytes", 2.0),
                intensity = CfgUtil.D(n, "intensity", 1.0),
                stability = CfgUtil.D(n, "stability", 1.0),
                quality = CfgUtil.D(n, "quality", 1.0)
            };
        }
    }

    /// A model architecture family from AICORP_ARCHITECTURE configs. Architecture changes compute
    /// cost, what the chosen parameter count means, memory behaviour and quality.
    public class ArchitectureSpec
    {
        public string id;
        public string displayName;
        public string description;
        /// FLOPs per parameter-token relative to a dense Transformer (MoE ≈ 0.6, state-space ≈ 0.7).
        public double flopsFactor = 1;
        /// Fraction of the total parameter count active per token (MoE ≈ 0.22, dense = 1).
        public double activeFraction = 1;
        /// Activation memory multiplier (state-space / hybrid lower, dense = 1).
        public double activationFactor = 1;
        /// Communication-cost multiplier (MoE has the heaviest all-to-all traffic).
        public double commFactor = 1;
        /// Utilisation multiplier applied alongside the model's own efficiency.
        public double efficiency = 1;
        public double quality = 1;

        public static ArchitectureSpec FromNode(ConfigNode n)
        {
            // activeFraction is clamped to 0.01..1, so a config value of 0 becomes 0.01 and 1.5
            // becomes 1. The other factors are taken as written, with no range check.
            return new ArchitectureSpec
            {
                id = CfgUtil.S(n, "id", ""),
                displayName = CfgUtil.S(n, "displayName", CfgUtil.S(n, "id", "")),
                description = CfgUtil.S(n, "description", ""),
                flopsFactor = CfgUtil.D(n, "flopsFactor", 1.0),
                activeFraction = Math.Max(0.01, Math.Min(1.0, CfgUtil.D(n, "activeFraction", 1.0))),
                activationFactor = CfgUtil.D(n, "activationFactor", 1.0),
                commFactor = CfgUtil.D(n, "commFactor", 1.0),
                efficiency = CfgUtil.D(n, "efficiency", 1.0),
                quality = CfgUtil.D(n, "quality", 1.0)
            };
        }
    }

    /// <summary>
    /// A buildable machine made of nodes × gpusPerNode copies of one GPU model, plus a fixed system
    /// power per node. Every GPU-derived figure goes through Gpu, so each one collapses to 0 when
    /// gpuId does not resolve.
    /// </summary>
    public class HardwareSpec
    {
        public string id;
        public string displayName;
        public HardwareKind kind;
        public int nodes = 1;
        public int gpusPerNode = 1;
        public string gpuId;
        public double systemPowerPerNodeW;   // CPU + RAM + storage + cooling, per node, at load
        public double gpuIdleFraction = 0.15; // GPU power when idle, fraction of its full power
        public double heatFraction = 1.0;    // thermal energy produced as a fraction of power drawn
        public double nodeNetworkGBs = 1.25; // external datacentre network bandwidth per node
        public double maxOperatingTempK = 363; // thermal shutdown limit
        public string description;

        /// <summary>
        /// This is looked up on every read. A null result means gpuId is not in the catalogue, or
        /// the catalogue could not load, so each caller checks for null.
        /// </summary>
        public GpuSpec Gpu
        {
            get { return HardwareCatalogue.GetGpu(gpuId); }
        }

        public int TotalGpus
        {
            // FromNode floors both factors at 1, so a config-loaded spec has at least one GPU. For
            // example, 4 nodes × 8 GPUs gives 32.
            get { return nodes * gpusPerNode; }
        }

        public double TotalVramGB
        {
            get { GpuSpec g = Gpu; return g != null ? g.vramGB * TotalGpus : 0; }
        }

        public double TotalTrainingTFlops
        {
            get { GpuSpec g = Gpu; return g != null ? g.trainingTFlops * TotalGpus : 0; }
        }

        public double TotalFp32TFlops
        {
            get { GpuSpec g = Gpu; return g != null ? g.fp32TFlops * TotalGpus : 0; }
        }

        public double TotalBandwidthGBs
        {
            get { GpuSpec g = Gpu; return g != null ? g.memoryBandwidthGBs * TotalGpus : 0; }
        }

        /// Power draw of the whole machine at a given average GPU load (0..1).
        public double PowerW(double gpuLoad)
        {
            GpuSpec g = Gpu;
            double gpuMax = g != null ? g.powerW * TotalGpus : 0;
            // GPU power scales linearly from the idle fraction up to full power, with load clamped
            // to 0..1. For example, 8 GPUs at 400 W with idle fraction 0.15 and load 0.5 give 3200
            // × (0.15 + 0.85 × 0.5) = 1840 W.
            double gpuDraw = gpuMax * (gpuIdleFraction + (1 - gpuIdleFraction) * Math.Max(0, Math.Min(1, gpuLoad)));
            // System power is not scaled by load: each node draws its full figure even at idle. In
            // the example above, one node at 150 W makes the total 1990 W.
            return systemPowerPerNodeW * nodes + gpuDraw;
        }

        public double MaxPowerW { get { return PowerW(1); } }
        public double IdlePowerW { get { return PowerW(0); } }
        /// <summary>
        /// Heat is peak power times heatFraction, so the default of 1 turns all drawn power into
        /// heat.
        /// </summary>
        public double MaxHeatW { get { return MaxPowerW * heatFraction; } }

        /// Human-readable configuration line, e.g. "8× NVIDIA A100 80GB".
        public string GpuConfigText
        {
            get
            {
                GpuSpec g = Gpu;
                string gpuName = g != null ? g.displayName : gpuId;
                // Only Server systems show the node count and the GPU total, as in "4 nodes × 8×
                // Name (32 GPUs)". Other kinds print just gpusPerNode. When the GPU is not in the
                // catalogue, its raw id is shown instead of the display name.
                if (kind == HardwareKind.Server)
                    return nodes + " nodes × " + gpusPerNode + "× " + gpuName + " (" + TotalGpus + " GPUs)";
                return gpusPerNode + "× " + gpuName;
            }
        }

        /// <summary>
        /// The GPU id is read from the key "gpu", not "gpuId". Node and GPU counts are floored at
        /// 1. The 150 W system-power default applies only to config-loaded specs; a spec built
        /// directly with new keeps 0.
        /// </summary>
        public static HardwareSpec FromNode(ConfigNode n)
        {
            return new HardwareSpec
            {
                id = CfgUtil.S(n, "id", ""),
                displayName = CfgUtil.S(n, "displayName", CfgUtil.S(n, "id", "")),
                kind = CfgUtil.E(n, "kind", HardwareKind.Tower),
                nodes = Math.Max(1, CfgUtil.I(n, "nodes", 1)),
                gpusPerNode = Math.Max(1, CfgUtil.I(n, "gpusPerNode", 1)),
                gpuId = CfgUtil.S(n, "gpu", ""),
                systemPowerPerNodeW = CfgUtil.D(n, "systemPowerPerNodeW", 150),
                gpuIdleFraction = CfgUtil.D(n, "gpuIdleFraction", 0.15),
                heatFraction = CfgUtil.D(n, "heatFraction", 1.0),
                nodeNetworkGBs = CfgUtil.D(n, "nodeNetworkGBs", 1.25),
                maxOperatingTempK = CfgUtil.D(n, "maxOperatingTempK", 363),
                description = CfgUtil.S(n, "description", "")
            };
        }

        /// Precisions this hardware's GPU can use at all (peak throughput > 0).
        public string PrecisionSupportText
        {
            get
            {
                GpuSpec g = Gpu;
                if (g == null) return "-";
                // A precision is listed when the GPU has a nonzero peak for that precision's
                // throughput class. Ids appear in catalogue load order.
                string[] ids = HardwareCatalogue.Precisions
                    .Where(delegate(PrecisionSpec p) { return g.PeakFor(p.throughput) > 0; })
                    .Select(delegate(PrecisionSpec p) { return p.id; }).ToArray();
                // The result is "none" when the GPU resolves but no precision passes, as opposed
                // to "-" when the GPU is unknown.
                return ids.Length > 0 ? string.Join(", ", ids) : "none";
            }
        }

        /// Multi-line tooltip block describing this hardware, with GPU/compute/power/heat/bandwidth.
        public string BuildInfo(bool includeDescription)
        {
            // When the GPU does not resolve, the VRAM, compute, bandwidth, precision and GPU-link
            // lines are skipped. The power and heat lines are still printed, and then they reflect
            // system power only.
            GpuSpec g = Gpu;
            var sb = new StringBuilder();
            // Any kind other than Server is labelled as a tower PC.
            sb.AppendLine("<b>" + (kind == HardwareKind.Server ? "Server system" : "Tower PC") + "</b>");
            sb.AppendLine("GPUs: " + GpuConfigText);
            if (g != null)
            {
                sb.AppendLine("VRAM: " + Fmt.VramGB(g.vramGB) + " per GPU, " + Fmt.VramGB(TotalVramGB) + " total");
                sb.AppendLine("Compute: " + Fmt.TFlops(TotalTrainingTFlops) + " (BF16 tensor, approx.)");
                sb.AppendLine("Memory bandwidth: " + Fmt.Num(TotalBandwidthGBs, "0") + " GB/s total");
            }
            sb.AppendLine("Power: " + Fmt.Watts(IdlePowerW) + " idle / " + Fmt.Watts(MaxPowerW) + " full load");
            // The limit is stored in kelvin and shown in degrees Celsius, so the default 363 K
            // appears as about 90.
            sb.AppendLine("Heat: up to " + Fmt.Watts(MaxHeatW) + " • shuts down at " + Fmt.Num(maxOperatingTempK - 273.15, "0") + " °C");
            if (g != null) sb.AppendLine("Precisions: " + PrecisionSupportText);
            // The GPU-to-GPU link is shown only when a node holds more than one GPU, since a
            // single GPU has no peer to link to.
            sb.AppendLine("Network: " + Fmt.Num(nodeNetworkGBs, "0.##") + " GB/s per node" + (g != null && gpusPerNode > 1 ? ", GPU link " + Fmt.Num(g.interconnectGBs, "0") + " GB/s" : ""));
            TechTier tier = HardwareCatalogue.GetTier(g != null ? g.techTier : null);
            // The tier comes from the GPU's techTier. A science cost of 0 or less is shown as
            // free.
            if (tier != null) sb.AppendLine("Research tier: " + tier.title + (tier.scienceCost > 0 ? " (" + tier.scienceCost + " science)" : " (free)"));
            if (includeDescription && g != null && !string.IsNullOrEmpty(g.description))
                sb.AppendLine("<i>" + g.description + "</i>");
            // TrimEnd drops the newline left by the final AppendLine, so the block can be joined
            // with other text.
            return sb.ToString().TrimEnd();
        }
    }

    /// A research tier configured by config: which GPUs it unlocks and its science cost.
    public class TechTier
    {
        public string id;
        public string title;
        public int scienceCost;
        public string techNode;  // stock RDTech node for this tier
        public int order;

        /// <summary>
        /// The title falls back to the id, the tech node defaults to "start", and order defaults to
        /// 0. All tiers with default order therefore sort by science cost alone.
        /// </summary>
        public static TechTier FromNode(ConfigNode n)
        {
            return new TechTier
            {
                id = CfgUtil.S(n, "id", ""),
                title = CfgUtil.S(n, "title", CfgUtil.S(n, "id", "")),
                scienceCost = CfgUtil.I(n, "scienceCost", 0),
                techNode = CfgUtil.S(n, "techNode", "start"),
                order = CfgUtil.I(n, "order", 0)
            };
        }

        public IEnumerable<GpuSpec> Gpus
        {
            // Matching uses exact, case-sensitive equality. A GPU's techTier must therefore match
            // the tier id's casing to be listed, even though GPU lookups by id ignore case.
            get { return HardwareCatalogue.Gpus.Where(delegate(GpuSpec g) { return g.techTier == id; }); }
        }
    }

    /// Loads GPU / hardware / tier definitions from GameDatabase. Immutable record data: the
    /// company and fleet reference catalogue entries by id so saves survive config edits.
    public static class HardwareCatalogue
    {
        /// <summary>
        /// All five collections stay null until EnsureLoaded runs; gpus being non-null is the sign
        /// that loading succeeded.
        /// </summary>
        static Dictionary<string, GpuSpec> gpus;
        static Dictionary<string, HardwareSpec> hardware;
        static List<TechTier> tiers;
        static List<PrecisionSpec> precisions;
        static List<ArchitectureSpec> architectures;

        static void EnsureLoaded()
        {
            // Only gpus is checked, because it is the collection reset to null when loading has to
            // be retried.
            if (gpus != null) return;
            gpus = new Dictionary<string, GpuSpec>(StringComparer.OrdinalIgnoreCase);
            hardware = new Dictionary<string, HardwareSpec>(StringComparer.OrdinalIgnoreCase);
            tiers = new List<TechTier>();
            precisions = new List<PrecisionSpec>();
            architectures = new List<ArchitectureSpec>();
            // Without a database, gpus is reset to null so the next access retries. The other
            // collections stay as empty lists, so accessors return empty results in the meantime.
            if (GameDatabase.Instance == null)
            {
                AICorpLog.Warn("Catalogue requested before GameDatabase exists");
                gpus = null;
                return;
            }
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes(AICorpConstants.GpuNodeName))
            {
                GpuSpec g = GpuSpec.FromNode(node);
                // GPUs with an empty id are skipped. A later node with the same id, in any casing,
                // replaces the earlier one.
                if (!string.IsNullOrEmpty(g.id)) gpus[g.id] = g;
            }
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes(AICorpConstants.HardwareNodeName))
            {
                HardwareSpec h = HardwareSpec.FromNode(node);
                if (!string.IsNullOrEmpty(h.id))
                {
                    // An unknown GPU only produces a warning. The hardware entry is still kept,
                    // and its GPU-derived figures then read as zero.
                    if (!gpus.ContainsKey(h.gpuId))
                        AICorpLog.Warn("Hardware " + h.id + " references unknown GPU " + h.gpuId);
                    hardware[h.id] = h;
                }
            }
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes(AICorpConstants.TechTierNodeName))
            {
                TechTier t = TechTier.FromNode(node);
                if (!string.IsNullOrEmpty(t.id)) tiers.Add(t);
            }
            // Tiers are ordered by order, then by science cost. List.Sort is not stable, so tiers
            // equal in both may come out in any order.
            tiers.Sort(delegate(TechTier a, TechTier b) { return a.order != b.order ? a.order.CompareTo(b.order) : a.scienceCost.CompareTo(b.scienceCost); });
            // Extensible training precisions and model architectures (mods add their own by
            // dropping configs in with different ids).
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes(AICorpConstants.PrecisionNodeName))
            {
                PrecisionSpec p = PrecisionSpec.FromNode(node);
                // Unlike GPUs, the first precision with a given id wins and later duplicates are
                // dropped. This duplicate check is case-sensitive.
                if (!string.IsNullOrEmpty(p.id) && !precisions.Any(delegate(PrecisionSpec x) { return x.id == p.id; }))
                    precisions.Add(p);
            }
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes(AICorpConstants.ArchitectureNodeName))
            {
                ArchitectureSpec a = ArchitectureSpec.FromNode(node);
                if (!string.IsNullOrEmpty(a.id) && !architectures.Any(delegate(ArchitectureSpec x) { return x.id == a.id; }))
                    architectures.Add(a);
            }
            // The built-in fallbacks guarantee at least one entry after a successful load, so
            // GetPrecision and GetArchitecture then never return null.
            if (precisions.Count == 0)
                precisions.Add(new PrecisionSpec { id = "BF16", displayName = "BF16 mixed precision", throughput = "bf16" });
            if (architectures.Count == 0)
                architectures.Add(new ArchitectureSpec { id = "Dense", displayName = "Dense Transformer" });
            AICorpLog.Info("Hardware catalogue loaded: " + gpus.Count + " GPUs, " + hardware.Count +
                " hardware types, " + tiers.Count + " research tiers, " + precisions.Count +
                " precisions, " + architectures.Count + " architectures");
        }

        /// <summary>
        /// These return the catalogue's own list instances rather than copies, so anything added to
        /// them changes the catalogue.
        /// </summary>
        public static IList<PrecisionSpec> Precisions { get { EnsureLoaded(); return precisions ?? new List<PrecisionSpec>(); } }
        public static IList<ArchitectureSpec> Architectures { get { EnsureLoaded(); return architectures ?? new List<ArchitectureSpec>(); } }

        /// <summary>
        /// Lookup falls back in three steps: the requested id ignoring case, then an entry with id
        /// exactly "BF16", then the first loaded precision. For example, "fp8" with no such config
        /// resolves to BF16 when that exists. The result is null only if the list is empty.
        /// </summary>
        public static PrecisionSpec GetPrecision(string id)
        {
            IList<PrecisionSpec> all = Precisions;
            return all.FirstOrDefault(delegate(PrecisionSpec p) { return string.Equals(p.id, id, StringComparison.OrdinalIgnoreCase); })
                ?? all.FirstOrDefault(delegate(PrecisionSpec p) { return p.id == "BF16"; })
                ?? all.FirstOrDefault();
        }

        /// <summary>
        /// With no match, this returns the first loaded architecture; there is no named default as
        /// there is for precision.
        /// </summary>
        public static ArchitectureSpec GetArchitecture(string id)
        {
            IList<ArchitectureSpec> all = Architectures;
            return all.FirstOrDefault(delegate(ArchitectureSpec a) { return string.Equals(a.id, id, StringComparison.OrdinalIgnoreCase); })
                ?? all.FirstOrDefault();
        }

        public static IEnumerable<GpuSpec> Gpus { get { EnsureLoaded(); return gpus != null ? gpus.Values : Enumerable.Empty<GpuSpec>(); } }
        public static IEnumerable<HardwareSpec> Hardware { get { EnsureLoaded(); return hardware != null ? hardware.Values : Enumerable.Empty<HardwareSpec>(); } }
        public static IList<TechTier> Tiers { get { EnsureLoaded(); return tiers ?? new List<TechTier>(); } }

        public static GpuSpec GetGpu(string id)
        {
            EnsureLoaded();
            GpuSpec g;
            // Null ids are rejected before TryGetValue, which would throw on a null key. A null
            // result also covers the case where the catalogue could not load.
            return id != null && gpus != null && gpus.TryGetValue(id, out g) ? g : null;
        }

        public static HardwareSpec GetHardware(string id)
        {
            EnsureLoaded();
            HardwareSpec h;
            return id != null && hardware != null && hardware.TryGetValue(id, out h) ? h : null;
        }

        public static TechTier GetTier(string id)
        {
            EnsureLoaded();
            // This is a linear, case-sensitive search over the sorted tier list.
            return id == null || tiers == null ? null : tiers.FirstOrDefault(delegate(TechTier t) { return t.id == id; });
        }

        public static TechTier TierFor(HardwareSpec spec)
        {
            // This returns null when either the hardware or its GPU is missing, so callers need no
            // separate check.
            if (spec == null || spec.Gpu == null) return null;
            return GetTier(spec.Gpu.techTier);
        }
    }
}
