/*
 * Shows one compute part's hardware, status, temperature and load, and lets the player switch that
 * single computer on or off. OnStart resolves the spec from hardwareId, fills the fixed GPU and
 * VRAM fields, and caches every emissive material with its starting colour.
 * ModuleDatacentreController then calls SetComputeState with a coarse state, the datacentre name
 * and this part's HardwareRecord. That call rewrites the text fields, shows the matching switch
 * event and dims or restores the glow. The switch events find the record themselves by this part's
 * persistent id and hand it to HardwareService.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KSPAICorp
{
    /// <summary>
    /// AI compute hardware (server tower or server cabinet).
    /// </summary>
    public class ModuleAIComputer : PartModule, IAIComputeHardware
    {
        /// <summary>
        /// Key into HardwareCatalogue. Spec is not cached: it queries the catalogue again on every
        /// access.
        /// </summary>
        [KSPField]
        public string hardwareId = "";

        [KSPField(guiActive = true, guiActiveEditor = true, guiName = "GPUs")]
        public string gpuSummary = "";

        [KSPField(guiActive = true, guiActiveEditor = true, guiName = "VRAM")]
        public string vramSummary = "";

        [KSPField(guiActive = true, guiName = "Compute status")]
        public string computeStatus = "Not connected";

        [KSPField(guiActive = true, guiName = "Temperature")]
        public string tempText = "-";

        [KSPField(guiActive = true, guiName = "Utilisation / power")]
        public string loadText = "-";

        /// <summary>
        /// Parallel to emissiveOriginal: entry i there is the colour this material had in OnStart.
        /// The glow is therefore always scaled from that colour and never compounds across state
        /// changes.
        /// </summary>
        private readonly List<Material> emissiveMaterials = new List<Material>();
        private readonly List<Color> emissiveOriginal = new List<Color>();
        /// <summary>
        /// Last state whose glow was written. It starts from -1 rather than the enum's default
        /// value, so the first SetComputeState call is not skipped when it passes the
        /// default-valued state.
        /// </summary>
        private ComputeVisualState visualState = (ComputeVisualState)(-1);

        private static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor");

        public string HardwareId { get { return hardwareId; } }
        public HardwareSpec Spec { get { return HardwareCatalogue.GetHardware(hardwareId); } }
        public Part HostPart { get { return part; } }

        public override void OnStart(StartState state)
        {
            HardwareSpec spec = Spec;
            // With an unknown id the method returns before collecting materials. The glow lists
            // stay empty, and later SetComputeState calls change text but no colours.
            if (spec == null)
            {
                AICorpLog.Error("Part " + part.partInfo.name + " has unknown hardwareId '" + hardwareId + "'");
                gpuSummary = "Unknown hardware";
                return;
            }

            gpuSummary = spec.GpuConfigText;
            vramSummary = Fmt.VramGB(spec.TotalVramGB);

            // Collect emissive materials for the status glow.
            foreach (Renderer r in part.FindModelComponents<Renderer>())
            {
                foreach (Material m in r.materials)
                {
                    // Only materials whose shader has _EmissiveColor are kept, so parts without
                    // such a material get no glow changes.
                    if (m != null && m.HasProperty(EmissiveColorId))
                    {
                        emissiveMaterials.Add(m);
                        emissiveOriginal.Add(m.GetColor(EmissiveColorId));
                    }
                }
            }

            // Only flight gets an initial state. In the editor the status fields keep their
            // declared defaults.
            if (HighLogic.LoadedSceneIsFlight)
            {
                SetComputeState(ComputeVisualState.Unconnected, null, null);
            }
        }

        public void SetComputeState(ComputeVisualState state, string datacentreName, HardwareRecord record)
        {
            // Per-computer faults (overheat / power loss) take precedence over the coarse state.
            if (record != null && record.state != HardwarePowerState.On)
            {
                computeStatus = HardwareService.StateText(record.state);
            }
            else
            {
                switch (state)
                {
                    case ComputeVisualState.Unconnected:
                        computeStatus = "Not part of a connected datacentre";
                        break;
                    case ComputeVisualState.Offline:
                        computeStatus = "Offline (" + datacentreName + ")";
                        break;
                    case ComputeVisualState.Idle:
                        computeStatus = "Online, idle (" + datacentreName + ")";
                        break;
                    case ComputeVisualState.Busy:
                        computeStatus = "Training (" + datacentreName + ")";
                        break;
                }
            }

            HardwareSpec spec = Spec;
            tempText = Fmt.TempC(part.temperature) + (spec != null ? " / limit " + Fmt.TempC(spec.maxOperatingTempK) : "");
            if (record != null && AICorpScenario.Instance != null)
            {
                // A computer that is not on shows 0% whatever record.load holds. The EC/s figure
                // comes from PowerModel with the live scenario settings, so this line needs both a
                // record and a scenario.
                loadText = Fmt.Pct(record.IsOn ? record.load : 0, "0") + " / " + Fmt.Num(PowerModel.HardwareDrawEC(record, AICorpScenario.Instance.Settings), "0.##") + " EC/s";
            }
            else
            {
                loadText = "-";
            }

            // Per-computer power switch: visible while on, or while switched off but recoverable.
            bool on = record != null && record.IsOn;
            // SwitchOff shows while the computer is on. SwitchOn shows while it is off and its
            // record is still present. With no record, both events are hidden.
            Events["SwitchOff"].guiActive = on;
            Events["SwitchOn"].guiActive = record != null && !on && record.present;
            // A tripped record relabels the same event as a restart. It still goes through the
            // same SwitchOn handler.
            Events["SwitchOn"].guiName = record != null && record.IsTripped ? "Restart computer" : "Switch computer on";

            // The text fields above are refreshed on every call, but material colours are written
            // only when the state changes.
            if (state == visualState)
            {
                return;
            }

            visualState = state;
            // Idle and Busy restore the full original colour; other states scale it to 4%. For
            // example, an RGBA emissive of (1, 0.5, 0, 1) becomes (0.04, 0.02, 0, 0.04).
            float intensity = (state == ComputeVisualState.Idle || state == ComputeVisualState.Busy) ? 1f : 0.04f;
            for (int i = 0; i < emissiveMaterials.Count; i++)
            {
                emissiveMaterials[i].SetColor(EmissiveColorId, emissiveOriginal[i] * intensity);
            }
        }

        /// <summary>
        /// Only Active datacentres whose vesselId matches this vessel are searched. The first one
        /// whose hardware list holds this part's persistent id wins. Returns false when the
        /// scenario, company or vessel is missing, or when nothing matches.
        /// </summary>
        private bool TryGetRecord(out DatacentreRecord dc, out HardwareRecord hw)
        {
            dc = null;
            hw = null;
            AICorpScenario scn = AICorpScenario.Instance;
            if (scn == null || scn.Company == null || vessel == null)
            {
                return false;
            }
            foreach (DatacentreRecord record in scn.Company.datacentres)
            {
                if (record.lifecycle != DatacentreLifecycle.Active || record.vesselId != vessel.id)
                {
                    continue;
                }
                HardwareRecord match = record.hardware.FirstOrDefault(x => x.partPersistentId == part.persistentId);
                if (match != null)
                {
                    dc = record;
                    hw = match;
                    return true;
                }
            }
            return false;
        }

        [KSPEvent(guiActive = true, guiName = "Switch computer off", active = true)]
        public void SwitchOff()
        {
            if (TryGetRecord(out DatacentreRecord dc, out HardwareRecord hw))
            {
                // SetOn's result is ignored here; the text returned when switching on is only used
                // by SwitchOn.
                HardwareService.SetOn(dc, hw, false);
            }
        }

        [KSPEvent(guiActive = false, guiName = "Switch computer on", active = true)]
        public void SwitchOn()
        {
            if (!TryGetRecord(out DatacentreRecord dc, out HardwareRecord hw))
            {
                return;
            }
            // SetOn returns null on success or a reason the computer cannot start. That reason is
            // posted in orange for five seconds.
            string block = HardwareService.SetOn(dc, hw, true);
            if (block != null)
            {
                ScreenMessages.PostScreenMessage("<color=orange>" + block + "</color>", 5f, ScreenMessageStyle.UPPER_LEFT);
            }
        }

        public override string GetModuleDisplayName()
        {
            return "AI Compute Hardware";
        }

        public override string GetInfo()
        {
            HardwareSpec spec = Spec;
            if (spec == null)
            {
                return "Unknown hardware id: " + hardwareId;
            }
            return spec.BuildInfo(true) + "\n\nDiscovered automatically by a Datacentre Controller on the same vessel.";
        }
    }
}
