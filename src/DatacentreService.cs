/*
 * Keeps the company's list of datacentre records in step with controller vessels in the world.
 * FindPossibleConnections and Register turn scanner sightings into new records. Reconcile
 * re-matches each record to a sighting by controller id through ApplyScan on every call, and moves
 * records between Active, Merged and Destroyed. Player switches for a datacentre, its network
 * links or its radiators write either to loaded part modules or to the unloaded vessel's saved
 * snapshot. Most of them then mark the network dirty and, once the scenario's world is ready,
 * update network and training at once. Lifecycle changes go through SetLifecycle, so training
 * stops whenever a record leaves Active.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KSPAICorp
{
    public static class DatacentreService
    {
        /// <summary>
        /// Null when no scenario instance exists. The methods that read it then return early with
        /// an empty list, null or false before touching game state.
        /// </summary>
        static CompanyState Company { get { var s = AICorpScenario.Instance; return s ? s.Company : null; } }

        /// <summary>Controllers found in the world that could be connected right now.</summary>
        public static List<PossibleConnection> FindPossibleConnections()
        {
            var result = new List<PossibleConnection>();
            var company = Company;
            if (company == null) return result;
            double ut = Planetarium.GetUniversalTime();

            // Holds the vessel ids already owned by an Active record. Merged, Destroyed and
            // Recovered records do not block a new connection on their vessel.
            var managed = new HashSet<Guid>();
            foreach (var d in company.datacentres)
                if (d.lifecycle == DatacentreLifecycle.Active) managed.Add(d.vesselId);

            foreach (var kv in VesselScanner.FindAllControllers())
            {
                var s = kv.Key;
                if (!string.IsNullOrEmpty(s.controllerId) && company.FindDatacentre(s.controllerId) != null)
                    continue; // already a registered datacentre
                var body = s.vessel.Body;
                var pc = new PossibleConnection
                {
                    sighting = s,
                    scan = kv.Value,
                    bodyName = body ? body.displayName.LocalizeRemoveGender() : "?",
                    location = s.vessel.Classify(ut),
                    altitude = s.vessel.Altitude(ut)
                };
                // Only the first matching reason is kept, checked in this order: uninitialised
                // controller, vessel already managed, then a non-first controller on a
                // multi-controller vessel. Blocked entries are still added to the result along
                // with their reason.
                if (string.IsNullOrEmpty(s.controllerId))
                    pc.blockedReason = "Controller has not been initialised yet (switch to the vessel once).";
                else if (managed.Contains(s.vessel.Id))
                    pc.blockedReason = "This vessel is already managed by another connected Datacentre Controller.";
                else if (kv.Value.controllers.Count > 1 && !ReferenceEquals(kv.Value.controllers[0], s))
                    pc.blockedReason = "Secondary controller: this vessel has more than one controller; connect the first one.";
                else if (s.vessel.Type == VesselType.Debris)
                    pc.blockedReason = null; // if still debris, it will be promoted by the service (see below)
                result.Add(pc);
            }
            return result;
        }

        public static DatacentreRecord Register(PossibleConnection pc, string name)
        {
            var company = Company;
            // A blocked connection is refused here as well, so the caller gets null instead of a
            // record.
            if (company == null || pc == null || pc.blockedReason != null) return null;
            double ut = Planetarium.GetUniversalTime();
            // A new record starts switched on and powered, with its registration, lifecycle and
            // power times all set to now.
            var rec = new DatacentreRecord
            {
                controllerId = pc.sighting.controllerId,
                name = string.IsNullOrEmpty(name) ? pc.sighting.vessel.Name : name.Trim(),
                registeredUT = ut,
                lifecycleChangedUT = ut,
                lastPowerUT = ut,
                switchedOn = true,
                hasPower = true
            };
            // Vessel identity, location, connector data and the hardware list are filled from the
            // same scan that produced the connection.
            ApplyScan(rec, pc.sighting, pc.scan, ut);
            company.datacentres.Add(rec);
            AICorpLog.Info($"Registered datacentre '{rec.name}' ({rec.controllerId}) on {rec.bodyName}, {LocationText.Of(rec.location)}, {rec.hardware.Count} computers, {rec.GpuCount} GPUs");
            NetworkService.MarkDirty();
            return rec;
        }
        #region reconciliation

        /// <summary>
        /// Copies one sighting onto a record. Register and Reconcile both use it, so after every
        /// pass the record mirrors the vessel's current state.
        /// </summary>
        static void ApplyScan(DatacentreRecord rec, ControllerSighting s, VesselScan scan, double ut)
        {
            var vessel = s.vessel;
            var body = vessel.Body;
            rec.vesselId = vessel.Id;
            rec.vesselPersistentId = vessel.PersistentId;
            rec.vesselName = vessel.Name;
            rec.controllerPartPersistentId = s.partPersistentId;
            // When the vessel has no body, the previous body name is kept instead of being
            // blanked.
            rec.bodyName = body ? body.displayName.LocalizeRemoveGender() : rec.bodyName;
            rec.location = vessel.Classify(ut);
            rec.altitude = vessel.Altitude(ut);
            rec.hasConnector = scan.connectorCount > 0;
            rec.connectorCount = scan.connectorCount;
            // The flag is true when at least one connector is enabled; for example, 1 enabled
            // connector out of 3 counts as enabled.
            rec.connectorEnabled = scan.connectorsEnabled > 0;
            rec.lastSeenUT = ut;
            rec.isLoaded = vessel.Loaded;
            // positionValid records whether a world position could be computed; worldPosition
            // takes whatever the out parameter holds either way.
            rec.positionValid = vessel.TryGetWorldPosition(ut, out rec.worldPosition);
            // Hardware is matched by part persistent id. A part not seen before adds the scan's
            // own record. A known part keeps its record, and so its power state, with its names
            // refreshed. A part missing from this scan is flagged absent instead of removed.
            // Example: the record holds parts 11 and 12 and the scan reports 12 and 13, so 12 is
            // updated, 13 is appended and 11 is marked not present.
            var present = new HashSet<uint>();
            foreach (var hw in scan.hardware)
            {
                present.Add(hw.partPersistentId);
                var existing = rec.hardware.FirstOrDefault(x => x.partPersistentId == hw.partPersistentId);
                if (existing == null) { rec.hardware.Add(hw); continue; }
                existing.present = true;
                existing.hardwareId = hw.hardwareId;
                existing.partName = hw.partName;
                existing.partTitle = hw.partTitle;
            }
            foreach (var hw in rec.hardware) if (!present.Contains(hw.partPersistentId)) hw.present = false;
        }

        /// <summary>Re-reads every datacentre's vessel and updates its state.</summary>
        public static void Reconcile()
        {
            var company = Company;
            if (company == null || company.datacentres.Count == 0) return;
            double ut = Planetarium.GetUniversalTime();
            var sightings = VesselScanner.FindAllControllers();

            // index: controllerId → sighting, and detect duplicates
            var byId = new Dictionary<string, KeyValuePair<ControllerSighting, VesselScan>>();
            // Sightings whose id is already indexed. The first sighting in scanner order keeps the
            // id.
            var dup = new List<ControllerSighting>();
            foreach (var kv in sightings)
            {
                var id = kv.Key.controllerId;
                if (string.IsNullOrEmpty(id)) continue;
                if (byId.ContainsKey(id)) dup.Add(kv.Key); else byId[id] = kv;
            }
            // A duplicate gets a new id from its module. The new id is not in byId, so that
            // controller matches no record during this pass.
            foreach (var d in dup)
                if (d.module) { d.module.RegenerateId(); AICorpLog.Warn($"Duplicate controller id detected on {d.vessel.Name}; regenerated."); }

            bool worldReady = VesselView.WorldIsReady;
            var mergedVesselIds = new Dictionary<Guid, DatacentreRecord>();
            // Ordering by registration time makes the earliest live record on a vessel its owner.
            // With A registered at UT 100 and B at UT 200 on one vessel, A keeps its state and B
            // becomes Merged. Once A is Destroyed or Recovered it is skipped before this check, so
            // B comes first on the next pass and returns to Active.
            foreach (var rec in company.datacentres.OrderBy(d => d.registeredUT))
            {
                // Destroyed and Recovered are final here: such records are never re-matched, only
                // marked unloaded and without a position.
                if (rec.lifecycle == DatacentreLifecycle.Destroyed || rec.lifecycle == DatacentreLifecycle.Recovered) { rec.isLoaded = false; rec.positionValid = false; continue; }
                KeyValuePair<ControllerSighting, VesselScan> kv;
                if (!byId.TryGetValue(rec.controllerId, out kv))
                {
                    // No current sighting carries this controller id.
                    rec.isLoaded = false; rec.positionValid = false;
                    // Destroyed is declared only when the world view is ready and at least one
                    // vessel exists. A record missing from an empty or unready world therefore
                    // keeps its state.
                    if (worldReady && HasAnyVessels())
                    {
                        SetLifecycle(rec, DatacentreLifecycle.Destroyed, ut);
                        ScreenMessages.PostScreenMessage($"<color=orange>Datacentre '{rec.name}' has been destroyed. Its records are kept in the company archive.</color>", 6.0f, ScreenMessageStyle.UPPER_LEFT);
                    }
                    continue;
                }
                ApplyScan(rec, kv.Key, kv.Value, ut);
                // Promote unloaded vessels that are still of type Debris; loaded vessels are done
                // once their controller has assigned the vessel type.
                if (!rec.vesselTypeChecked) rec.vesselTypeChecked = PromoteFromDebris(kv.Key);

                // several datacentres on the same vessel?
                DatacentreRecord owner;
                if (mergedVesselIds.TryGetValue(rec.vesselId, out owner))
                {
                    if (rec.lifecycle != DatacentreLifecycle.Merged)
                        SetLifecycle(rec, DatacentreLifecycle.Merged, ut);
                }
                else
                {
                    mergedVesselIds[rec.vesselId] = rec;
                    // Only a Merged owner is returned to Active; other states of the owning record
                    // are left alone.
                    if (rec.lifecycle == DatacentreLifecycle.Merged) SetLifecycle(rec, DatacentreLifecycle.Active, ut);
                }
            }
        }

        /// <summary>Returns true when the sighting's vessel needs no further Debris check: loaded with
        /// its controller's vessel type assigned, or unloaded (then promoted from Debris).</summary>
        static bool PromoteFromDebris(ControllerSighting sighting)
        {
            // A false return leaves vesselTypeChecked unset, so the check repeats on the next
            // Reconcile.
            var v = sighting?.vessel;
            if (v == null) return false;

            // For a loaded vessel the type is left to the controller module; this only reports
            // whether the module has assigned it.
            if (v.vessel != null && v.vessel.loaded)
                return sighting.module != null && sighting.module.vesselTypeAssigned;

            if (v.vessel != null)
            {
                if (v.vessel.vesselType == VesselType.Debris)
                {
                    // Landed or splashed vessels become Base and others become Station. The proto
                    // vessel gets the same type so the snapshot agrees with the live vessel.
                    v.vessel.vesselType = v.vessel.LandedOrSplashed ? VesselType.Base : VesselType.Station;
                    if (v.vessel.protoVessel != null) v.vessel.protoVessel.vesselType = v.vessel.vesselType;
                }
                return true;
            }

            // With only a proto vessel available, the same rule uses its landed and splashed
            // flags.
            if (v.proto != null)
            {
                if (v.proto.vesselType == VesselType.Debris)
                    v.proto.vesselType = v.proto.landed || v.proto.splashed ? VesselType.Base : VesselType.Station;
                return true;
            }

            return false;
        }

        /// <summary>
        /// True when either the flight vessel list or the current game's proto vessels hold at
        /// least one vessel.
        /// </summary>
        static bool HasAnyVessels()
        {
            var all = FlightGlobals.Vessels;
            if (all != null && all.Count > 0) return true;
            var g = HighLogic.CurrentGame;
            return g != null && g.flightState != null && g.flightState.protoVessels.Count > 0;
        }

        /// <summary>
        /// The single path for lifecycle changes. Setting the current state again does nothing, so
        /// no log, dirty mark or shutdown notice is repeated.
        /// </summary>
        public static void SetLifecycle(DatacentreRecord rec, DatacentreLifecycle state, double ut)
        {
            if (rec.lifecycle == state) return;
            AICorpLog.Info($"Datacentre '{rec.name}' lifecycle {rec.lifecycle} -> {state}");
            var old = rec.lifecycle;
            rec.lifecycle = state;
            rec.lifecycleChangedUT = ut;
            // Only an Active datacentre draws power, so any other state zeroes its reported draw.
            if (state != DatacentreLifecycle.Active) rec.currentDrawEC = 0;
            // The shutdown notice below fires only when leaving Active. Its reason is the
            // lowercased state name, for example "merged" or "destroyed".
            NetworkService.MarkDirty();
            // Leaving the operational state stops all training in it.
            if (old == DatacentreLifecycle.Active && state != DatacentreLifecycle.Active)
                TrainingService.NotifyShutdown(rec, state.ToString().ToLowerInvariant());
        }

        /// <summary>
        /// Does nothing for null or unchanged input. Turning on also updates network, then
        /// training, immediately when the scenario's world is ready; turning off stops training in
        /// the datacentre.
        /// </summary>
        public static void SetSwitchedOn(DatacentreRecord rec, bool on)
        {
            if (rec == null || rec.switchedOn == on) return;
            rec.switchedOn = on;
            if (on) rec.hasPower = true;         // assume power until the next reading suggests otherwise
            rec.lastPowerUT = Planetarium.GetUniversalTime();
            ScreenMessages.PostScreenMessage($"Datacentre '{rec.name}' switched {(on ? "ON" : "OFF")}.", 3.0f, ScreenMessageStyle.UPPER_LEFT);
            NetworkService.MarkDirty();
            if (!on) TrainingService.NotifyShutdown(rec, "switched off by the player");
            else
            {
                var s = AICorpScenario.Instance;
                if (s && s.Company != null && s.WorldReady) { NetworkService.Update(s.Company, s.Settings, true); TrainingService.Update(s.Company, s.Settings); }
            }
        }

        /// <summary>
        /// Finds the live Vessel by id in the flight list. It returns null when the list is absent
        /// or no vessel matches, and the switch methods below then return 0.
        /// </summary>
        static Vessel FindVessel(DatacentreRecord rec)
        {
            var vessels = FlightGlobals.Vessels;
            if (vessels == null) return null;
            for (int i = 0; i < vessels.Count; i++)
                if (vessels[i] != null && vessels[i].id == rec.vesselId) return vessels[i];
            return null;
        }

        /// <summary>Enables/disables the network link of every datacentre connector on the vessel.
        /// Returns the number of connectors touched.</summary>
        public static int SetConnectorLink(DatacentreRecord rec, bool on)
        {
            if (rec == null) return 0;
            var v = FindVessel(rec);
            if (v == null) return 0;
            int n = 0;
            // A loaded vessel's connector modules are changed directly. For an unloaded vessel,
            // each connector snapshot gets linkEnabled written or added to its saved values as the
            // text True or False.
            if (v.loaded)
            {
                foreach (var part in v.parts)
                {
                    var c = part.Modules.GetModule<ModuleDatacentreConnector>();
                    if (c != null) { c.linkEnabled = on; n++; }
                }
            }
            else if (v.protoVessel != null)
            {
                foreach (var ps in v.protoVessel.protoPartSnapshots)
                {
                    var m = VesselScanner.FindSnapshot(ps, "ModuleDatacentreConnector");
                    if (m != null && m.moduleValues != null)
                    {
                        if (m.moduleValues.HasValue("linkEnabled")) m.moduleValues.SetValue("linkEnabled", on.ToString(), false);
                        else m.moduleValues.AddValue("linkEnabled", on.ToString());
                        n++;
                    }
                }
            }
            // When no connector is found, the record, the network and training are left untouched.
            if (n == 0) return 0;
            rec.connectorEnabled = on;
            AICorpLog.Info($"Datacentre '{rec.name}' network link {(on ? "enabled" : "disabled")} by the player ({n} connector(s))");
            NetworkService.MarkDirty();
            var scen = AICorpScenario.Instance;
            // The network is updated before training, in the same order as SetSwitchedOn.
            if (scen && scen.Company != null && scen.WorldReady) { NetworkService.Update(scen.Company, scen.Settings, true); TrainingService.Update(scen.Company, scen.Settings); }
            return n;
        }

        /// <summary>
        /// Maps a controller id to the real-time stamp of its last count and the [total, cooling]
        /// array that count produced.
        /// </summary>
        static readonly Dictionary<string, KeyValuePair<float, int[]>> radiatorCache = new Dictionary<string, KeyValuePair<float, int[]>>();

        /// <summary>
        /// Returns the number of radiators found, whether or not each one changed state. On an
        /// unloaded vessel, IsCooling is written into each radiator snapshot instead.
        /// </summary>
        public static int SetCooling(DatacentreRecord rec, bool on)
        {
            if (rec == null) return 0;
            var v = FindVessel(rec);
            if (v == null) return 0;
            int n = 0;
            if (v.loaded)
            {
                foreach (var part in v.parts)
                {
                    var pm = part.Modules.GetModule<ModuleActiveRadiator>();
                    if (pm == null) continue;
                    // Activate or Shutdown is called only when the radiator is in the other state;
                    // either way the radiator is counted.
                    if (on && !pm.IsCooling) pm.Activate();
                    else if (!on && pm.IsCooling) pm.Shutdown();
                    n++;
                }
            }
            else if (v.protoVessel != null)
            {
                foreach (var ps in v.protoVessel.protoPartSnapshots)
                {
                    var m = VesselScanner.FindSnapshot(ps, "ModuleActiveRadiator");
                    if (m == null || m.moduleValues == null) continue;
                    if (m.moduleValues.HasValue("IsCooling")) m.moduleValues.SetValue("IsCooling", on.ToString(), false);
                    else m.moduleValues.AddValue("IsCooling", on.ToString());
                    n++;
                }
            }
            // Dropping the cached counts, even when no radiator was found, makes the next
            // RadiatorCounts call re-read the vessel rather than return counts from before the
            // switch.
            radiatorCache.Remove(rec.controllerId);
            if (n > 0) AICorpLog.Info($"Datacentre '{rec.name}' cooling switched {(on ? "ON" : "OFF")} by the player ({n} radiator(s))");
            return n;
        }

        /// <summary>[total, cooling] KSP radiators on the datacentre vessel, read directly from the
        /// loaded part module or the snapshot. Cached per controller for ~1 s.</summary>
        public static int[] RadiatorCounts(DatacentreRecord rec)
        {
            KeyValuePair<float, int[]> c;
            // Cache age uses real time since startup, so time warp does not change it. Within 1 s,
            // the same array instance is returned to every caller.
            if (radiatorCache.TryGetValue(rec.controllerId, out c) && UnityEngine.Time.realtimeSinceStartup - c.Key < 1.0f)
                return c.Value;
            var counts = new int[2];
            var v = FindVessel(rec);
            // An unknown vessel yields [0, 0], which is cached like any other result.
            if (v != null)
            {
                if (v.loaded)
                {
                    foreach (var p in v.parts)
                    {
                        var m = p.Modules.GetModule<ModuleActiveRadiator>();
                        if (m == null) continue;
                        counts[0]++;
                        if (m.IsCooling) counts[1]++;
                    }
                }
                else if (v.protoVessel != null)
                {
                    foreach (var ps in v.protoVessel.protoPartSnapshots)
                    {
                        var m = VesselScanner.FindSnapshot(ps, "ModuleActiveRadiator");
                        if (m == null) continue;
                        counts[0]++;
                        var val = m.moduleValues != null ? m.moduleValues.GetValue("IsCooling") : null;
                        bool on;
                        // A missing or unparseable IsCooling value counts the radiator as present
                        // but not cooling. bool.TryParse accepts the True/False text that
                        // SetCooling writes.
                        if (val != null && bool.TryParse(val, out on) && on) counts[1]++;
                    }
                }
            }
            radiatorCache[rec.controllerId] = new KeyValuePair<float, int[]>(UnityEngine.Time.realtimeSinceStartup, counts);
            return counts;
        }

        /// <summary>Called when the player recovers one of our vessels back into stock inventory.</summary>
        public static void OnVesselRecovered(ProtoVessel pv)
        {
            var company = Company;
            if (company == null || pv == null) return;
            double ut = Planetarium.GetUniversalTime();
            foreach (var rec in company.datacentres)
            {
                if (rec.vesselId != pv.vesselID) continue;
                // Active and Merged records become Recovered. A Destroyed record also does if it
                // was marked less than 120 s of game time ago, so a record that Reconcile flagged
                // Destroyed just before this call still ends up Recovered.
                if (rec.lifecycle == DatacentreLifecycle.Active || rec.lifecycle == DatacentreLifecycle.Merged ||
                   (rec.lifecycle == DatacentreLifecycle.Destroyed && ut - rec.lifecycleChangedUT < 120))
                    SetLifecycle(rec, DatacentreLifecycle.Recovered, ut);
            }
        }

        /// <summary>Removes a destroyed/recovered datacentre from the active list. Returns true when it was
        /// removed.</summary>
        public static bool Archive(DatacentreRecord rec)
        {
            var company = Company;
            // Operational and Merged records are refused, so only records in other states, such as
            // Destroyed or Recovered, leave the list.
            if (company == null || rec == null || rec.IsOperational || rec.lifecycle == DatacentreLifecycle.Merged) return false;
            company.datacentres.Remove(rec);
            return true;
        }

        #endregion
    }
}
