/*
 * Controls the power state of the individual computers inside a datacentre. Player commands
 * (SetOn, RestartAll) and the trip calls (TripOverheat, TripPowerLoss) change a HardwareRecord's
 * state and timestamp, then pass through Refresh. A shutdown reason makes training stop in that
 * datacentre; other changes re-run training once the scenario's world is ready. Within this class,
 * the way out of PowerLoss or Overheated is SetOn with on true, after RestartBlocker finds no
 * reason to refuse.
 */
using System;
using System.Linq;

namespace KSPAICorp
{
    public static class HardwareService
    {
        /// <summary>
        /// Restart margin in kelvin below the limit. With maxOperatingTempK at 353 K, an overheated
        /// computer may restart only once its last temperature is 345 K or lower.
        /// </summary>
        public const double RestartMarginK = 8.0;

        /// <summary>
        /// Returns display text for each state; any other enum value shows its own name.
        /// </summary>
        public static string StateText(HardwarePowerState s)
        {
            switch (s)
            {
                case HardwarePowerState.On: return "On";
                case HardwarePowerState.Off: return "Switched off";
                case HardwarePowerState.PowerLoss: return "Shut down (power failure)";
                case HardwarePowerState.Overheated: return "Shut down (overheated)";
                default: return s.ToString();
            }
        }

        /// <summary>Turns a registered computer on/off. Returns an error to show, or null when the
        /// change was applied. Turning off only affects running computers; turning on checks
        /// prerequisites and is the only way out of the power-loss / overheat states.</summary>
        public static string SetOn(DatacentreRecord dc, HardwareRecord hw, bool on)
        {
            if (dc == null || hw == null) return "Unknown hardware.";
            if (!hw.present) return hw.Title + " is no longer part of this datacentre.";
            // Switching off changes only a running computer. Off, PowerLoss and Overheated stay as
            // they are and still return null.
            if (!on)
            {
                if (hw.state == HardwarePowerState.On) { hw.state = HardwarePowerState.Off; hw.stateChangedUT = Planetarium.GetUniversalTime(); Refresh(dc, null); }
                return null;
            }
            // A computer that is already running counts as success, without rechecking the
            // prerequisites.
            if (hw.state == HardwarePowerState.On) return null;
            string blocker = RestartBlocker(dc, hw);
            if (blocker != null) return blocker;
            var was = hw.state;
            hw.state = HardwarePowerState.On;
            hw.stateChangedUT = Planetarium.GetUniversalTime();
            if (was == HardwarePowerState.Overheated || was == HardwarePowerState.PowerLoss)
                AICorpLog.Info($"Hardware '{hw.Title}' in '{dc.name}' restarted by the player after {was}");
            Refresh(dc, null);
            return null;
        }

        /// <summary>
        /// Checks in order whether the datacentre is not operational, has no power, or the computer
        /// is still too hot; the first match is the message returned. The heat check applies only
        /// to Overheated hardware with a known spec.
        /// </summary>
        public static string RestartBlocker(DatacentreRecord dc, HardwareRecord hw)
        {
            if (!dc.IsOperational) return "The datacentre is " + dc.StatusText.ToLowerInvariant() + ".";
            if (!dc.hasPower) return "The datacentre still has no power. Add generation or batteries first.";
            var spec = hw.Spec;
            if (hw.state == HardwarePowerState.Overheated && spec != null && hw.lastTempK > spec.maxOperatingTempK - RestartMarginK)
                return hw.Title + " is still too hot (" + Fmt.TempC(hw.lastTempK) + "). Let it cool below " + Fmt.TempC(spec.maxOperatingTempK - RestartMarginK) + " — add radiators or a Datacentre Cooling Unit.";
            return null;
        }

        /// <summary>Restarts every computer of the datacentre that the player turned off or that
        /// shut down, when the prerequisites are met. Returns how many were restarted.</summary>
        public static int RestartAll(DatacentreRecord dc, out string firstError)
        {
            firstError = null;
            int n = 0;
            // The candidates are fixed before any restart and include player-switched Off
            // computers as well as shut-down ones. Each successful SetOn runs Refresh, so training
            // is updated once per restarted computer.
            foreach (var hw in dc.hardware.Where(x => x.present && x.state != HardwarePowerState.On).ToList())
            {
                string err = SetOn(dc, hw, true);
                if (err == null) n++;
                else if (firstError == null) firstError = err;
            }
            return n;
        }

        /// <summary>Called by the loop when something bursts past its heat limit.</summary>
        public static void TripOverheat(DatacentreRecord dc, HardwareRecord hw, double tempK)
        {
            // Only a running computer can trip, so repeated calls for a computer that is already
            // hot post a single message.
            if (hw.state != HardwarePowerState.On) return;
            hw.state = HardwarePowerState.Overheated;
            hw.stateChangedUT = Planetarium.GetUniversalTime();
            hw.lastTempK = tempK;
            var spec = hw.Spec;
            string msg = $"'{hw.Title}' in datacentre '{dc.name}' OVERHEATED at {Fmt.TempC(tempK)}" + (spec != null ? $" (limit {Fmt.TempC(spec.maxOperatingTempK)})" : "") + " and shut down. Improve cooling, then restart it manually.";
            AICorpLog.Info(msg);
            ScreenMessages.PostScreenMessage("<color=red>" + msg + "</color>", 8.0f, ScreenMessageStyle.UPPER_LEFT);
            Refresh(dc, "overheated");
        }

        public static void TripPowerLoss(DatacentreRecord dc)
        {
            double ut = Planetarium.GetUniversalTime();
            int n = 0;
            // Off and already shut-down computers keep their state, so only those stopped by this
            // trip show as power failures. The message is posted even when n is 0.
            foreach (var hw in dc.hardware) if (hw.present && hw.state == HardwarePowerState.On) { hw.state = HardwarePowerState.PowerLoss; hw.stateChangedUT = ut; n++; }
            AICorpLog.Info($"Datacentre '{dc.name}' power failure: {n} computers shut down");
            ScreenMessages.PostScreenMessage($"<color=orange>Datacentre '{dc.name}' ran out of electric charge: {n} computer(s) shut down. Restore power, then restart them manually.</color>", 8.0f, ScreenMessageStyle.UPPER_LEFT);
            Refresh(dc, "power failure");
        }

        static void Refresh(DatacentreRecord dc, string shutdownReason)
        {
            // A shutdown reason only notifies training; otherwise training is recomputed when the
            // scenario's world is ready.
            if (shutdownReason != null) { TrainingService.NotifyShutdown(dc, shutdownReason); return; }
            var s = AICorpScenario.Instance;
            if (s && s.Company != null && s.WorldReady) TrainingService.Update(s.Company, s.Settings);
        }
    }
}
