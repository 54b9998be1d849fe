/*
 * Works out how much electric charge each datacentre draws and keeps unloaded datacentres' power
 * and heat current while the player is elsewhere. BackgroundTick is the entry point. For each
 * operational, unloaded datacentre it measures the time since its power clock and first runs
 * BackgroundThermal, which keeps a clock of its own. It then sets estimated generation against
 * draw and drains or refills the vessel's stored-charge snapshots through EcSnapshots and
 * WriteBack. Running dry trips the hardware for power loss. While unpowered, enough recharge sets
 * hasPower again and marks the network dirty, but the computers stay off.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KSPAICorp
{
    /// <summary>
    /// EC draw calculation: per-component parasitics plus each installed hardware unit's
    /// draw scaled by its load.
    /// </summary>
    public static class PowerModel
    {
        /// <summary>
        /// Returns 0 for a unit that is not on or has no spec. Otherwise it takes the spec's watts
        /// at the unit's current load, divides by 1000 and multiplies by powerScale. Example: 2500
        /// W with powerScale 1 gives 2.5 EC/s.
        /// </summary>
        public static double HardwareDrawEC(HardwareRecord h, AICorpSettings s)
        {
            if (!h.IsOn) return 0.0;
            HardwareSpec spec = h.Spec;
            if (spec == null) return 0.0;
            return spec.PowerW(h.load) / 1000.0 * s.powerScale; // EC/s (1 kW ~ 1 EC/s)
        }

        /// <summary>EC/s consumed by a whole datacentre from the shared store, running at the hardware loads.</summary>
        public static double DatacentreDrawEC(DatacentreRecord rec, AICorpSettings s)
        {
            // The controller's draw is always counted, so a datacentre with no hardware and no
            // enabled connector still draws controllerDrawEC.
            double total = s.controllerDrawEC;                          // controller itself
            foreach (var h in rec.hardware)
                total += HardwareDrawEC(h, s);
            if (rec.hasConnector && rec.connectorEnabled)
                total += s.connectorDrawEC;
            return total;
        }

        /// <summary>EC/s the datacentre would draw at full load.</summary>
        public static double DatacentreMaxDrawEC(DatacentreRecord rec, AICorpSettings s)
        {
            // Unlike DatacentreDrawEC, this counts every present unit with a spec whether it is
            // switched on or not, and uses MaxPowerW instead of the power at its load.
            return rec.hardware.Where(h => h.present && h.Spec != null).Sum(h => h.Spec.MaxPowerW) / 1000.0 * s.powerScale
                   + s.controllerDrawEC + (rec.hasConnector && rec.connectorEnabled ? s.connectorDrawEC : 0.0);
        }

        // ---------- background simulation (unloaded space vessels) ----------

        /// <summary>
        /// Advance power and thermal state for all unloaded space datacentres by the elapsed
        /// time, so a datacentre parked in orbit keeps its power and heat state current while the player flies elsewhere.
        /// </summary>
        public static void BackgroundTick(CompanyState company, AICorpSettings s)
        {
            if (company == null) return;
            double ut = Planetarium.GetUniversalTime();
            Dictionary<Guid, VesselView> views = null;

            // Iterates a copy, so changes made to company.datacentres during the loop cannot break
            // the enumeration.
            foreach (DatacentreRecord rec in company.datacentres.ToList())
            {
                // Loaded records keep their clocks untouched here. Non-operational unloaded
                // records have both clocks moved to now, so the time spent non-operational is
                // never replayed later as one long step.
                if (!rec.IsOperational || rec.isLoaded)
                {
                    // loaded ships are stepped frame by frame; just keep the background clocks current
                    if (!rec.isLoaded) { rec.lastPowerUT = ut; rec.lastThermalUT = ut; }
                    continue;
                }

                // The power clock moves forward before the vessel lookup. If the vessel turns out
                // to be missing or loaded, that span is dropped rather than simulated later.
                double dt = ut - rec.lastPowerUT;
                if (dt <= 0) continue;
                rec.lastPowerUT = ut;
                if (dt > 3600.0 * 24 * 400) dt = 3600.0 * 24 * 400; // cap at 400 days of simulation

                // The vessel lookup is built lazily, at most once per tick and only when some
                // record needs it. A repeated Id keeps the last view enumerated.
                if (views == null) { views = new Dictionary<Guid, VesselView>(); foreach (var vv in VesselView.All()) views[vv.Id] = vv; }
                // Skips the record when its vessel is gone, has no proto snapshot, or has become
                // loaded since the record's isLoaded flag was set.
                if (!views.TryGetValue(rec.vesselId, out VesselView found) || found.proto == null || found.Loaded) continue;

                // unloaded: keep background power and thermal running
                BackgroundThermal(rec, found, ut, s);

                // Heat-soak has already run above, so a switched-off datacentre keeps cooling
                // while it reports zero draw.
                if (!rec.switchedOn) { rec.currentDrawEC = 0; continue; }
                // With background power disabled, the draw is reported but no charge is taken and
                // hasPower is left as it was.
                if (!s.backgroundPower) { rec.currentDrawEC = DatacentreDrawEC(rec, s); continue; }

                // unloaded: EC amount drains from the part network; generation is estimated from
                // unloaded solar/generator snapshots (exposure factors configurable in settings).
                double draw = DatacentreDrawEC(rec, s);
                // Only flowable ElectricCharge snapshots are collected. Their amounts and
                // capacities are summed into ecAmount and ecMax.
                var ecRes = EcSnapshots(found.proto, out double ecAmount, out double ecMax);
                rec.ecAmount = ecAmount; rec.ecMax = ecMax;

                // With the infinite-electricity cheat, power is restored, generation is reported
                // as equal to draw, and the stored charge is left untouched.
                if (CheatOptions.InfiniteElectricity)
                {
                    if (!rec.hasPower) { rec.hasPower = true; NetworkService.MarkDirty(); }
                    rec.currentDrawEC = draw;
                    rec.generationEC = draw;
                    rec.generationKnown = true;
                    continue;
                }

                double gen = EstimateGenerationEC(found, s);
                rec.generationEC = gen;
                rec.generationKnown = true;
                // A positive net charges the store and a negative net drains it.
                double net = gen - draw; // EC/s

                if (rec.hasPower)
                {
                    // Example: 500 EC stored, gen 1, draw 3 and dt 300 give 500 + (−2 × 300) =
                    // −100, so the datacentre loses power.
                    double newTotal = ecAmount + net * dt;
                    if (newTotal <= 0)
                    {
                        newTotal = 0;
                        rec.hasPower = false;
                        rec.currentDrawEC = 0;
                        // Writing 0 sets every collected snapshot to empty.
                        WriteBack(ecRes, 0, ecAmount);
                        AICorpLog.Info($"Datacentre '{rec.name}' ran out of power in the background");
                        HardwareService.TripPowerLoss(rec);
                    }
                    else
                    {
                        // Clamped to ecMax so that surplus generation cannot overfill the store.
                        WriteBack(ecRes, Math.Min(newTotal, ecMax), ecAmount);
                        rec.currentDrawEC = draw;
                    }
                }
                else
                {
                    // power lost: watch for a generation surge (batteries recharging) to restart
                    double newTotal = Math.Min(ecMax, ecAmount + Math.Max(0.0, gen) * dt);
                    // Only the generation is added here, since draw has stopped while the
                    // datacentre is unpowered.
                    WriteBack(ecRes, newTotal, ecAmount);
                    rec.currentDrawEC = 0;
                    // With storage, restart needs the larger of 10% of capacity or ten seconds of
                    // draw. Example: ecMax 1000 and draw 3 give max(100, 30) = 100 EC. With no
                    // capacity, only the second test below can pass.
                    double needTotal = ecMax > 0 ? Math.Max(ecMax * 0.1, draw * 10.0) : draw * 10.0;
                    // The second test lets generation that covers the whole draw restart the
                    // datacentre as soon as any charge is stored.
                    if ((ecMax > 0 && newTotal >= needTotal) || (gen >= draw && draw > 0 && newTotal > 0))
                    {
                        rec.hasPower = true;
                        NetworkService.MarkDirty();
                        ScreenMessages.PostScreenMessage($"Datacentre '{rec.name}' has power again. Restart its computers to resume work.", 5f, ScreenMessageStyle.UPPER_LEFT);
                    }
                }
            }
        }

        /// <summary>
        /// Heat-soak for an unloaded datacentre: steps the thermal model with the vessel's
        /// active radiators and the surface or orbit environment temperature.
        /// Uses its own clock, separate from the power clock.
        /// </summary>
        private static void BackgroundThermal(DatacentreRecord rec, VesselView vv, double ut, AICorpSettings s)
        {
            // separate clock for the heat-soak (the power clock has already been advanced)
            double dt = ut - rec.lastThermalUT;
            // The clock moves even when background thermal is off, so turning the setting on later
            // does not replay the whole gap.
            rec.lastThermalUT = ut;
            if (!s.backgroundThermal || dt <= 0) return;
            if (dt > 3600.0 * 24 * 400) dt = 3600.0 * 24 * 400;
            // The environment temperature is one of two constants, chosen by whether the vessel
            // counts as on the surface.
            double envK = vv.OnSurface ? ThermalModel.SurfaceEnvK : ThermalModel.OrbitEnvK;
            double coolingKW = ThermalModel.RadiatorCapacityKW(vv.proto, s);
            ThermalModel.Step(rec, coolingKW, envK, dt, s);
        }

        /// <summary>
        /// Returns the collected snapshots so that WriteBack can later change the same objects.
        /// </summary>
        private static List<ProtoPartResourceSnapshot> EcSnapshots(ProtoVessel pv, out double amount, out double max)
        {
            amount = 0; max = 0;
            var list = new List<ProtoPartResourceSnapshot>();
            foreach (ProtoPartSnapshot pps in pv.protoPartSnapshots)
                foreach (ProtoPartResourceSnapshot r in pps.resources)
                    if (r.resourceName == AICorpConstants.ElectricCharge && r.flowState)
                    {
                        list.Add(r); amount += r.amount; max += r.maxAmount;
                    }
            return list;
        }

        private static void WriteBack(List<ProtoPartResourceSnapshot> res, double newTotal, double oldTotal)
        {
            // The new total is applied as one fill fraction to every snapshot. Example: capacities
            // 100 and 300 with newTotal 200 give frac 0.5, so the snapshots hold 50 and 150.
            // Changes under 1e-9 are skipped, and oldTotal is used only for that test.
            if (res.Count == 0 || Math.Abs(newTotal - oldTotal) < 1e-9) return;
            double totalMax = res.Sum(r => r.maxAmount);
            if (totalMax <= 0) return;
            double frac = Math.Max(0.0, Math.Min(1.0, newTotal / totalMax));
            foreach (ProtoPartResourceSnapshot r in res)
            {
                r.amount = r.maxAmount * frac;
                // Pushes the new amount into the snapshot's config node as well as its field.
                r.UpdateConfigNodeAmounts();
            }
        }

        /// <summary>
        /// Estimated EC/s an unloaded vessel produces: extended solar panels (scaled by sunlight
        /// at the vessel's orbit) and activated RTG/fuel-cell generators.
        /// </summary>
        public static double EstimateGenerationEC(VesselView vv, AICorpSettings s)
        {
            // Solar output, generators and converters all add into this one sum.
            double generation = 0;
            CelestialBody body = vv.Body;
            double sunFactor = 1.0;

            // When the position or the home body cannot be found, sunFactor stays at 1.
            if (body != null && Planetarium.fetch != null && Planetarium.fetch.Sun != null && FlightGlobals.GetHomeBody() != null
                && vv.TryGetWorldPosition(Planetarium.GetUniversalTime(), out Vector3d pos))
            {
                CelestialBody sun = Planetarium.fetch.Sun;
                double refDist = FlightGlobals.GetHomeBody().orbit != null ? FlightGlobals.GetHomeBody().orbit.semiMajorAxis : 1.36e10;
                double d = (pos - sun.position).magnitude;
                // sunFactor is inverse-square against the home body's semi-major axis, capped at
                // 4. Example: a vessel twice that distance from the sun gets 0.25. Distances of 1
                // or less keep the factor at 1.
                if (d > 1) sunFactor = Math.Min(4.0, (refDist * refDist) / (d * d));
            }
            // exposure is a settings multiplier for surface or orbit, applied to solar panels
            // only.
            double exposure = vv.OnSurface ? s.backgroundSolarExposureSurface : s.backgroundSolarExposureOrbit;

            // Each prefab module is paired with its saved state by class name. Because
            // FindSnapshot returns the first match, several modules of one class on a part all
            // read the first snapshot.
            foreach (ProtoPartSnapshot pps in vv.proto.protoPartSnapshots)
            {
                AvailablePart ap = pps.partInfo ?? PartLoader.getPartInfoByName(pps.partName);
                if (ap == null || ap.partPrefab == null) continue;
                foreach (PartModule pm in ap.partPrefab.Modules)
                {
                    ProtoPartModuleSnapshot psnap = VesselScanner.FindSnapshot(pps, pm.ClassName);
                    ConfigNode values = psnap?.moduleValues;

                    if (pm is ModuleDeployableSolarPanel solarPanel)
                    {
                        if (solarPanel.resourceName != AICorpConstants.ElectricCharge) continue;
                        string deploy = values?.GetValue("deployState");
                        // A missing deployState counts as extended.
                        if (deploy != null && deploy != "EXTENDED") continue;
                        generation += solarPanel.chargeRate * Math.Max(0, solarPanel.efficiencyMult) * sunFactor * exposure;
                    }
                    else if (pm is ModuleGenerator gen)
                    {
                        // A generator counts when it is always active or its snapshot says "True".
                        // Efficiency of 0 or less is treated as 1.
                        bool active = gen.isAlwaysActive || (values != null && values.GetValue("generatorIsActive") == "True");
                        if (!active || gen.resHandler == null) continue;
                        foreach (ModuleResource outRes in gen.resHandler.outputResources)
                            if (outRes.name == AICorpConstants.ElectricCharge)
                                generation += outRes.rate * Math.Max(0, gen.efficiency > 0 ? gen.efficiency : 1f);
                    }
                    else if (pm is BaseConverter conv)
                    {
                        // An activated converter adds its full ElectricCharge output ratio.
                        if (values == null || values.GetValue("IsActivated") != "True" || conv.outputList == null) continue;
                        foreach (ResourceRatio rr in conv.outputList)
                            if (rr.ResourceName == AICorpConstants.ElectricCharge)
                                generation += rr.Ratio;
                    }
                }
            }
            return generation;
        }
    }
}
