/*
 * Finds datacentre controllers, compute hardware, connector links and flowable electric charge on
 * vessels, both loaded and unloaded. VesselView puts a live Vessel or a saved ProtoVessel behind
 * one set of properties, preferring the live vessel when present. Scan reads live part modules for
 * loaded vessels. For unloaded vessels it walks the part snapshots and their prefab modules, with
 * saved state looked up through FindSnapshot, which PowerModel and ThermalModel also use.
 * FindAllControllers enumerates every view, skips space objects and flags, runs a quick controller
 * check, and pairs each controller sighting with its vessel's scan.
 */
using System;
using System.Collections.Generic;

namespace KSPAICorp
{
    /// <summary>
    /// What was found on one vessel: datacentre controller root(s), installed hardware units,
    /// connector modules and electric-charge resource.
    /// </summary>
    public class VesselScan
    {
        public readonly List<ControllerSighting> controllers = new List<ControllerSighting>();
        public readonly List<HardwareRecord> hardware = new List<HardwareRecord>();
        /// <summary>
        /// connectorsEnabled counts the subset of connectorCount whose link is enabled.
        /// </summary>
        public int connectorCount;
        public int connectorsEnabled;
        /// <summary>
        /// Only flowable ElectricCharge is summed into these.
        /// </summary>
        public double ecAmount, ecMax;
    }

    public class ControllerSighting
    {
        public string controllerId;        // may be empty for a brand-new unconfigured controller
        /// <summary>
        /// persistentId of the part that holds the controller.
        /// </summary>
        public uint partPersistentId;
        public VesselView vessel;
        public ModuleDatacentreController module;   // null when scanning proto (unloaded)
    }

    /// <summary>Unified view over a loaded Vessel or an unloaded ProtoVessel.</summary>
    public class VesselView
    {
        public Vessel vessel;
        public ProtoVessel proto;

        /// <summary>
        /// A Vessel object can exist without being loaded, so both conditions are needed.
        /// </summary>
        public bool Loaded { get { return vessel != null && vessel.loaded; } }
        /// <summary>
        /// These properties read the live vessel when there is one and the proto otherwise, so a
        /// view needs at least one of them set.
        /// </summary>
        public Guid Id { get { return vessel != null ? vessel.id : proto.vesselID; } }
        public uint PersistentId { get { return vessel != null ? vessel.persistentId : proto.persistentId; } }
        public string Name { get { return vessel != null ? vessel.vesselName : proto.vesselName; } }
        public VesselType Type { get { return vessel != null ? vessel.vesselType : proto.vesselType; } }
        public Vessel.Situations Situation { get { return vessel != null ? vessel.situation : proto.situation; } }
        public CelestialBody Body
        {
            get
            {
                if (vessel != null) return vessel.mainBody;
                // The saved reference body index maps into FlightGlobals.Bodies. A missing
                // snapshot or an out-of-range index gives null.
                int i = proto.orbitSnapShot != null ? proto.orbitSnapShot.ReferenceBodyIndex : -1;
                return (i >= 0 && i < FlightGlobals.Bodies.Count) ? FlightGlobals.Bodies[i] : null;
            }
        }
        public Orbit GetOrbit()
        {
            if (vessel != null) return vessel.orbit;
            // Load builds an Orbit from the snapshot on each call.
            return proto.orbitSnapShot != null ? proto.orbitSnapShot.Load() : null;
        }
        public bool OnSurface
        {
            get
            {
                Vessel.Situations s = Situation;
                // PRELAUNCH counts as surface, as do LANDED and SPLASHED.
                return s == Vessel.Situations.LANDED || s == Vessel.Situations.SPLASHED || s == Vessel.Situations.PRELAUNCH;
            }
        }
        public double Latitude { get { return vessel != null ? vessel.latitude : proto.latitude; } }
        public double Longitude { get { return vessel != null ? vessel.longitude : proto.longitude; } }
        public double SurfaceAltitude { get { return vessel != null ? vessel.altitude : proto.altitude; } }

        /// <summary>World position at the given UT (exact for loaded, propagated for unloaded).</summary>
        public bool TryGetWorldPosition(double ut, out Vector3d pos)
        {
            pos = Vector3d.zero;
            CelestialBody body = Body;
            if (body == null) return false;
            // A loaded vessel returns its current position and ignores ut.
            if (Loaded) { pos = vessel.GetWorldPos3D(); return true; }
            if (OnSurface)
            {
                pos = body.GetWorldSurfacePosition(Latitude, Longitude, SurfaceAltitude);
                return true;
            }
            Orbit o = GetOrbit();
            if (o == null) return false;
            pos = o.getTruePositionAtUT(ut);
            // An x of NaN marks a propagated position as unusable.
            return !double.IsNaN(pos.x);
        }

