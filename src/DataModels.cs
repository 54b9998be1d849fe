/*
 * Defines the records kept in a save for each datacentre vessel and each piece of hardware
 * installed in it, together with enums for location and lifecycle and their display text. A
 * DatacentreRecord owns its HardwareRecords and a list of active job ids. Save writes each
 * hardware record as a HARDWARE child node and each job id as a repeated activeJob value, and Load
 * rebuilds them in the same order. Fields marked NonSerialized are left out of Save and Load.
 * Derived properties total the hardware specs: capacity counts present hardware of an operational
 * datacentre, and running figures count only switched-on hardware in an online datacentre.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KSPAICorp
{
    // Where a datacentre sits.
    public enum LocationCategory
    {
        /// <summary>
        /// Fallback Load passes for the location key, so a record saved without it reads back as
        /// Unknown.
        /// </summary>
        Unknown,
        Surface,
        Atmosphere,
        LowOrbit,
        HighOrbit,
        SubOrbital,
        Escaping,
    }

    // Lifecycle of a datacentre vessel over the whole save.
    public enum DatacentreLifecycle
    {
        /// <summary>
        /// First member, so it is both the type's default value and the fallback Load uses; only
        /// Active counts as operational.
        /// </summary>
        Active,       // in existence
        Destroyed,    // exploded
        Recovered,    // recovered from flight (decommissioned)
        Merged,       // merged into another datacentre
    }

    public static class LocationText
    {
        /// <summary>
        /// Each value without its own case, including Unknown, gives "Unknown".
        /// </summary>
        public static string Of(LocationCategory c)
        {
            switch (c)
            {
                case LocationCategory.Surface: return "Surface";
                case LocationCategory.LowOrbit: return "Low Orbit";
                case LocationCategory.HighOrbit: return "High Orbit";
                case LocationCategory.Atmosphere: return "In Atmosphere";
                case LocationCategory.SubOrbital: return "Sub-orbital";
                case LocationCategory.Escaping: return "Escaping";
                default: return "Unknown";
            }
        }
    }

    // One physical piece of hardware installed in a datacentre, keyed by the part's
    // persistent id.
    public class HardwareRecord
    {
        /// <summary>
        /// Loads as 0 when the key is missing.
        /// </summary>
        public uint partPersistentId;
        public string partName;
        public string partTitle;
        public string hardwareId;     // catalogue key this part represents
        /// <summary>
        /// Records stay in the list when false: capacity and running totals skip them, IsOn is
        /// false, and StatusFor reports Removed.
        /// </summary>
        public bool present = true;   // false after its part disappears from the vessel
        public HardwarePowerState state = HardwarePowerState.On;
        public double stateChangedUT;
        public double lastTempK;

        // transient scheduler state, never serialized.
        [NonSerialized] public double load;
        [NonSerialized] public string jobId;

        /// <summary>
        /// Looked up again on every access; the totals below count a null spec, meaning an id
        /// unknown to the catalogue, as zero capacity.
        /// </summary>
        public HardwareSpec Spec => HardwareCatalogue.GetHardware(hardwareId);
        /// <summary>
        /// Needs the part present as well, so a removed part is never on even if its stored state
        /// is On.
        /// </summary>
        public bool IsOn => present && state == HardwarePowerState.On;
        /// <summary>
        /// Unlike IsOn this ignores present, while TrippedCount filters to present hardware itself.
        /// </summary>
        public bool IsTripped => state == HardwarePowerState.PowerLoss || state == HardwarePowerState.Overheated;

        /// <summary>
        /// Falls back to the catalogue key when no part title was recorded.
        /// </summary>
        public string Title => !string.IsNullOrEmpty(partTitle) ? partTitle : hardwareId;

        public void Save(ConfigNode n)
        {
            CfgUtil.Set(n, "partPersistentId", partPersistentId);
            CfgUtil.Set(n, "partName", partName);
            CfgUtil.Set(n, "partTitle", partTitle);
            CfgUtil.Set(n, "hardwareId", hardwareId);
            CfgUtil.Set(n, "present", present);
            // Stored by name; Load parses it back with On as the fallback.
            CfgUtil.Set(n, "state", state.ToString());
            CfgUtil.Set(n, "stateChangedUT", stateChangedUT);
            CfgUtil.Set(n, "lastTempK", lastTempK);
        }

        public static HardwareRecord Load(ConfigNode n)
        {
            // Missing keys give id 0, empty strings, present true and state On, so an incomplete
            // node still loads as switched-on hardware.
            return new HardwareRecord
            {
                partPersistentId = CfgUtil.U(n, "partPersistentId", 0u),
                partName = CfgUtil.S(n, "partName", ""),
                partTitle = CfgUtil.S(n, "partTitle", ""),
                hardwareId = CfgUtil.S(n, "hardwareId", ""),
                present = CfgUtil.B(n, "present", true),
                state = CfgUtil.E(n, "state", HardwarePowerState.On),
                stateChangedUT = CfgUtil.D(n, "stateChangedUT", 0),
                lastTempK = CfgUtil.D(n, "lastTempK", 0),
            };
        }
    }

    // One vessel tagged as a datacentre (a matching datacentre controller part is present).
    public class DatacentreRecord
    {
        public string controllerId;          // catalogue key of the controller part
        public string name;                  // player-chosen name

        // vessel tracking
        public Guid vesselId;
        public uint vesselPersistentId;
        /// <summary>
        /// Saved and loaded with the other tracking fields; 0 when the key is missing.
        /// </summary>
        public uint controllerPartPersistentId;
        public string vesselName;
        public string bodyName;
        public LocationCategory location;
        public double altitude;

        public DatacentreLifecycle lifecycle;

        // state
        public bool switchedOn = true;
        public bool hasPower = true;
        public bool hasConnector;
        public bool connectorEnabled;
        public int connectorCount;
        public bool vesselTypeChecked;

        /// <summary>
        /// Readonly, so the lists are only changed in place; Load fills them after the initializer
        /// runs.
        /// </summary>
        public readonly List<HardwareRecord> hardware = new List<HardwareRecord>();
        public readonly List<string> activeJobIds = new List<string>();

        // timestamps / rolling state
        public double registeredUT;
        public double lifecycleChangedUT;
        public double lastSeenUT;
        public double lastPowerUT;
        public double lastThermalUT;
        public string lastShutdownReason = "";
        public double lastShutdownUT;

        public double gpuLoad;

        // transient, recomputed (never serialized)
        [NonSerialized] public int clusterId = -1;
        [NonSerialized] public bool isLoaded;
        [NonSerialized] public Vector3d worldPosition;
        [NonSerialized] public bool positionValid;
        [NonSerialized] public double currentDrawEC;
        [NonSerialized] public double generationEC;
        [NonSerialized] public bool generationKnown;
        [NonSerialized] public double ecAmount;
        [NonSerialized] public double ecMax;
        [NonSerialized] public double heatKW;
        [NonSerialized] public double coolingKW;

        /// <summary>
        /// Only Active is operational; Destroyed, Recovered and Merged records stay in the save but
        /// report zero capacity.
        /// </summary>
        public bool IsOperational => lifecycle == DatacentreLifecycle.Active;
        public bool IsOnline => IsOperational && switchedOn && hasPower;
        public bool CanNetwork => IsOnline && hasConnector && connectorEnabled;

        public IEnumerable<HardwareRecord> PresentHardware => hardware.Where(h => h.present);
        /// <summary>
        /// Empty while the datacentre is offline, whatever state each piece of hardware holds.
        /// </summary>
        public IEnumerable<HardwareRecord> RunningHardware => IsOnline
            ? hardware.Where(h => h.present && h.IsOn) : Enumerable.Empty<HardwareRecord>();

        /// <summary>
        /// With two present units of a spec holding 4 GPUs each and one removed unit, GpuCount is
        /// 8; once the lifecycle leaves Active it is 0.
        /// </summary>
        public int ComputerCount => IsOperational ? PresentHardware.Count() : 0;
        public int GpuCount => IsOperational ? PresentHardware.Sum(h => h.Spec != null ? h.Spec.TotalGpus : 0) : 0;
        public double VramGB => IsOperational ? PresentHardware.Sum(h => h.Spec != null ? h.Spec.TotalVramGB : 0) : 0;
        public double TrainingTFlops => IsOperational ? PresentHardware.Sum(h => h.Spec != null ? h.Spec.TotalTrainingTFlops : 0) : 0;

        public int RunningGpuCount => RunningHardware.Sum(h => h.Spec != null ? h.Spec.TotalGpus : 0);
        public double RunningVramGB => RunningHardware.Sum(h => h.Spec != null ? h.Spec.TotalVramGB : 0);
        public double RunningTFlops => RunningHardware.Sum(h => h.Spec != null ? h.Spec.TotalTrainingTFlops : 0);

        /// <summary>
        /// Counts present hardware only.
        /// </summary>
        public int TrippedCount(HardwarePowerState s) => hardware.Count(h => h.present && h.state == s);

        /// <summary>
        /// DefaultIfEmpty makes this 0 when no hardware is present instead of letting Max throw on
        /// an empty sequence.
        /// </summary>
        public double MaxTempK => hardware.Where(h => h.present).Select(h => h.lastTempK).DefaultIfEmpty(0).Max();

        public string StatusText
        {
            get
            {
                // Lifecycle is checked first, then the player switch before power, so a
                // switched-off datacentre without power reads as switched off.
                switch (lifecycle)
                {
                    case DatacentreLifecycle.Destroyed: return "Destroyed";
                    case DatacentreLifecycle.Recovered: return "Recovered (decommissioned)";
                    case DatacentreLifecycle.Merged: return "Merged into another datacentre";
                }
                if (!switchedOn) return "Offline (switched off)";
                if (!hasPower) return "Offline (no power)";
                // Only when some hardware is present and none is on; overheating is reported
                // before power loss, so one Overheated and one PowerLoss unit give "hardware
                // overheated".
                if (hardware.Count(h => h.present) > 0 && !hardware.Any(h => h.IsOn))
                {
                    if (TrippedCount(HardwarePowerState.Overheated) > 0) return "Online — hardware overheated";
                    if (TrippedCount(HardwarePowerState.PowerLoss) > 0) return "Online — hardware needs restart";
                    return "Online — all hardware off";
                }
                return "Online";
            }
        }

        /// <summary>
        /// Checked in order: a destroyed datacentre overrides everything, then a removed part, then
        /// the part's own off or tripped state, then an offline datacentre, then whether a job is
        /// assigned. Recovered or merged datacentres with switched-on parts therefore report
        /// DatacentreOffline.
        /// </summary>
        public HardwareStatus StatusFor(HardwareRecord h)
        {
            if (lifecycle == DatacentreLifecycle.Destroyed) return HardwareStatus.Destroyed;
            if (!h.present) return HardwareStatus.Removed;
            switch (h.state)
            {
                case HardwarePowerState.Off: return HardwareStatus.SwitchedOff;
                case HardwarePowerState.Overheated: return HardwareStatus.Overheated;
                case HardwarePowerState.PowerLoss: return HardwareStatus.PowerLost;
            }
            if (!IsOnline) return HardwareStatus.DatacentreOffline;
            return h.jobId != null ? HardwareStatus.Training : HardwareStatus.Idle;
        }

        public void Save(ConfigNode n)
        {
            CfgUtil.Set(n, "controllerId", controllerId);
            CfgUtil.Set(n, "name", name);
            // Stored as text; Load parses it with TryParse and leaves Guid.Empty when the value is
            // missing or unreadable.
            CfgUtil.Set(n, "vesselId", vesselId.ToString());
            CfgUtil.Set(n, "vesselPersistentId", vesselPersistentId);
            CfgUtil.Set(n, "controllerPartPersistentId", controllerPartPersistentId);
            CfgUtil.Set(n, "vesselName", vesselName);
            CfgUtil.Set(n, "bodyName", bodyName);
            CfgUtil.Set(n, "location", location.ToString());
            CfgUtil.Set(n, "altitude", altitude);
            CfgUtil.Set(n, "lifecycle", lifecycle.ToString());
            CfgUtil.Set(n, "switchedOn", switchedOn);
            CfgUtil.Set(n, "hasPower", hasPower);
            CfgUtil.Set(n, "hasConnector", hasConnector);
            CfgUtil.Set(n, "connectorEnabled", connectorEnabled);
            CfgUtil.Set(n, "connectorCount", connectorCount);
            CfgUtil.Set(n, "vesselTypeChecked", vesselTypeChecked);
            CfgUtil.Set(n, "registeredUT", registeredUT);
            CfgUtil.Set(n, "lifecycleChangedUT", lifecycleChangedUT);
            CfgUtil.Set(n, "lastSeenUT", lastSeenUT);
            CfgUtil.Set(n, "lastPowerUT", lastPowerUT);
            CfgUtil.Set(n, "lastThermalUT", lastThermalUT);
            CfgUtil.Set(n, "lastShutdownReason", lastShutdownReason);
            CfgUtil.Set(n, "lastShutdownUT", lastShutdownUT);
            CfgUtil.Set(n, "gpuLoad", gpuLoad);

            // Hardware nodes and job ids follow the scalar keys, and Load restores them in the
            // same order.
            foreach (HardwareRecord h in hardware)
                h.Save(n.AddNode("HARDWARE"));
            foreach (string jobId in activeJobIds)
                n.AddValue("activeJob", jobId);
        }

        public static DatacentreRecord Load(ConfigNode n)
        {
            // Missing keys load as an active, switched-on, powered datacentre named "Datacentre"
            // with no connector.
            DatacentreRecord r = new DatacentreRecord
            {
                controllerId = CfgUtil.S(n, "controllerId", ""),
                name = CfgUtil.S(n, "name", "Datacentre"),
                vesselPersistentId = CfgUtil.U(n, "vesselPersistentId", 0u),
                controllerPartPersistentId = CfgUtil.U(n, "controllerPartPersistentId", 0u),
                vesselName = CfgUtil.S(n, "vesselName", ""),
                bodyName = CfgUtil.S(n, "bodyName", ""),
                location = CfgUtil.E(n, "location", LocationCategory.Unknown),
                altitude = CfgUtil.D(n, "altitude", 0),
                lifecycle = CfgUtil.E(n, "lifecycle", DatacentreLifecycle.Active),
                switchedOn = CfgUtil.B(n, "switchedOn", true),
                hasPower = CfgUtil.B(n, "hasPower", true),
                hasConnector = CfgUtil.B(n, "hasConnector", false),
                connectorEnabled = CfgUtil.B(n, "connectorEnabled", false),
                connectorCount = CfgUtil.I(n, "connectorCount", 0),
                vesselTypeChecked = CfgUtil.B(n, "vesselTypeChecked", false),
                registeredUT = CfgUtil.D(n, "registeredUT", 0),
                lifecycleChangedUT = CfgUtil.D(n, "lifecycleChangedUT", 0),
                lastSeenUT = CfgUtil.D(n, "lastSeenUT", 0),
                lastPowerUT = CfgUtil.D(n, "lastPowerUT", 0),
                lastThermalUT = CfgUtil.D(n, "lastThermalUT", 0),
                lastShutdownReason = CfgUtil.S(n, "lastShutdownReason", ""),
                lastShutdownUT = CfgUtil.D(n, "lastShutdownUT", 0),
                gpuLoad = CfgUtil.D(n, "gpuLoad", 0),
            };

            Guid vid;
            if (Guid.TryParse(CfgUtil.S(n, "vesselId", ""), out vid)) r.vesselId = vid;

            foreach (ConfigNode hn in n.GetNodes("HARDWARE"))
                r.hardware.Add(HardwareRecord.Load(hn));
            foreach (string jobId in n.GetValues("activeJob"))
                r.activeJobIds.Add(jobId);
            return r;
        }
    }
}
