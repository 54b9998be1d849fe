/*
 * Drives whole player workflows through Session, which feeds typed commands to the host one by one
 * and captures what it prints. Each test then checks the window lines recorded by GUIRecorder, and
 * the state held in AICorpScenario.Instance. Most tests start from a chain like new
 * Session().Founded().Datacentre(...), so each one begins from a freshly started game with a
 * company and connected vessels. Commands run strictly in order, and later clicks depend on the
 * window state left by earlier ones. AICorpScenario.Instance and GUIRecorder.Lines are global,
 * which is why the assembly turns off parallel test runs.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace KSPAICorp.Tests
{
    /// <summary>One test a job (shared/JOBS.md), each run through the host's typed commands.</summary>
    public class JobTests
    {
        [Fact]
        public void ScenarioSavesAndLoadsSettingsCompanyAndResearch()
        {
            // Sandbox mode is used because both the progression toggle and sandboxResearchPoints
            // are under test; Founded gives the default name Nebula Minds that the name check
            // after loading expects.
            var s = new Session(Game.Modes.SANDBOX).Founded().Datacentre("DC1");
            s.Run("click Company Settings", "type range 90000", "click Respect AI hardware progression");
            // Set directly rather than by a command, so it only comes back after loading if the
            // save writes this field.
            AICorpScenario.Instance.sandboxResearchPoints = 12;
            string file = Path.GetTempFileName();
            // Dissolving the company before loading means every later assertion proves the value
            // came from the file and not from memory.
            s.Run("save " + file, "click Dissolve company…", "click Dissolve");
            Assert.Null(AICorpScenario.Instance.Company);
            s.Run("load " + file);
            var sc = AICorpScenario.Instance;
            Assert.Equal("Nebula Minds", sc.Company.name);
            Assert.Equal("DC1", s.Dc("DC1").name);
            Assert.Equal(90000, sc.Settings.networkRangeKm);
            Assert.True(sc.Settings.respectProgressionInSandbox);
            // The third argument is xUnit's decimal precision for comparing doubles.
            Assert.Equal(12, sc.sandboxResearchPoints, 3);
        }

        [Fact]
        public void ToolbarOpensAndClosesAndControllerOpensItsDatacentre()
        {
            // The default mode is career, and no company is founded yet.
            var s = new Session();
            s.Run("toolbar");
            Assert.Contains("[window] KSP AI Corporation", s.Window);
            s.Run("click Close");
            // Closing the window leaves no recorded lines; Session.Open uses the same empty check
            // to decide whether to reopen.
            Assert.Empty(GUIRecorder.Lines);
            // Flying DC1 and ticking lets the loaded vessel run before its part event fires, and
            // the window that opens shows the company name and a power button for that datacentre.
            s.Founded().Datacentre("DC1").Run("scene flight DC1", "tick 2", "event 0 Open AI Corporation");
            Assert.Contains("[label] Nebula Minds", s.Window);
            Assert.Contains("[button] Turn OFF", s.Window);
        }

        [Fact]
        public void FoundCompanyWithColourAndLogoThenDissolveInTwoSteps()
        {
            // There is no Founded call here because the test walks through founding itself,
            // starting from the disabled button shown while the name is empty.
            var s = new Session();
            s.Run("toolbar");
            Assert.Contains("[button] Enter a name to continue   (disabled)", s.Window);
            // The name is typed with leading and trailing spaces, and the stored name has none, so
            // founding trims it; the two numeric clicks are the choices behind the colour and logo
            // checked below.
            s.Run("type companyName  Nebula Minds ", "click 10", "click 45", "click Found");
            var c = AICorpScenario.Instance.Company;
            Assert.Equal("Nebula Minds", c.name);
            Assert.Equal("59D94C", ColorUtility.ToHtmlStringRGB(c.color));
            Assert.Equal("KSPAICorporation/Logos/Orbit", c.logoUrl);
            Assert.Contains("[label] Company overview", s.Window);
            // Dissolving takes two steps: the first click only asks, and Cancel must leave the
            // company in place.
            s.Run("click Company Settings", "click Dissolve company…", "click Cancel");
            Assert.NotNull(AICorpScenario.Instance.Company);
            s.Run("click Dissolve company…", "click Dissolve");
            Assert.Null(AICorpScenario.Instance.Company);
        }

        [Fact]
        public void DashboardShowsTotalsAndTheClusterOfTwoDatacentres()
        {
            // DC2 is placed in orbit rather than landed, so the two datacentres are far apart yet
            // still fall into one cluster under the default range.
            var s = new Session().Founded().Datacentre("DC1").Datacentre("DC2", where: "orbit 100");
            s.Run("tick 3", "click Dashboard");
            // Four matches two AICorp_TowerBasic parts in each Session.Rig vessel times two
            // vessels.
            Assert.Contains("[label] 4 parts", s.Window);
            Assert.Contains("[label] 2 / 2", s.Window);
            Assert.Contains("Cluster 1", s.Window);
            Assert.Contains("[label] DC2", s.Window);
        }

        [Fact]
        public void PossibleConnectionNeedsANameAndCanBeCancelled()
        {
            var s = new Session().Founded();
            // Launches and flies the vessel by hand instead of using Session.Datacentre, which
            // would also connect it.
            s.Run("launch DC1 " + Session.Rig + " landed", "scene flight DC1", "tick 3", "scene spacecenter");
            s.Open().Run("click Possible Connections", "click Scan again", "click Connect", "click Cancel");
            Assert.Empty(AICorpScenario.Instance.Company.datacentres);
            // A name made only of spaces is refused, so still no datacentre is recorded.
            s.Run("click Connect", "type dcName   ", "click Confirm & connect");
            Assert.Empty(AICorpScenario.Instance.Company.datacentres);
            s.Run("type dcName Alpha", "click Confirm & connect");
            // The record keeps the vessel's name apart from the datacentre name typed when
            // confirming.
            Assert.Equal("DC1", s.Dc("Alpha").vesselName);
        }

        [Fact]
        public void DatacentresTabRenamesSwitchesAndLinks()
        {
            var s = new Session().Founded().Datacentre("DC1");
            s.Run("click Datacentres", "click Rename", "type rename Alpha", "click Save");
            var d = s.Dc("Alpha");
            s.Run("click Turn OFF");
            Assert.False(d.switchedOn);
            // Cooling reports one radiator because Session.Rig has a single radPanelSm.
            s.Run("click Turn ON", "click Cooling ON");
            Assert.True(d.switchedOn);
            Assert.Contains("1 radiator(s) switched on.", s.Window);
            // Switch off acts on one computer, so exactly one of the two towers ends Off.
            s.Run("click ► Hardware", "click Switch off");
            Assert.Equal(1, d.hardware.Count(h => h.state == HardwarePowerState.Off));
            s.Run("click Restart all computers");
            Assert.All(d.hardware, h => Assert.Equal(HardwarePowerState.On, h.state));
            s.Run("click ► Networking", "click Disable link");
            Assert.False(d.connectorEnabled);
            s.Run("click Enable link");
            Assert.True(d.connectorEnabled);
        }

        [Fact]
        public void DatacentreRecordOfADestroyedVesselCanBeRemoved()
        {
            var s = new Session().Founded().Datacentre("DC1");
            // The ticks after the destroy let the scenario notice the missing vessel, and the
            // record is only removed after the Yes confirmation.
            s.Run("launch Probe rtg orbit 200", "destroy DC1", "tick 3", "click Datacentres", "click Remove record", "click Yes");
            Assert.Empty(AICorpScenario.Instance.Company.datacentres);
        }

        [Fact]
        public void HardwareTabListsCompanyHardwareAndTheCatalogueLockState()
        {
            var s = new Session().Founded().Datacentre("DC1");
            s.Run("click Hardware");
            // Counts exact label lines, one for each tower the company owns, which is two from the
            // Rig.
            Assert.Equal(2, GUIRecorder.Lines.Count(l => l == "[label] Basic tower PC"));
            s.Run("click Hardware catalogue");
            Assert.Contains("[label] Locked (Workstation accelerators)", s.Window);
            // In career, researching basicScience and electrics unlocks the workstation tier while
            // the datacentre tier stays locked.
            s.Run("science 100", "research basicScience", "research electrics", "click Hardware catalogue");
            Assert.DoesNotContain("Locked (Workstation accelerators)", s.Window);
            Assert.Contains("[label] Locked (Datacentre accelerators)", s.Window);
        }

        [Fact]
        public void ModelIsDesignedTrainedPausedAndLicensed()
        {
            var s = new Session().Founded().Datacentre("DC1");
            s.Run("click Datacentres", "click Cooling ON", "click Models", "click + Design a new model", "type mName Tiny", "click 0.1B", "click Compute-optimal");
            // An estimate is shown as soon as a size and token budget are chosen, before the
            // design is saved.
            Assert.Contains("[label] Estimated time", s.Window);
            s.Run("click Save design");
            var m = AICorpScenario.Instance.Company.models.Single();
            Assert.Equal(ModelStatus.Designed, m.status);
            // 600 ticks leave the job mid-run when it is paused; after resuming, 200000 ticks are
            // enough to finish a 0.1B compute-optimal run.
            s.Run("click Start training", "tick 600", "click Pause");
            Assert.Contains("PAUSED by you", s.Window);
            s.Run("click Resume", "tick 200000");
            Assert.Equal(ModelStatus.Trained, m.status);
            s.Run("click License this model");
            Assert.True(m.licensed);
            s.Run("click ► Training history");
            Assert.Contains("success: yes", s.Window);
            s.Run("click Delete model", "click Delete");
            Assert.Empty(AICorpScenario.Instance.Company.models);

            // A job whose last tokens ran out since the last pass completes when it is cancelled
            // before the next one.
            s.Run("click + Design a new model", "type mName Late", "click 0.1B", "click Compute-optimal", "click Save design", "click Start training");
            var c = AICorpScenario.Instance.Company;
            var job = c.trainingJobs.Last();
            // Time is moved forward without a tick, so no training pass runs and the elapsed time
            // is only settled inside Cancel.
            Planetarium.UT += 1e5;
            // Cancel first accounts for the time since the last pass; that covers every remaining
            // token, so the job ends Completed and the history records a completion.
            TrainingService.Cancel(c, job);
            Assert.Equal(JobState.Completed, job.state);
            Assert.Equal(ModelStatus.Trained, c.FindModel(job.modelId).status);
            Assert.Equal(TrainingOutcome.Completed, c.history.Last().outcome);
        }

        [Fact]
        public void SandboxResearchUnlocksATierForPoints()
        {
            var s = new Session(Game.Modes.SANDBOX).Founded();
            // Progression has to be on, otherwise the sandbox refuses unlocks.
            s.Run("click Company Settings", "click Respect AI hardware progression", "click Research");
            AICorpScenario.Instance.sandboxResearchPoints = 50;
            s.Run("click Unlock for 45 research points");
            Assert.Contains("tier1", AICorpScenario.Instance.sandboxUnlockedTiers);
            // 50 points less the 45-point cost leaves 5.
            Assert.Equal(5, AICorpScenario.Instance.sandboxResearchPoints, 3);
        }

        [Fact]
        public void SettingsRenameRecolourRangeAndReset()
        {
            var s = new Session().Founded();
            // Clicking Simulate heat switches background thermal off, and the colour click sets
            // the value checked below.
            s.Run("click Company Settings", "type settingsName Orbital Minds", "click Rename", "type range 5000", "click Simulate heat", "click Change company colour", "click 19");
            var sc = AICorpScenario.Instance;
            Assert.Equal("Orbital Minds", sc.Company.name);
            Assert.Equal(5000, sc.Settings.networkRangeKm);
            Assert.False(sc.Settings.backgroundThermal);
            Assert.Equal("1AD9BF", ColorUtility.ToHtmlStringRGB(sc.Company.color));
            // The reset restores the default range of 150000 and background thermal.
            s.Run("click Reset settings to defaults");
            Assert.Equal(150000, sc.Settings.networkRangeKm);
            Assert.True(sc.Settings.backgroundThermal);
            string file = Path.GetTempFileName();
            // The range typed after saving is overwritten by loading the file, so reopening the
            // settings shows the saved default.
            s.Run("save " + file, "type range 7000", "load " + file, "toolbar", "click Company Settings", "tick 1");
            Assert.Equal(150000, AICorpScenario.Instance.Settings.networkRangeKm);
        }

        [Fact]
        public void PartMenusSwitchComputersDatacentreAndLink()
        {
            var s = new Session().Founded().Datacentre("DC1");
            // Part events and fields are addressed by number, and the compute status is read from
            // the printed output rather than the window.
            s.Run("scene flight DC1", "tick 3", "event 2 Switch computer off");
            Assert.Contains("Compute status: Switched off", s.Output);
            // The computer is switched back on, while the link and the whole datacentre are
            // switched off from part menus; the ticks carry these changes into the record.
            s.Run("event 2 Switch computer on", "field 1 Network link Disabled", "event 0 Switch datacentre on/off", "tick 2");
            var d = s.Dc("DC1");
            Assert.All(d.hardware, h => Assert.Equal(HardwarePowerState.On, h.state));
            Assert.False(d.connectorEnabled);
            Assert.False(d.switchedOn);
            // Run returns only the output of these commands, here the part info listing its GPU.
            string info = s.Run("info AICorp_TowerBasic");
            Assert.Contains("GPUs: 1× Consumer GPU 8 GB", info);
        }

        [Fact]
        public void EditorCategoryAndSandboxFilterHideLockedTiers()
        {
            // In sandbox mode with progression on, the editor leaves out parts from locked tiers.
            var s = new Session(Game.Modes.SANDBOX).Founded();
            s.Run("click Company Settings", "click Respect AI hardware progression");
            string shown = s.Run("scene editor", "editor add AICorp_Controller");
            // The trailing newline proves AICorp_TowerBasic is the only tower listed.
            Assert.Contains("Tower PCs: AICorp_TowerBasic\n", shown);
            Assert.Contains("Datacentre infrastructure: AICorp_Controller, AICorp_Connector", shown);
            // The controller counts the computers on the craft: none with only itself, and one
            // after a tower is added.
            Assert.Contains("Computers found: 0 computers", shown);
            Assert.Contains("Computers found: 1 computers", s.Run("editor add AICorp_TowerBasic"));
        }

        [Fact]
        public void LicensingEarnsFundsEachDay()
        {
            var s = new Session().Founded();
            var c = AICorpScenario.Instance.Company;
            // The model is added straight to the list as trained and licensed, with no training
            // run.
            c.models.Add(new AIModelRecord { id = "m1", name = "Done", status = ModelStatus.Trained, capability = 10, licensed = true });
            s.Run("tick 10");
            double before = Funding.Instance.Funds;
            s.Run("tick 30000");
            // The funds baseline is taken after 10 ticks, and the following 30000 ticks must earn
            // between 140 and 160.
            Assert.InRange(Funding.Instance.Funds - before, 140, 160);
        }

        [Fact]
        public void UnloadedDatacentreDrainsItsBatteryAndTripsThenRecovers()
        {
            // This vessel has no generator, only a battery pack, so it runs down while unloaded.
            var s = new Session().Founded().Datacentre("DC1", "AICorp_Controller,AICorp_TowerBasic,AICorp_TowerBasic,batteryPack");
            var d = s.Dc("DC1");
            s.Run("tick 1000");
            Assert.False(d.hasPower);
            Assert.All(d.hardware, h => Assert.Equal(HardwarePowerState.PowerLoss, h.state));
            s.Run("launch Gen rtg landed");
            // The vessel is unloaded, so the battery is refilled on its stored snapshot; the
            // battery pack is the last part listed.
            var battery = HighLogic.CurrentGame.flightState.protoVessels.First(v => v.vesselName == "DC1").protoPartSnapshots.Last().resources[0];
            battery.amount = battery.maxAmount;
            s.Run("tick 10");
            Assert.True(d.hasPower);
        }
    }
}