        public double Altitude(double ut)
        {
            if (Loaded) return SurfaceAltitude;
            if (OnSurface) return SurfaceAltitude;
            Orbit o = GetOrbit();
            CelestialBody body = Body;
            if (o == null || body == null) return 0;
            // For an unloaded vessel in flight this is the distance from the body's centre at ut
            // minus its radius.
            return o.getRelativePositionAtUT(ut).magnitude - body.Radius;
        }

        public LocationCategory Classify(double ut)
        {
            CelestialBody body = Body;
            if (body == null) return LocationCategory.Unknown;
            switch (Situation)
            {
                case Vessel.Situations.LANDED: case Vessel.Situations.SPLASHED: case Vessel.Situations.PRELAUNCH:
                    return LocationCategory.Surface;
                case Vessel.Situations.FLYING:
                    return LocationCategory.Atmosphere;
                case Vessel.Situations.SUB_ORBITAL:
                    return LocationCategory.SubOrbital;
                case Vessel.Situations.ESCAPING:
                    return LocationCategory.Escaping;
            }
            // Situations not handled above, such as orbiting or docked, fall through to compare
            // orbit height with the space threshold.
            Orbit o = GetOrbit();
            // Uses semi-major axis minus radius, or Altitude when there is no orbit. Example:
            // radius 600000 and semi-major axis 700000 give 100000 m, which against a 70000 m
            // threshold is HighOrbit.
            double orbitAltitude = o != null ? (o.semiMajorAxis - body.Radius) : Altitude(ut);
            // Without science values, the body's radius is used as the threshold.
            double spaceThreshold = body.scienceValues != null ? body.scienceValues.spaceAltitudeThreshold : body.Radius;
            return orbitAltitude >= spaceThreshold ? LocationCategory.HighOrbit : LocationCategory.LowOrbit;
        }

        public static IEnumerable<VesselView> All()
        {
            // When FlightGlobals holds vessels, those with a load or a proto are used. Otherwise
            // the saved game's protoVessels are used. As a lazy iterator, each enumeration builds
            // fresh views.
            List<Vessel> loaded = FlightGlobals.Vessels;
            if (loaded != null && loaded.Count > 0)
            {
                foreach (Vessel v in loaded)
                {
                    if (v == null) continue;
                    if (v.loaded || v.protoVessel != null)
                        yield return new VesselView { vessel = v, proto = v.protoVessel };
                }
            }
            else
            {
                Game g = HighLogic.CurrentGame;
                if (g != null && g.flightState != null)
                    foreach (ProtoVessel pv in g.flightState.protoVessels)
                        if (pv != null)
                            yield return new VesselView { proto = pv };
            }
        }

        public static bool WorldIsReady
        {
            get
            {
                GameScenes s = HighLogic.LoadedScene;
                // In flight this waits for FlightGlobals.ready. The space centre and tracking
                // station always count as ready, and any other scene never does.
                return s == GameScenes.FLIGHT ? FlightGlobals.ready
                    : (s == GameScenes.SPACECENTER || s == GameScenes.TRACKSTATION);
            }
        }
    }

    public static class VesselScanner
    {
        public static VesselScan Scan(VesselView vv)
        {
            var scan = new VesselScan();
            // A view that is neither loaded nor has a proto returns an empty scan.
            if (vv.Loaded)
                ScanLoaded(vv, scan);
            else if (vv.proto != null)
                ScanProto(vv, scan);
            return scan;
        }

        private static void ScanLoaded(VesselView vv, VesselScan scan)
        {
            foreach (Part part in vv.vessel.parts)
            {
                foreach (PartModule pm in part.Modules)
                {
                    // Live modules pass no snapshot.
                    CollectModule(vv, scan, part.persistentId, part.partInfo.name, part.partInfo.title, pm, null);

                    if (pm is ModuleDatacentreConnector link)
                    {
                        scan.connectorCount++;
                        // Reads the connector's live link state.
                        if (link.linkEnabled) scan.connectorsEnabled++;
                    }
                }
                foreach (PartResource r in part.Resources)
                {
                    if (r.resourceName != AICorpConstants.ElectricCharge || !r.flowState) continue;
                    scan.ecAmount += r.amount;
                    scan.ecMax += r.maxAmount;
                }
            }
        }

