/*
 * Models part heat-soak for a datacentre's hardware: heat from load, black-body emission to the
 * environment, and removal by active radiators. For reads each part's thermal mass, area and
 * emissivity from its prefab and caches them by part name. Step splits elapsed time into sub-steps
 * and moves every present unit's lastTempK. It stops at the first sub-step in which a switched-on
 * unit reaches its limit, and afterwards calls HardwareService.TripOverheat for each such unit.
 * PowerModel's background tick calls Step with the proto overload of RadiatorCapacityKW.
 * CoolingAtLimitKW and FullLoadHeatKW give totals to compare cooling at the limit with full-load
 * heat.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KSPAICorp
{
    /// <summary>
    /// Stock-style part heat-soak. Each hardware part has a thermal mass (from its mass and
    /// heat-capacity settings), an area and an emissivity (from the prefab). Per datacentre,
    /// the elapsed time is split into sub-steps of about a minute (at most 200):
    /// dT/dt = (heat − emitted − removed) / thermalMass. Heat is emitted to space as
    /// ε·σ·A·(T⁴ − Tenvironment⁴) and removed by ACTIVE radiators only.
    /// A switched-on part that reaches its max operating temperature overheats.
    /// </summary>
    public static class ThermalModel
    {
        /// <summary>
        /// Keyed by part name and never cleared, so the first lookup of a part fixes its values for
        /// the session.
        /// </summary>
        private static readonly Dictionary<string, PartThermal> cache = new Dictionary<string, PartThermal>();

        public struct PartThermal { public double thermalMassKJperK; public double areaM2; public double emissivity; }

        public const double SurfaceEnvK = 285.0;
        public const double OrbitEnvK = 220.0;
        private const double StefanBoltzmannKW = 5.670374e-11;

        public static PartThermal For(HardwareRecord h)
        {
            // A null part name is never cached, so such a unit gets the fallback values rebuilt on
            // every call.
            if (h.partName != null && cache.TryGetValue(h.partName, out PartThermal cached)) return cached;
            var p = new PartThermal { thermalMassKJperK = 40.0, areaM2 = 1.5, emissivity = 0.7 }; // fallback
            AvailablePart ap = h.partName != null ? PartLoader.getPartInfoByName(h.partName) : null;
            Part prefab = ap != null ? ap.partPrefab : null;
            if (prefab != null)
            {
                // stock part heat capacity: mass * specific heat * thermalMassModifier
                double heatCapJperK = PhysicsGlobals.StandardSpecificHeatCapacity * prefab.thermalMassModifier;
                // prefab.mass is in tonnes, so tonnes × J/(kg·K) gives kJ/K. A massless prefab
                // uses 0.05 t, and the result has a floor of 5 kJ/K.
                p.thermalMassKJperK = Math.Max(5.0, ((prefab.mass > 0 ? prefab.mass : 0.05) * heatCapJperK));
                p.areaM2 = prefab.radiativeArea > 0 ? prefab.radiativeArea : EstimateArea(prefab);
                p.emissivity = prefab.emissiveConstant > 0 ? prefab.emissiveConstant : 0.4;
            }
            if (h.partName != null) cache[h.partName] = p;
            return p;
        }

        private static double EstimateArea(Part p)
        {
            UnityEngine.Bounds b = PartGeometryUtil.GetPartRendererBound(p);
            // Uses the full box surface of the renderer bounds, with a floor of 0.2 m². Example: a
            // 1 × 1 × 2 box gives 2 × (1 + 2 + 2) = 10 m².
            return Math.Max(0.2, 2.0 * (b.size.x * b.size.y + b.size.y * b.size.z + b.size.x * b.size.z));
        }

        /// <summary>A part's heat generation in kW at its current load (heat-fraction of its power draw).</summary>
        public static double HeatKW(HardwareRecord h, AICorpSettings s)
        {
            if (!h.IsOn) return 0.0;
            HardwareSpec spec = h.Spec;
            if (spec == null) return 0.0;
            // Example: 2000 W at load with heatFraction 0.8 and heatScale 1 gives 1.6 kW. A
            // negative heatScale counts as 0.
            return spec.PowerW(h.load) * spec.heatFraction / 1000.0 * Math.Max(0.0, s.heatScale);
        }

        /// <summary>Passive black-body emission of a part at temperature T to environment temperature T∞, in kW.</summary>
        public static double PassiveKW(PartThermal t, double tempK, double envK, AICorpSettings s)
        {
            // Negative when the part is colder than its environment. Step then clamps the
            // temperature at envK.
            double dT4 = tempK * tempK * tempK * tempK - envK * envK * envK * envK;
            return t.emissivity * StefanBoltzmannKW * t.areaM2 * dT4 * Math.Max(0.0, s.passiveCoolingFactor);
        }

        /// <summary>Cooling capacity of a vessel's ACTIVE radiators in kW (for background simulation).</summary>
        public static double RadiatorCapacityKW(ProtoVessel pv, AICorpSettings s)
        {
            double cap = 0;
            // Reads each radiator prefab's IsCooling and overrides it with the saved value when
            // that value parses as a bool.
            if (pv == null) return 0;
            foreach (ProtoPartSnapshot pps in pv.protoPartSnapshots)
            {
                AvailablePart ap = pps.partInfo ?? PartLoader.getPartInfoByName(pps.partName);
                if (ap == null || ap.partPrefab == null) continue;
                var r = ap.partPrefab.Modules.GetModule<ModuleActiveRadiator>();
                if (r == null) continue;
                ProtoPartModuleSnapshot snap = VesselScanner.FindSnapshot(pps, "ModuleActiveRadiator");
                bool cooling = r.IsCooling;
                string active = snap != null && snap.moduleValues != null ? snap.moduleValues.GetValue("IsCooling") : null;
                if (active != null && bool.TryParse(active, out bool ac)) cooling = ac;
                // deployable radiators must be extended
                if (ap.partPrefab.Modules.GetModule<ModuleDeployableRadiator>() != null)
                {
                    ProtoPartModuleSnapshot dsnap = VesselScanner.FindSnapshot(pps, "ModuleDeployableRadiator");
                    string d = dsnap != null && dsnap.moduleValues != null ? dsnap.moduleValues.GetValue("deployState") : null;
                    // A deployable radiator with no saved deployState counts as extended.
                    if (d != null && d != "EXTENDED") cooling = false;
                }
                if (cooling) cap += r.maxEnergyTransfer * s.radiatorKWPerTransfer;
            }
            return cap;
        }

        /// <summary>Cooling capacity of a loaded vessel's ACTIVE radiators in kW.</summary>
        public static double RadiatorCapacityKW(Vessel v, AICorpSettings s)
        {
            double cap = 0;
            if (v == null) return 0;
            foreach (Part part in v.parts)
            {
                var r = part.Modules.GetModule<ModuleActiveRadiator>();
                // Reads live module state, so only radiators cooling right now count.
                if (r == null || !r.IsCooling) continue;
                var d = part.Modules.GetModule<ModuleDeployableRadiator>();
                if (d != null && d.deployState != ModuleDeployablePart.DeployState.EXTENDED) continue;
                cap += r.maxEnergyTransfer * s.radiatorKWPerTransfer;
            }
            return cap;
        }

        /// <summary>
        /// Advance the datacentre's heat-soak by dt seconds. coolingKW is the total temperature-
        /// independent heat removal (active radiators); envK is the environment temperature.
        /// </summary>
        public static void Step(DatacentreRecord rec, double coolingKW, double envK, double dt, AICorpSettings s)
        {
            // Units not present are ignored, and nothing happens for an empty list or non-positive
            // dt.
            var parts = rec.hardware.Where(h => h.present).ToList();
            if (parts.Count == 0 || dt <= 0) return;

            // first touch starts parts at the environment temperature
            foreach (var h in parts)
                if (h.lastTempK <= 0) h.lastTempK = envK;

            // Sub-steps of about 60 s, between 1 and 200 of them. Example: dt 3600 gives 60 steps
            // of 60 s, while dt 86400 caps at 200 steps of 432 s.
            int steps = (int)Math.Min(200.0, Math.Max(1.0, Math.Ceiling(dt / 60.0)));
            double sub = dt / steps;
            var tripped = new List<HardwareRecord>();
            double heatKW = 0.0;
            // As in the loaded branch, parts make heat only while the datacentre is switched on
            // and has power; otherwise they only cool.
            bool heating = rec.switchedOn && rec.hasPower;
            for (int step = 0; step < steps; step++)
            {
                heatKW = heating ? parts.Sum(p => HeatKW(p, s)) : 0.0;
                foreach (var h in parts)
                {
                    PartThermal t = For(h);
                    double ph = heating ? HeatKW(h, s) : 0.0;
                    // share of cooling this part's heat draws (its heat over everyone's)
                    double c = heatKW > 0 ? coolingKW * (ph / heatKW) : coolingKW / parts.Count;
                    // The radiator share is applied only once a part is more than 1 K above the
                    // environment.
                    double net = ph - PassiveKW(t, h.lastTempK, envK, s) - (h.lastTempK > envK + 1.0 ? c : 0.0);
                    h.lastTempK = Math.Max(envK, h.lastTempK + (net * sub) / t.thermalMassKJperK);
                    HardwareSpec spec = h.Spec;
                    // Only switched-on units with a spec can trip. The loop ends after the
                    // sub-step in which any unit tripped, so the rest of dt is not simulated.
                    if (h.IsOn && spec != null && h.lastTempK >= spec.maxOperatingTempK && !tripped.Contains(h)) tripped.Add(h);
                }
                if (tripped.Count > 0) break;
            }

            // Stores the heat total from the last sub-step that ran.
            rec.heatKW = heatKW;
            rec.coolingKW = coolingKW;

            // Trips run after the loop, so the sums above stay consistent while they are computed.
            foreach (var h in tripped)
                HardwareService.TripOverheat(rec, h, h.lastTempK);
        }

        /// <summary>The cooling (kW) that, with every part settled at its max operating temperature, balances heat. Passive emission covers this first; the rest is what the radiators must remove.</summary>
        public static double CoolingAtLimitKW(DatacentreRecord rec, double coolingKW, double envK, AICorpSettings s)
        {
            double passive = 0.0;
            foreach (var h in rec.hardware.Where(x => x.present))
            {
                PartThermal t = For(h);
                HardwareSpec spec = h.Spec;
                // Units without a spec add no passive emission.
                if (spec != null) passive += PassiveKW(t, spec.maxOperatingTempK, envK, s);
            }
            return passive + coolingKW;
        }

        /// <summary>Heat (kW) of every switched-on unit at full load.</summary>
        public static double FullLoadHeatKW(DatacentreRecord rec, AICorpSettings s)
        {
            // Counts only switched-on units with a spec, at MaxHeatW instead of their current
            // load.
            return rec.hardware.Where(h => h.IsOn && h.Spec != null).Sum(h => h.Spec.MaxHeatW / 1000.0 * s.heatScale);
        }
    }
}
