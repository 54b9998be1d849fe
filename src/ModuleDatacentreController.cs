/*
 * Runs one datacentre on a vessel. It finds the compute parts, links itself to a company
 * DatacentreRecord through a persisted controllerId, and each physics tick supplies power, handles
 * heat and pushes status to each computer part. In the editor it instead totals GPUs, full-load
 * draw and heat whenever the ship changes. In flight, part-count events only mark the computer
 * list dirty; RefreshComputers rebuilds it lazily, and MapRecords rebuilds the part-id lookup only
 * when the record or its hardware count changes. FixedUpdate runs power, charge sampling, heat,
 * status text and per-computer visual state in that order, so RecordFor sees the current mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KSPAICorp
{
    /// <summary>
    /// Discovers and owns the computers on a vessel, supplies their power and handles their heat.
    /// </summary>
    public class ModuleDatacentreController : PartModule
    {
        /// <summary>
        /// Number of consecutive FixedUpdates in which less electricity arrives than requested
        /// before the datacentre trips. Any fully supplied tick resets the count to zero.
        /// </summary>
        private const int PowerLossFrames = 12;
        /// <summary>
        /// Seconds after OnStart during which power-loss and overheat trips are held back.
        /// </summary>
        private const float SettleSeconds = 3f;

        /// <summary>
        /// Lookup key for FindDatacentre. It is cleared in the editor and generated in flight when
        /// empty, so each launch from the editor starts with a fresh id.
        /// </summary>
        [KSPField(isPersistant = true)]
        public string controllerId = "";

        [KSPField(guiActive = true, guiName = "Datacentre")]
        public string dcName = "Not connected";

        [KSPField(guiActive = true, guiName = "Status")]
        public string dcStatus = "-";

        [KSPField(guiActive = true, guiActiveEditor = true, guiName = "Computers found")]
        public string dcComputers = "-";

        [KSPField(guiActive = true, guiName = "Power draw")]
        public string dcPower = "-";

        [KSPField(guiActive = true, guiName = "Hottest computer")]
        public string dcTemp = "-";

        [KSPField(guiActive = true, guiName = "Training")]
        public string dcTraining = "-";

        [KSPField(guiActiveEditor = true, guiName = "Full-load draw / heat")]
        public string editorLoad = "-";

        private readonly List<IAIComputeHardware> computers = new List<IAIComputeHardware>();
        /// <summary>
        /// Maps a part's persistentId to its HardwareRecord in the last mapped record. It is filled
        /// only by MapRecords.
        /// </summary>
        private readonly Dictionary<uint, HardwareRecord> recordByPart = new Dictionary<uint, HardwareRecord>();
        private DatacentreRecord mappedRecord;
        /// <summary>
        /// A value of -1 never equals a list count, so setting it after a rescan forces MapRecords
        /// to rebuild even for the same record.
        /// </summary>
        private int mappedCount = -1;
        /// <summary>
        /// Starts true so the first FixedUpdate or Computers access scans the vessel.
        /// </summary>
        private bool scanDirty = true;
        /// <summary>
        /// Count of consecutive under-supplied ticks. It is compared against PowerLossFrames.
        /// </summary>
        private int shortFrames;
        private float startTime;

        public override void OnStart(StartState state)
        {
            // The editor resets both persisted flags, so a launched craft gets a new id and a
            // fresh debris check.
            if (HighLogic.LoadedSceneIsEditor)
            {
                controllerId = "";
                vesselTypeAssigned = false;
                GameEvents.onEditorShipModified.Add(OnEditorShipModified);
                RescanEditor();
                return;
            }
            if (HighLogic.LoadedSceneIsFlight)
            {
                if (string.IsNullOrEmpty(controllerId))
                {
                    controllerId = Guid.NewGuid().ToString("N");
                }
                // Both events only mark the list dirty; the rescan happens on the next
                // FixedUpdate.
                GameEvents.onVesselPartCountChanged.Add(OnPartCountChanged);
                GameEvents.onVesselWasModified.Add(OnPartCountChanged);
                startTime = Time.time;
                // This first call usually returns early because of the 2-second wait. FixedUpdate
                // retries it every tick.
                PromoteFromDebris();
            }
        }

        /// <summary>True once the vessel type has been checked and, if it was still debris, promoted.</summary>
        [KSPField(isPersistant = true)]
        public bool vesselTypeAssigned;

        /// <summary>
        /// Gives a vessel that is still typed as debris a proper type: Base when on a surface, Station otherwise.
        /// </summary>
        private void PromoteFromDebris()
        {
            // vesselTypeAssigned is persisted, so once checked a vessel is never re-typed by this
            // code.
            if (vessel == null || vesselTypeAssigned)
            {
                return;
            }
            // Wait until the vessel has fully loaded; its situation is not settled right after a scene load.
            if (Time.timeSinceLevelLoad < 2f)
            {
                return;
            }
            // Set before the debris test, so a vessel that already has another type is also marked
            // done and is never checked again.
            vesselTypeAssigned = true;
            if (vessel.vesselType != VesselType.Debris)
            {
                return;
            }
            // A vessel in PRELAUNCH is excluded from the surface case and becomes a Station.
            bool surface = vessel.LandedOrSplashed && vessel.situation != Vessel.Situations.PRELAUNCH;
            vessel.vesselType = surface ? VesselType.Base : VesselType.Station;
            AICorpLog.Info("Vessel '" + vessel.vesselName + "' carries a Datacentre Controller; type set to " + vessel.vesselType);
        }

        private void OnDestroy()
        {
            // Unsubscribes all three handlers whatever scene subscribed them.
            GameEvents.onEditorShipModified.Remove(OnEditorShipModified);
            GameEvents.onVesselPartCountChanged.Remove(OnPartCountChanged);
            GameEvents.onVesselWasModified.Remove(OnPartCountChanged);
        }

        private void OnEditorShipModified(ShipConstruct ship)
        {
            RescanEditor();
        }

        private void OnPartCountChanged(Vessel v)
        {
            // These events fire for every vessel; only this module's own vessel triggers a rescan.
            if (v == vessel)
            {
                scanDirty = true;
            }
        }

        private void RescanEditor()
        {
            ShipConstruct ship = EditorLogic.fetch != null ? EditorLogic.fetch.ship : null;
            if (ship == null)
            {
                return;
            }
            int count = 0;
            int gpus = 0;
            double powerW = 0;
            foreach (Part p in ship.parts)
            {
                foreach (PartModule m in p.Modules)
                {
                    // Parts whose spec does not resolve are left out of the editor totals.
                    if (m is IAIComputeHardware hw && hw.Spec != null)
                    {
                        count++;
                        gpus += hw.Spec.TotalGpus;
                        powerW += hw.Spec.MaxPowerW;
                    }
                }
            }
            dcComputers = count + " computers, " + gpus + " GPUs";
            AICorpSettings s = AICorpScenario.Instance != null ? AICorpScenario.Instance.Settings : AICorpSettings.Defaults();
            // Watts are converted to kilowatts before scaling, and the controller's own draw is
            // added to power only. For example, 20,000 W with powerScale 0.5 and controllerDrawEC
            // 0.2 shows 10.2 EC/s; with heatScale 1 it shows 20 kW.
            editorLoad = Fmt.Num(powerW / 1000d * s.powerScale + s.controllerDrawEC, "0.##") + " EC/s / " + Fmt.Num(powerW / 1000d * s.heatScale, "0.#") + " kW";
        }

        /// <summary>
        /// Later FindDatacentre lookups use the new id, so the controller no longer finds the
        /// record stored under the old one.
        /// </summary>
        public void RegenerateId()
        {
            controllerId = Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Rescans first when a change was flagged. The list returned is this module's own instance
        /// and is cleared on the next rescan.
        /// </summary>
        public List<IAIComputeHardware> Computers
        {
            get
            {
                RefreshComputers();
                return computers;
            }
        }

        /// <summary>
        /// Unlike RescanEditor, this keeps computers whose spec is unknown.
        /// </summary>
        private void RefreshComputers()
        {
            if (!scanDirty || vessel == null)
            {
                return;
            }
            scanDirty = false;
            mappedCount = -1;
            computers.Clear();
            foreach (Part p in vessel.parts)
            {
                foreach (PartModule m in p.Modules)
                {
                    if (m is IAIComputeHardware hw)
                    {
                        computers.Add(hw);
                    }
                }
            }
        }

        private void MapRecords(DatacentreRecord record)
        {
            // The lookup is reused while the same record object keeps the same hardware count.
            if (ReferenceEquals(record, mappedRecord) && record.hardware.Count == mappedCount)
            {
                return;
            }
            mappedRecord = record;
            mappedCount = record.hardware.Count;
            recordByPart.Clear();
            foreach (HardwareRecord hw in record.hardware)
            {
                // Indexer assignment means a repeated persistent id keeps the last entry instead
                // of throwing.
                recordByPart[hw.partPersistentId] = hw;
            }
        }

        /// <summary>
        /// Returns null when the part has no HostPart or is absent from the last mapped record.
        /// FixedUpdate treats null as an unconnected computer.
        /// </summary>
        public HardwareRecord RecordFor(IAIComputeHardware c)
        {
            if (c.HostPart != null && recordByPart.TryGetValue(c.HostPart.persistentId, out HardwareRecord hw))
            {
                return hw;
            }
            return null;
        }

        public void FixedUpdate()
        {
            // Runs only for a loaded vessel in flight; unloaded vessels get no power or heat
            // handling here.
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || !vessel.loaded)
            {
                return;
            }
            PromoteFromDebris();

            AICorpScenario scn = AICorpScenario.Instance;
            DatacentreRecord record = scn != null && scn.Company != null ? scn.Company.FindDatacentre(controllerId) : null;
            RefreshComputers();

            // An unregistered or non-Active datacentre draws nothing and only updates text.
            if (record == null || record.lifecycle != DatacentreLifecycle.Active)
            {
                dcName = record == null ? "Not connected" : record.name;
                dcStatus = record == null ? "Unregistered — connect it in the AI Corporation menu" : record.StatusText;
                dcComputers = computers.Count + " computers, " + computers.Sum(c => c.Spec != null ? c.Spec.TotalGpus : 0) + " GPUs";
                dcPower = "0 EC/s";
                // Resets the computer visuals only every 25th frame, which also refreshes their
                // temperature text at that rate.
                if (Time.frameCount % 25 == 0)
                {
                    foreach (IAIComputeHardware c in computers)
                    {
                        c.SetComputeState(ComputeVisualState.Unconnected, null, null);
                    }
                }
                return;
            }

            AICorpSettings s = scn.Settings;
            MapRecords(record);
            double nowUT = Planetarium.GetUniversalTime();
            double dt = TimeWarp.fixedDeltaTime;
            // Marks the record as handled by a loaded controller on every tick.
            record.isLoaded = true;

            // Power-loss trips are deferred briefly after a scene load: part resources are not settled on the first FixedUpdate, so
            // an early zero reading reflects load order rather than a dead power bus.
            bool settled = Time.time - startTime > SettleSeconds && scn.WorldReady;

            // The full draw is requested from the part's connected ElectricCharge each tick while
            // the datacentre is switched on and has power.
            double drawEC = PowerModel.DatacentreDrawEC(record, s);
            if (record.switchedOn && record.hasPower)
            {
                // The request scales with the physics step. For example, 2 EC/s with dt 0.02 asks
                // for 0.04 EC.
                double want = drawEC * dt;
                double got = want > 0 ? part.RequestResource(PartResourceLibrary.ElectricityHashcode, want) : 0;
                // A tick is short when less than 99.9% arrives, less 1e-9 for rounding. Asking
                // 0.04 gives a threshold just under 0.03996, so 0.03997 counts as full and 0.0399
                // as short.
                if (want > 0 && got < want * 0.999 - 1e-9)
                {
                    shortFrames++;
                }
                else
                {
                    shortFrames = 0;
                }
                // Before settling, the count keeps rising without tripping, so a shortage that
                // lasted through settling trips on the first settled tick.
                if (shortFrames >= PowerLossFrames && settled)
                {
                    shortFrames = 0;
                    record.hasPower = false;
                    record.currentDrawEC = 0;
                    // hasPower is cleared before the computers are tripped, so the next tick takes
                    // the recovery branch.
                    HardwareService.TripPowerLoss(record);
                }
                else
                {
                    record.currentDrawEC = drawEC;
                }
            }
            else if (record.switchedOn && !record.hasPower)
            {
                // Recovery branch: nothing is drawn until enough charge is seen.
                shortFrames = 0;
                part.GetConnectedResourceTotals(PartResourceLibrary.ElectricityHashcode, out double ecAmount, out double ecMax, true);
                double idleDraw = s.controllerDrawEC + (record.hasConnector && record.connectorEnabled ? s.connectorDrawEC : 0);
                // Power counts as restored when storage holds at least 10% of capacity, or ten
                // seconds of the larger of full and idle draw, whichever is more. For example,
                // ecMax 1000, drawEC 5 and idleDraw 0.3 need 100 EC stored.
                bool restored = ecMax > 0 && ecAmount >= Math.Max(ecMax * 0.10, Math.Max(drawEC, idleDraw) * 10);
                bool idleOk = false;
                if (!restored && (ecMax <= 0 || CheatOptions.InfiniteElectricity))
                {
                    // Without storage, or with the Infinite Electricity cheat, the stored-charge check above cannot be relied on.
                    // Fall back to actually requesting the idle draw every 50 frames.
                    if (Time.frameCount % 50 == 0)
                    {
                        double want = idleDraw * dt;
                        // Succeeds only if at least 99.9% of one tick's idle draw is actually
                        // delivered.
                        idleOk = want > 0 && part.RequestResource(PartResourceLibrary.ElectricityHashcode, want) >= want * 0.999;
                    }
                }
                if (restored || idleOk)
                {
                    // Power comes back, but computers stay tripped; the message asks the player to
                    // restart them by hand.
                    record.hasPower = true;
                    NetworkService.MarkDirty();
                    ScreenMessages.PostScreenMessage("Datacentre '" + record.name + "' has power again. Restart its computers to resume work.", 6f, ScreenMessageStyle.UPPER_LEFT);
                }
                record.currentDrawEC = 0;
            }
            else
            {
                // Switched off: no draw, and the short count is reset so it does not carry over to
                // the next switch-on.
                record.currentDrawEC = 0;
                shortFrames = 0;
            }
            // Stamped every tick, whichever power branch ran.
            record.lastPowerUT = nowUT;

            // Charge totals and radiator capacity are sampled only every 25th frame and stored on
            // the record for other code to read.
            if (Time.frameCount % 25 == 0)
            {
                part.GetConnectedResourceTotals(PartResourceLibrary.ElectricityHashcode, out double ec, out double ecMax, true);
                record.ecAmount = ec;
                record.ecMax = ecMax;
                record.generationKnown = false;
                record.coolingKW = ThermalModel.RadiatorCapacityKW(vessel, s);
            }

            // Thermal
            if (vessel.packed)
            {
                // A packed vessel uses ThermalModel instead of stock thermodynamics, and only when
                // backgroundThermal is set.
                if (s.backgroundThermal)
                {
                    // A fixed ambient is assumed: 285 K on a surface and 220 K otherwise, on any
                    // body.
                    double ambientK = vessel.LandedOrSplashed ? ThermalModel.SurfaceEnvK : ThermalModel.OrbitEnvK;
                    ThermalModel.Step(record, ThermalModel.RadiatorCapacityKW(vessel, s), ambientK, dt, s);
                    foreach (IAIComputeHardware c in computers)
                    {
                        HardwareRecord hw = RecordFor(c);
                        // A lastTempK of zero or below means no temperature has been recorded yet,
                        // so the part is left alone.
                        if (hw == null || c.HostPart == null || hw.lastTempK <= 0)
                        {
                            continue;
                        }
                        c.HostPart.temperature = hw.lastTempK;
                        c.HostPart.skinTemperature = hw.lastTempK;
                    }
                }
            }
            else
            {
                // Loaded vessel: feed the heat into the host parts so stock thermodynamics handle it (exhaust vents, radiators).
                double totalW = 0;
                foreach (IAIComputeHardware c in computers)
                {
                    HardwareRecord hw = RecordFor(c);
                    if (hw == null || c.HostPart == null)
                    {
                        continue;
                    }
                    // A datacentre that is off or without power adds no heat, but its temperatures
                    // are still read below.
                    double heatKW = record.switchedOn && record.hasPower ? ThermalModel.HeatKW(hw, s) : 0;
                    if (heatKW > 0)
                    {
                        c.HostPart.AddThermalFlux(heatKW);
                    }
                    totalW += heatKW;
                    // Reads the part temperature after queuing the flux. Stock thermodynamics
                    // apply it, so the reading lags by one step.
                    hw.lastTempK = c.HostPart.temperature;

                    HardwareSpec spec = hw.Spec;
                    // An overheat trip needs the settle period passed, the computer on, a resolved
                    // spec, and a temperature at or above the spec's limit.
                    if (settled && hw.IsOn && spec != null && hw.lastTempK >= spec.maxOperatingTempK)
                    {
                        HardwareService.TripOverheat(record, hw, hw.lastTempK);
                    }
                }
                // The total covers only the computers that have a record.
                record.heatKW = totalW;
            }
            record.lastThermalUT = nowUT;

            dcName = record.name;
            dcStatus = record.StatusText;
            dcComputers = record.ComputerCount + " computers, " + record.RunningGpuCount + " / " + record.GpuCount + " GPUs running";
            dcPower = Fmt.Num(record.currentDrawEC, "0.###") + " EC/s";
            dcTemp = Fmt.TempC(record.MaxTempK);
            // Shows the active job count and utilisation, or Idle when no job is active.
            dcTraining = record.activeJobIds.Count > 0 ? record.activeJobIds.Count + " job(s), " + Fmt.Pct(record.gpuLoad, "0") + " utilisation" : "Idle";

            foreach (IAIComputeHardware c in computers)
            {
                HardwareRecord hw = RecordFor(c);
                // No record gives Unconnected. A datacentre that is not online, or a computer that
                // is off, gives Offline. Otherwise a set jobId gives Busy and no job gives Idle.
                ComputeVisualState state = hw == null
                    ? ComputeVisualState.Unconnected
                    : (!record.IsOnline || !hw.IsOn)
                        ? ComputeVisualState.Offline
                        : (hw.jobId != null ? ComputeVisualState.Busy : ComputeVisualState.Idle);
                c.SetComputeState(state, record.name, hw);
            }
        }

        [KSPEvent(guiActive = true, guiName = "Open AI Corporation", active = true)]
        public void OpenCompanyWindow()
        {
            AICorpUI.OpenFor(controllerId);
        }

        [KSPEvent(guiActive = true, guiName = "Switch datacentre on/off", active = true)]
        public void ToggleDatacentre()
        {
            DatacentreRecord record = Record;
            if (record == null)
            {
                ScreenMessages.PostScreenMessage("This controller is not connected to your company yet. Use the Possible Connections tab.", 5f, ScreenMessageStyle.UPPER_LEFT);
                return;
            }
            // Flips the persisted switch through DatacentreService; FixedUpdate picks up the new
            // state on its next tick.
            DatacentreService.SetSwitchedOn(record, !record.switchedOn);
        }

        [KSPEvent(guiActive = true, guiName = "Restart all computers", active = true)]
        public void RestartAllComputers()
        {
            DatacentreRecord record = Record;
            if (record == null)
            {
                return;
            }
            // Reports how many computers restarted and appends the failure text when RestartAll
            // gives one.
            int restarted = HardwareService.RestartAll(record, out string failure);
            ScreenMessages.PostScreenMessage(restarted + " computer(s) restarted." + (failure != null ? " " + failure : ""), 5f, ScreenMessageStyle.UPPER_LEFT);
        }

        /// <summary>
        /// Looked up again on every access, so it reflects a record added or removed since the last
        /// tick.
        /// </summary>
        private DatacentreRecord Record
        {
            get
            {
                AICorpScenario scn = AICorpScenario.Instance;
                return scn != null && scn.Company != null ? scn.Company.FindDatacentre(controllerId) : null;
            }
        }

        public override string GetModuleDisplayName()
        {
            return "Datacentre Controller";
        }

        public override string GetInfo()
        {
            return "Identifies and manages a datacentre.\n\n• Automatically discovers every computer tower and server on this vessel.\n• Register it with your company from the AI Corporation menu (Possible Connections).\n• Works in orbit or landed on any surface.\n• Add a Datacentre Connector to join other datacentres within network range.\n\n<b>Power:</b> draws ElectricCharge for every running computer. If it runs out, the computers shut down and must be restarted by hand.\n<b>Heat:</b> computers make waste heat; add radiators or a Datacentre Cooling Unit. Overheated computers shut down and must be restarted by hand.";
        }
    }
}
