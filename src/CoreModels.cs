/*
 * Shared vocabulary for the add-on. It defines enums for hardware status and power state,
 * model and job state, and link status (datacentre lifecycle, location and the revenue source
 * interface live in DataModels.cs and Company.cs). One interface lets towers and rack servers be
 * treated alike.
 * LinkInfo carries a network edge's bandwidth, latency and worst distance.
 */
using UnityEngine;

namespace KSPAICorp
{
    public enum HardwareKind { Tower, Server }

    public enum HardwareStatus
    {
        Training,
        Idle,
        SwitchedOff,
        Overheated,
        PowerLost,
        DatacentreOffline,
        Removed,
        Destroyed,
    }

    public enum HardwarePowerState { On, Off, PowerLoss, Overheated }

    public enum ModelStatus { Designed, Training, Waiting, Paused, Trained, Cancelled }

    public enum JobState { Running, Paused, Waiting, Completed, Cancelled }

    /// <summary>What a job is running on: either a specific datacentre or the cluster.</summary>
    public enum JobTargetMode { Datacentre, Cluster }

    public enum TrainingOutcome { InProgress, Completed, Cancelled }

    /// <summary>Visual-only task state.</summary>
    public enum ComputeVisualState { Unconnected, Offline, Idle, Busy }

    /// <summary>Implemented by both low-tech towers and rack servers.</summary>
    public interface IAIComputeHardware
    {
        string HardwareId { get; }
        HardwareSpec Spec { get; }
        Part HostPart { get; }

        /// <summary>
        /// Receives the visual state together with the datacentre name and the hardware record, so
        /// an implementer gets all three in one call.
        /// </summary>
        void SetComputeState(ComputeVisualState state, string datacentreName, HardwareRecord record);
    }

    /// <summary>Information carried across one network edge.</summary>
    public struct LinkInfo
    {
        public double bandwidthGBs;
        public double latencySeconds;
        public double worstDistance;
    }

    public enum LinkStatus { InRange, OutOfRange, NoConnector, Offline, PositionUnknown }
}
