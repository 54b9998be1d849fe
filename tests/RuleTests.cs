/*
 * Tests single services directly rather than through the window: save and load, network links and
 * clusters, the training planner, power draw, unloaded heat, charging, research unlocks and the
 * connection scanner. Small helpers build datacentre records in memory. A record has one tower,
 * and any single working flag can be turned off. Several tests still start a Session first, so the
 * host game and its global singletons such as Funding and ResearchAndDevelopment exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace KSPAICorp.Tests
{
    /// <summary>The rules, branches and error paths the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Every tower shares one part name and hardware id, so only the persistent part id tells
        /// two towers apart.
        /// </summary>
        static HardwareRecord Tower(uint id) { return new HardwareRecord { partPersistentId = id, partName = "AICorp_TowerBasic", hardwareId = "tower_basic" }; }

        /// <summary>
        /// Each flag defaults to the working state, so passing false for one gives a datacentre
        /// that fails only that check; the controller id doubles as the name.
        /// </summary>
        static DatacentreRecord Dc(string name, double x, bool online = true, bool connector = true, bool position = true)
        {
            var d = new DatacentreRecord { controllerId = name, name = name, lifecycle = DatacentreLifecycle.Active, switchedOn = online, hasConnector = connector, connectorEnabled = true, positionValid = position, worldPosition = new Vector3d(x, 0, 0) };
            d.hardware.Add(Tower(1));
            return d;
        }

        /// <summary>
        /// Sends a node through its text form, so loading sees only what the written cfg text
        /// carries; the saved node comes back as the first child of the parsed root.
        /// </summary>
        static ConfigNode Reparse(ConfigNode n) { return ConfigNode.Parse(n.ToString()).nodes[0]; }

        [Fact]
        public void CompanyAndSettingsSurviveTheCfgTextAndVersionOneHeatScaleIsDropped()
        {
            var s = new Session().Founded().Datacentre("DC1");
            // Starting training and ticking leaves one job, so the saved company includes a
            // training job.
            s.Run("click Models", "click + Design a new model", "type mName Tiny", "click 0.1B", "click Create and start training", "tick 60");
            var c = AICorpScenario.Instance.Company;
            var saved = new ConfigNode("COMPANY");
            c.Save(saved);
            var again = new ConfigNode("COMPANY");
            CompanyState.Load(Reparse(saved)).Save(again);
            // Identical text after a second save shows that loading restores every value that
            // saving writes.
            Assert.Equal(saved.ToString(), again.ToString());
            // s.Output is the failure message, so a failing count prints the session transcript.
            Assert.True(CompanyState.Load(Reparse(saved)).trainingJobs.Count == 1, s.Output);

            var settings = AICorpSettings.Defaults();
            settings.heatScale = 2.5; settings.networkRangeKm = 1234;
            var n = new ConfigNode("SETTINGS");
            settings.Save(n);
            var current = AICorpSettings.Defaults();
            current.LoadFromSave(Reparse(n));
            Assert.Equal(2.5, current.heatScale);
            // Without the version value, the save reads as version one: its heatScale is dropped
            // for the default 1.0 while the range still loads.
            n.RemoveValues("version");
            var old = AICorpSettings.Defaults();
            old.LoadFromSave(Reparse(n));
            Assert.Equal(1.0, old.heatScale);
            Assert.Equal(1234, old.networkRangeKm);

            // A scenario node with no company child leaves no company loaded.
            AICorpScenario.Instance.OnLoad(new ConfigNode("SCENARIO"));
            Assert.Null(AICorpScenario.Instance.Company);
        }

        [Fact]
        public void NetworkLinksByStatusAndChainsClustersInRange()
        {
            var settings = new AICorpSettings { networkRangeKm = 150000 };
            var company = new CompanyState();
            // The range of 150000 km is 1.5e8 m: A and B are 1e8 apart and in range, while A and C
            // are 2e8 apart and out of range, yet C reaches A's cluster through B.
            DatacentreRecord a = Dc("A", 0), b = Dc("B", 1.0e8), c = Dc("C", 2.0e8), far = Dc("Far", 1e12),
                off = Dc("Off", 0, online: false), bare = Dc("Bare", 0, connector: false), lost = Dc("Lost", 0, position: false);
            company.datacentres.AddRange(new[] { a, b, c, far, off, bare, lost });
            NetworkService.Update(company, settings, true);
            LinkStatus Status(DatacentreRecord x, DatacentreRecord y) { return NetworkService.Links.Single(l => l.a == x && l.b == y).status; }
            Assert.Equal(LinkStatus.InRange, Status(a, b));
            Assert.Equal(LinkStatus.OutOfRange, Status(a, c));
            Assert.Equal(LinkStatus.Offline, Status(a, off));
            Assert.Equal(LinkStatus.NoConnector, Status(a, bare));
            Assert.Equal(LinkStatus.PositionUnknown, Status(a, lost));
            // Seven datacentres give 7×6/2 = 21 pairs, so every pair is listed once whatever its
            // status.
            Assert.Equal(21, NetworkService.Links.Count);
            Assert.Equal(a.clusterId, c.clusterId);
            Assert.NotEqual(a.clusterId, far.clusterId);
            Assert.Equal(-1, off.clusterId);
            // A, B and C chain into one cluster, which counts once toward the four.
            Assert.Equal(4, NetworkService.Clusters.Count);
        }

        [Fact]
        public void SimulatorPlansSmallModelsAndRefusesWhatNoGpuHolds()
        {
            new Session();
            var settings = AICorpSettings.Defaults();
            var dc = Dc("A", 0);
            // A second tower gives the two GPUs that the plan uses.
            dc.hardware.Add(Tower(2));
            // Every hardware record maps to the one datacentre, and links come from the real
            // LinkFor.
            Func<HardwareRecord, DatacentreRecord> dcOf = h => dc;
            Func<IList<DatacentreRecord>, LinkInfo> linkOf = x => TrainingSimulator.LinkFor(x, settings);
            var small = new AIModelRecord { name = "Tiny", parametersB = 0.1, tokensB = 2 };
            var plan = TrainingSimulator.Plan(small, dc.hardware, dcOf, linkOf, settings, small.Tokens);
            Assert.True(plan.feasible, plan.blocker);
            Assert.Equal(2, plan.gpuCount);
            // The eta is the token count divided by planned throughput, to whole seconds.
            Assert.Equal(small.Tokens / plan.tokensPerSecond, plan.etaSeconds, 0);
            Assert.True(plan.effectiveTFlops < plan.peakTFlops);

            // With 405B parameters no single GPU can hold the model, so Plan refuses and names the
            // hardware in its blocker.
            var big = new AIModelRecord { name = "Big", parametersB = 405, tokensB = 8100 };
            var refused = TrainingSimulator.Plan(big, dc.hardware, dcOf, linkOf, settings, big.Tokens);
            Assert.False(refused.feasible);
            Assert.StartsWith("None of the available hardware", refused.blocker);
            Assert.Equal("Give the model a name.", TrainingSimulator.Validate(new AIModelRecord { name = " " }));
            // A NaN parameter count gets the same message as one that is too small.
            Assert.Equal("Parameter count must be at least 1M (0.001B).", TrainingSimulator.Validate(new AIModelRecord { name = "x", parametersB = double.NaN }));
        }

        [Fact]
        public void PowerDrawCountsRunningComputersAndConnector()
        {
            new Session();
            var s = AICorpSettings.Defaults();
            var d = Dc("A", 0);
            double full = PowerModel.DatacentreDrawEC(d, s);
            // Full draw is the controller plus the connector plus one running tower at 0.18,
            // scaled by powerScale.
            Assert.Equal(s.controllerDrawEC + s.connectorDrawEC + 0.18 * s.powerScale, full, 6);
            d.hardware[0].state = HardwarePowerState.Off;
            d.connectorEnabled = false;
            // With the tower off and the link disabled, only the controller still draws.
            Assert.Equal(s.controllerDrawEC, PowerModel.DatacentreDrawEC(d, s), 6);
        }

        [Fact]
        public void UnloadedHeatTripsWithoutCoolingAndNotWithRadiatorsOrSwitchedOff()
        {
            // Hot and Off carry an rtg and no radiator, while Cool uses the default Rig, which has
            // one; Off is switched off in code before the run.
            var s = new Session().Founded().Datacentre("Hot", "AICorp_Controller,AICorp_TowerBasic,rtg").Datacentre("Cool").Datacentre("Off", "AICorp_Controller,AICorp_TowerBasic,rtg");
            DatacentreService.SetSwitchedOn(s.Dc("Off"), false);
            // heatScale 20 speeds up heating, so 50000 ticks are enough to trip Hot.
            s.Run("click Company Settings", "type heatScale 20", "click Datacentres", "click Cooling ON", "tick 50000");
            Assert.All(s.Dc("Hot").hardware, h => Assert.Equal(HardwarePowerState.Overheated, h.state));
            Assert.All(s.Dc("Cool").hardware, h => Assert.Equal(HardwarePowerState.On, h.state));
            Assert.All(s.Dc("Off").hardware, h => Assert.Equal(HardwarePowerState.On, h.state));
        }

        [Fact]
        public void FinanceRefusesShortFundsAndChargesNothingOutsideCareer()
        {
            var s = new Session().Founded();
            var c = AICorpScenario.Instance.Company;
            // A charge above the 25000 starting funds is refused and takes nothing.
            Assert.False(FinanceService.TryCharge(c, 30000, "too much"));
            Assert.Equal(25000, Funding.Instance.Funds);
            Assert.True(FinanceService.TryCharge(c, 1000, "data"));
            Assert.Equal(24000, Funding.Instance.Funds);
            // A successful charge is also added to the company's total spent.
            Assert.Equal(1000, c.totalSpent);
            c.models.Add(new AIModelRecord { name = "Done", status = ModelStatus.Trained, capability = 10, licensed = true });
            c.lastRevenueUT = -1;
            FinanceService.Tick(c, AICorpScenario.Instance.Settings);
            Assert.Equal(24000, Funding.Instance.Funds);

            // c is still the career company; in science sandbox any charge succeeds, and income is
            // zero.
            new Session(Game.Modes.SCIENCE_SANDBOX).Founded();
            Assert.True(FinanceService.TryCharge(AICorpScenario.Instance.Company, 1e9, "free"));
            Assert.Equal(0, FinanceService.IncomePerDay(c, AICorpScenario.Instance.Settings));
        }

        [Fact]
        public void ResearchFollowsTechNodesInCareerAndChecksSandboxUnlocksInOrder()
        {
            new Session();
            var tiers = HardwareCatalogue.Tiers;
            Assert.False(ResearchService.IsTierUnlocked(tiers[1]));
            ResearchAndDevelopment.Instance.AddScience(100, TransactionReasons.None);
            ResearchAndDevelopment.Instance.Research("basicScience");
            ResearchAndDevelopment.Instance.Research("electrics");
            // The two researched nodes unlock tier 1 only.
            Assert.True(ResearchService.IsTierUnlocked(tiers[1]));
            Assert.False(ResearchService.IsTierUnlocked(tiers[2]));

            new Session(Game.Modes.SANDBOX).Founded();
            var sc = AICorpScenario.Instance;
            // The refusals are checked in order: progression off, tier 0 already unlocked, tier 2
            // before tier 1, and only then the research points for tier 1.
            Assert.False(ResearchService.TrySandboxUnlock(tiers[1], out string error));
            Assert.Equal("Sandbox progression is not enabled.", error);
            sc.Settings.respectProgressionInSandbox = true;
            Assert.False(ResearchService.TrySandboxUnlock(tiers[0], out error));
            Assert.Equal("Already unlocked.", error);
            Assert.False(ResearchService.TrySandboxUnlock(tiers[2], out error));
            Assert.Equal("Unlock the previous tier first.", error);
            Assert.False(ResearchService.TrySandboxUnlock(tiers[1], out error));
            Assert.Equal("Not enough research points.", error);
        }

        [Fact]
        public void ScannerBlocksUninitialisedManagedAndSecondaryControllers()
        {
            var s = new Session().Founded();
            // Neither vessel has been flown, so no controller has an id yet; Twin carries two
            // controllers.
            s.Run("launch New AICorp_Controller,AICorp_TowerBasic landed", "launch Twin AICorp_Controller,AICorp_Controller,AICorp_TowerBasic landed");
            Assert.All(DatacentreService.FindPossibleConnections(), p => Assert.StartsWith("Controller has not been initialised", p.blockedReason));
            // Only Twin is flown, so only its controllers get ids.
            s.Run("scene flight Twin", "tick 3", "scene spacecenter");
            var twin = DatacentreService.FindPossibleConnections().Where(p => p.sighting.vessel.Name == "Twin").ToList();
            Assert.Null(twin[0].blockedReason);
            Assert.StartsWith("Secondary controller", twin[1].blockedReason);
            // Register succeeds for the first controller and returns null for the secondary one.
            Assert.NotNull(DatacentreService.Register(twin[0], "Twin"));
            Assert.Null(DatacentreService.Register(twin[1], "Twin 2"));
            // After registering, Twin shows up once in the scan, marked as already managed.
            Assert.StartsWith("This vessel is already managed", DatacentreService.FindPossibleConnections().Single(p => p.sighting.vessel.Name == "Twin").blockedReason);
        }
    }
}