        private static void ScanProto(VesselView vv, VesselScan scan)
        {
            foreach (ProtoPartSnapshot pps in vv.proto.protoPartSnapshots)
            {
                AvailablePart ap = pps.partInfo ?? PartLoader.getPartInfoByName(pps.partName);
                Part prefab = ap != null ? ap.partPrefab : null;
                // A part whose prefab cannot be found is skipped entirely, charge included.
                if (prefab == null) continue;

                foreach (PartModule pm in prefab.Modules)
                {
                    CollectModuleProto(vv, scan, pps, ap, pm);

                    if (pm is ModuleDatacentreConnector)
                    {
                        scan.connectorCount++;
                        ProtoPartModuleSnapshot snap = FindSnapshot(pps, pm.ClassName);
                        string val = snap != null && snap.moduleValues != null ? snap.moduleValues.GetValue("linkEnabled") : null;
                        // A missing or unparseable linkEnabled counts as enabled.
                        bool enabled = val == null || !bool.TryParse(val, out bool b) || b;
                        if (enabled) scan.connectorsEnabled++;
                    }
                }
                foreach (ProtoPartResourceSnapshot r in pps.resources)
                {
                    if (r.resourceName != AICorpConstants.ElectricCharge || !r.flowState) continue;
                    scan.ecAmount += r.amount;
                    scan.ecMax += r.maxAmount;
                }
            }
        }

        private static void CollectModule(VesselView vv, VesselScan scan, uint partId, string partName, string partTitle, PartModule pm, ProtoPartModuleSnapshot snap)
        {
            if (pm is ModuleDatacentreController ctrl)
            {
                // The live controllerId is stored as it is, while the proto path turns a missing
                // id into an empty string.
                scan.controllers.Add(new ControllerSighting { controllerId = ctrl.controllerId, partPersistentId = partId, vessel = vv, module = ctrl });
            }
            IAIComputeHardware hw = pm as IAIComputeHardware;
            // Only modules with a non-null Spec become hardware records. The record carries
            // identity fields only.
            if (hw != null && hw.Spec != null)
            {
                scan.hardware.Add(new HardwareRecord { partPersistentId = partId, partName = partName, partTitle = partTitle, hardwareId = hw.HardwareId });
            }
        }

        private static void CollectModuleProto(VesselView vv, VesselScan scan, ProtoPartSnapshot pps, AvailablePart ap, PartModule pm)
        {
            if (pm is ModuleDatacentreController)
            {
                ProtoPartModuleSnapshot snap = FindSnapshot(pps, pm.ClassName);
                string id = snap != null && snap.moduleValues != null ? snap.moduleValues.GetValue("controllerId") : null;
                scan.controllers.Add(new ControllerSighting { controllerId = id ?? "", partPersistentId = pps.persistentId, vessel = vv });
            }
            IAIComputeHardware hw = pm as IAIComputeHardware;
            if (hw != null && hw.Spec != null)
            {
                // Spec and HardwareId come from the prefab module, not from saved per-part state.
                scan.hardware.Add(new HardwareRecord { partPersistentId = pps.persistentId, partName = ap.name, partTitle = ap.title, hardwareId = hw.HardwareId });
            }
        }

        public static ProtoPartModuleSnapshot FindSnapshot(ProtoPartSnapshot pps, string moduleName)
        {
            // Returns the first module with a matching name, or null.
            for (int i = 0; i < pps.modules.Count; i++)
                if (pps.modules[i].moduleName == moduleName) return pps.modules[i];
            return null;
        }

        /// <summary>Find every controller sighting across loaded and unloaded vessels (space objects and flags excluded).</summary>
        public static List<KeyValuePair<ControllerSighting, VesselScan>> FindAllControllers()
        {
            var results = new List<KeyValuePair<ControllerSighting, VesselScan>>();
            foreach (VesselView vv in VesselView.All())
            {
                // Space objects and flags are never scanned.
                if (vv.Type == VesselType.SpaceObject || vv.Type == VesselType.Flag) continue;
                if (!VesselHasController(vv)) continue;
                VesselScan scan = Scan(vv);
                foreach (ControllerSighting s in scan.controllers)
                    results.Add(new KeyValuePair<ControllerSighting, VesselScan>(s, scan));
            }
            return results;
        }

        /// <summary>Cheap pre-check so we only scan vessels that actually carry a datacentre.</summary>
        private static bool VesselHasController(VesselView vv)
        {
            if (vv.Loaded)
            {
                // Loaded vessels are checked on their live part modules.
                foreach (Part part in vv.vessel.parts)
                    if (part.Modules.Contains<ModuleDatacentreController>()) return true;
                return false;
            }
            if (vv.proto == null) return false;
            foreach (ProtoPartSnapshot pps in vv.proto.protoPartSnapshots)
            {
                // Unloaded vessels are checked first on saved module names, which needs no prefab
                // lookup.
                for (int i = 0; i < pps.modules.Count; i++)
                    if (pps.modules[i].moduleName == "ModuleDatacentreController") return true;
            }
            // fall back to the part prefabs
            foreach (ProtoPartSnapshot pps in vv.proto.protoPartSnapshots)
            {
                // Catches controller modules that are on the prefab but not among the saved
                // snapshots.
                AvailablePart ap = pps.partInfo ?? PartLoader.getPartInfoByName(pps.partName);
                if (ap != null && ap.partPrefab != null && ap.partPrefab.Modules.GetModule<ModuleDatacentreController>() != null) return true;
            }
            return false;
        }
    }
}
