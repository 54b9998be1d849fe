/*
 * Stores the company's model designs, their training runs and a history entry for each finished
 * run, and writes each record to a KSP ConfigNode and reads it back. Every Save writes flat
 * key/value pairs through CfgUtil, and the matching static Load reads the same keys. When a key is
 * missing or cannot be parsed, Load falls back to a default, so older or partial save nodes still
 * load. Records point at each other only by string ids (a model's currentJobId, a job's modelId
 * and historyId), and lookups by those ids go through CompanyState's Find methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KSPAICorp
{
    /// <summary>
    /// A model architecture your company has designed, trained or is training.
    /// </summary>
    public class AIModelRecord
    {
        public string id;
        public string name;
        public double parametersB = 1.0; // billions of parameters
        public double tokensB = 20.0;    // billions of training tokens
        public string precisionId = "BF16";
        public string architectureId = "Dense";
        public int contextLength = 4096;
        public bool activationCheckpointing;
        public bool optimizer8bit;
        public ModelStatus status;
        public double createdUT;
        public string currentJobId = "";
        public double trainingProgress;
        public double completedUT;
        public double capability;
        public bool licensed;
        public string notes = "";

        /// <summary>
        /// Looks the spec up in HardwareCatalogue by id on every access, so changing precisionId or
        /// architectureId takes effect at once.
        /// </summary>
        public PrecisionSpec Precision { get { return HardwareCatalogue.GetPrecision(precisionId); } }
        public ArchitectureSpec Architecture { get { return HardwareCatalogue.GetArchitecture(architectureId); } }
        /// <summary>
        /// Converts the stored billions to a raw count, for example parametersB 7 gives 7e9.
        /// </summary>
        public double Parameters { get { return parametersB * 1e9; } }
        public double Tokens { get { return tokensB * 1e9; } }

        /// <summary>
        /// Some keys differ from the field names ("precision", "architecture"), and Load must read
        /// the same keys. The status is written as its enum name.
        /// </summary>
        public void Save(ConfigNode n)
        {
            CfgUtil.Set(n, "id", id);
            CfgUtil.Set(n, "name", name);
            CfgUtil.Set(n, "parametersB", parametersB);
            CfgUtil.Set(n, "tokensB", tokensB);
            CfgUtil.Set(n, "precision", precisionId);
            CfgUtil.Set(n, "architecture", architectureId);
            CfgUtil.Set(n, "contextLength", contextLength);
            CfgUtil.Set(n, "activationCheckpointing", activationCheckpointing);
            CfgUtil.Set(n, "optimizer8bit", optimizer8bit);
            CfgUtil.Set(n, "status", status.ToString());
            CfgUtil.Set(n, "createdUT", createdUT);
            CfgUtil.Set(n, "trainingProgress", trainingProgress);
            CfgUtil.Set(n, "completedUT", completedUT);
            CfgUtil.Set(n, "capability", capability);
            CfgUtil.Set(n, "licensed", licensed);
            CfgUtil.Set(n, "currentJobId", currentJobId);
            CfgUtil.Set(n, "notes", notes);
        }

        /// <summary>
        /// A missing id gets a fresh 32-hex-digit GUID with no hyphens, so every loaded model has a
        /// unique key even from an incomplete node.
        /// </summary>
        public static AIModelRecord Load(ConfigNode n)
        {
            var m = new AIModelRecord
            {
                id = CfgUtil.S(n, "id", Guid.NewGuid().ToString("N")),
                name = CfgUtil.S(n, "name", "Model"),
                parametersB = CfgUtil.D(n, "parametersB", 1.0),
                precisionId = CfgUtil.S(n, "precision", "BF16"),
                architectureId = CfgUtil.S(n, "architecture", "Dense"),
                contextLength = CfgUtil.I(n, "contextLength", 4096),
                activationCheckpointing = CfgUtil.B(n, "activationCheckpointing"),
                optimizer8bit = CfgUtil.B(n, "optimizer8bit"),
                createdUT = CfgUtil.D(n, "createdUT"),
                trainingProgress = CfgUtil.D(n, "trainingProgress"),
                completedUT = CfgUtil.D(n, "completedUT"),
                capability = CfgUtil.D(n, "capability"),
                licensed = CfgUtil.B(n, "licensed"),
                currentJobId = CfgUtil.S(n, "currentJobId", ""),
                notes = CfgUtil.S(n, "notes", "")
            };
            // This is set after the initializer because its default depends on the loaded
            // parametersB. With parametersB 7 and no tokensB key, it becomes 140. With parametersB
            // 0.001, 0.02 is raised to the floor of 0.1.
            m.tokensB = CfgUtil.D(n, "tokensB", Math.Max(0.1, m.parametersB * 20));
            // Parsing ignores case. A missing or unknown name falls back to Designed.
            m.status = CfgUtil.E(n, "status", ModelStatus.Designed);
            return m;
        }
    }

    /// <summary>
    /// One timestamped line in a job's event log. The warning flag marks it as a problem entry.
    /// </summary>
    public class JobEvent
    {
        public double ut;
        public string text;
        public bool warning;
    }

    /// <summary>
    /// A training run.
    /// </summary>
    public class TrainingJobRecord
    {
        public string id;
        public string modelId;
        public JobTargetMode targetMode;
        public string targetId;                       // datacentre id
        /// <summary>
        /// Saved as repeated "datacentre" values and restored in the same order.
        /// </summary>
        public readonly List<string> datacentreIds = new List<string>();
        public JobState state;
        public string waitReason = "";
        public double startUT;
        public double lastUpdateUT;
        public double completedUT;
        public double tokensDone;
        public double tokensTotal;
        public double activeSeconds;
        public int penaltyCount;
        public double penaltyTokensLost;
        public double fundsSpent;
        public string historyId = "";
        public double tokensPerSecond;
        /// <summary>
        /// Neither Save nor Load writes or reads this field, so it is null on every job that has
        /// just been loaded.
        /// </summary>
        [NonSerialized]
        public TrainingPlan plan;

        /// <summary>
        /// Saved as repeated "contributing" values. Because it is a set, duplicate entries in a
        /// save node collapse to one on load.
        /// </summary>
        public readonly HashSet<string> contributing = new HashSet<string>();
        /// <summary>
        /// Saved as decimal strings. Load skips any entry that fails to parse as uint.
        /// </summary>
        public readonly HashSet<uint> contributingHw = new HashSet<uint>();

        public readonly List<JobEvent> events = new List<JobEvent>();

        /// <summary>
        /// Clamped to the range 0 to 1. For example, 30e9 tokens done of 20e9 reads as 1.0. A
        /// tokensTotal of zero or less reads as 0, which avoids dividing by zero.
        /// </summary>
        public double Progress { get { return tokensTotal > 0 ? Math.Max(0.0, Math.Min(1.0, tokensDone / tokensTotal)) : 0.0; } }
        /// <summary>
        /// A job in a state such as Paused is neither active nor finished.
        /// </summary>
        public bool IsActive { get { return state == JobState.Running || state == JobState.Waiting; } }
        public bool IsFinished { get { return state == JobState.Completed || state == JobState.Cancelled; } }

        /// <summary>
        /// Keeps only the newest 60 entries: the 61st call drops the oldest. The cap applies only
        /// here, because Load adds events without trimming.
        /// </summary>
        public void Log(double ut, string text, bool warning = false)
        {
            events.Add(new JobEvent { ut = ut, text = text, warning = warning });
            while (events.Count > 60) events.RemoveAt(0);
        }

        public void Save(ConfigNode n)
        {
            CfgUtil.Set(n, "id", id);
            CfgUtil.Set(n, "modelId", modelId);
            CfgUtil.Set(n, "targetMode", targetMode.ToString());
            CfgUtil.Set(n, "targetId", targetId);
            CfgUtil.Set(n, "state", state.ToString());
            CfgUtil.Set(n, "waitReason", waitReason);
            CfgUtil.Set(n, "startUT", startUT);
            CfgUtil.Set(n, "lastUpdateUT", lastUpdateUT);
            CfgUtil.Set(n, "completedUT", completedUT);
            CfgUtil.Set(n, "tokensDone", tokensDone);
            CfgUtil.Set(n, "tokensTotal", tokensTotal);
            CfgUtil.Set(n, "activeSeconds", activeSeconds);
            CfgUtil.Set(n, "penaltyCount", penaltyCount);
            CfgUtil.Set(n, "penaltyTokensLost", penaltyTokensLost);
            CfgUtil.Set(n, "fundsSpent", fundsSpent);
            CfgUtil.Set(n, "historyId", historyId);
            CfgUtil.Set(n, "tokensPerSecond", tokensPerSecond);
            foreach (string dcId in datacentreIds) n.AddValue("datacentre", dcId);
            foreach (string p in contributing) n.AddValue("contributing", p);
            foreach (uint h in contributingHw) n.AddValue("contributingHw", h.ToString());
            // Each event becomes its own EVENT child node, so the text can hold any characters
            // without clashing with the job's own keys.
            foreach (var ev in events)
            {
                var e = n.AddNode("EVENT");
                CfgUtil.Set(e, "ut", ev.ut);
                CfgUtil.Set(e, "text", ev.text);
                CfgUtil.Set(e, "warning", ev.warning);
            }
        }

        /// <summary>
        /// A missing state loads as Paused and a missing targetMode loads as Datacentre.
        /// </summary>
        public static TrainingJobRecord Load(ConfigNode n)
        {
            var j = new TrainingJobRecord
            {
                id = CfgUtil.S(n, "id", Guid.NewGuid().ToString("N")),
                modelId = CfgUtil.S(n, "modelId", ""),
                targetMode = CfgUtil.E(n, "targetMode", JobTargetMode.Datacentre),
                targetId = CfgUtil.S(n, "targetId", ""),
                state = CfgUtil.E(n, "state", JobState.Paused),
                waitReason = CfgUtil.S(n, "waitReason", ""),
                startUT = CfgUtil.D(n, "startUT"),
                lastUpdateUT = CfgUtil.D(n, "lastUpdateUT"),
                completedUT = CfgUtil.D(n, "completedUT"),
                tokensDone = CfgUtil.D(n, "tokensDone"),
                tokensTotal = CfgUtil.D(n, "tokensTotal"),
                activeSeconds = CfgUtil.D(n, "activeSeconds"),
                penaltyCount = CfgUtil.I(n, "penaltyCount"),
                penaltyTokensLost = CfgUtil.D(n, "penaltyTokensLost"),
                fundsSpent = CfgUtil.D(n, "fundsSpent"),
                historyId = CfgUtil.S(n, "historyId", ""),
                tokensPerSecond = CfgUtil.D(n, "tokensPerSecond")
            };
            foreach (var v in n.GetValues("datacentre")) j.datacentreIds.Add(v);
            foreach (var v in n.GetValues("contributing")) j.contributing.Add(v);
            foreach (var v in n.GetValues("contributingHw"))
            {
                uint h;
                if (uint.TryParse(v, out h)) j.contributingHw.Add(h);
            }
            // Events are restored in the order they were saved, oldest first, which Log's trimming
            // relies on.
            foreach (var e in n.GetNodes("EVENT"))
                j.events.Add(new JobEvent { ut = CfgUtil.D(e, "ut"), text = CfgUtil.S(e, "text", ""), warning = CfgUtil.B(e, "warning") });
            return j;
        }
    }

    /// <summary>
    /// Keeps a copy of the model's name, size, precision and architecture at the time of the run.
    /// The entry can therefore be displayed without the model record.
    /// </summary>
    public class TrainingHistoryRecord
    {
        public string id;
        public string jobId;
        public string modelId;
        public string modelName;
        public double parametersB;
        public double tokensB;
        public string precisionId;
        public string architectureId;
        public string hardwareSummary = "";
        public readonly List<string> datacentres = new List<string>();
        public int maxGpuCount;
        public double startUT;
        public double endUT;
        public double activeSeconds;
        public double progress;
        public TrainingOutcome outcome;
        public int penaltyCount;
        public readonly List<string> interruptions = new List<string>();

        /// <summary>
        /// Only a Completed outcome counts as success. Any other outcome reads as false.
        /// </summary>
        public bool Success { get { return outcome == TrainingOutcome.Completed; } }

        public void Save(ConfigNode n)
        {
            CfgUtil.Set(n, "id", id);
            CfgUtil.Set(n, "jobId", jobId);
            CfgUtil.Set(n, "modelId", modelId);
            CfgUtil.Set(n, "modelName", modelName);
            CfgUtil.Set(n, "parametersB", parametersB);
            CfgUtil.Set(n, "tokensB", tokensB);
            CfgUtil.Set(n, "precision", precisionId);
            CfgUtil.Set(n, "architecture", architectureId);
            CfgUtil.Set(n, "hardwareSummary", hardwareSummary);
            CfgUtil.Set(n, "maxGpuCount", maxGpuCount);
            CfgUtil.Set(n, "startUT", startUT);
            CfgUtil.Set(n, "endUT", endUT);
            CfgUtil.Set(n, "activeSeconds", activeSeconds);
            CfgUtil.Set(n, "progress", progress);
            CfgUtil.Set(n, "outcome", outcome.ToString());
            CfgUtil.Set(n, "penaltyCount", penaltyCount);
            // Both lists are saved as repeated values, one per entry, in list order.
            foreach (string d in datacentres) n.AddValue("datacentre", d);
            foreach (string x in interruptions) n.AddValue("interruption", x);
        }

        /// <summary>
        /// A missing outcome loads as InProgress.
        /// </summary>
        public static TrainingHistoryRecord Load(ConfigNode n)
        {
            var h = new TrainingHistoryRecord
            {
                id = CfgUtil.S(n, "id", Guid.NewGuid().ToString("N")),
                jobId = CfgUtil.S(n, "jobId", ""),
                modelId = CfgUtil.S(n, "modelId", ""),
                modelName = CfgUtil.S(n, "modelName", ""),
                parametersB = CfgUtil.D(n, "parametersB"),
                tokensB = CfgUtil.D(n, "tokensB"),
                precisionId = CfgUtil.S(n, "precision", ""),
                architectureId = CfgUtil.S(n, "architecture", ""),
                hardwareSummary = CfgUtil.S(n, "hardwareSummary", ""),
                maxGpuCount = CfgUtil.I(n, "maxGpuCount"),
                startUT = CfgUtil.D(n, "startUT"),
                endUT = CfgUtil.D(n, "endUT"),
                activeSeconds = CfgUtil.D(n, "activeSeconds"),
                progress = CfgUtil.D(n, "progress"),
                outcome = CfgUtil.E(n, "outcome", TrainingOutcome.InProgress),
                penaltyCount = CfgUtil.I(n, "penaltyCount")
            };
            foreach (var v in n.GetValues("datacentre")) h.datacentres.Add(v);
            foreach (var v in n.GetValues("interruption")) h.interruptions.Add(v);
            return h;
        }
    }
}
