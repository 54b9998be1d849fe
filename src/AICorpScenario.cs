/*
 * Keeps one AI company per save and drives its simulation while the game runs, as a scenario
 * module added to every game in the space centre, flight, tracking station and editor scenes.
 * OnLoad rebuilds settings from the bundled defaults with saved values applied over them, then the
 * company and the sandbox research state, and OnSave writes the same three nodes back. Update does
 * nothing in the editor, when there is no company, or in the first 1.5 seconds of a scene.
 * Otherwise it runs a one-second reconcile and network pass and a half-second background pass for
 * training, power, finance and research. Other code reaches the live module through the static
 * Instance and can react to each reconcile through OnCompanyTick.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KSPAICorp
{
    [KSPScenario(ScenarioCreationOptions.AddToAllGames,
        GameScenes.SPACECENTER, GameScenes.FLIGHT, GameScenes.TRACKSTATION, GameScenes.EDITOR)]
    public class AICorpScenario : ScenarioModule
    {
        /// <summary>
        /// Set in OnAwake and cleared in OnDestroy only while it still points at this module, so
        /// tearing down an old module cannot null out a newer one that has already registered.
        /// </summary>
        public static AICorpScenario Instance { get; private set; }

        /// <summary>
        /// Null until a company is founded or loaded from a save with a COMPANY node; Update and
        /// WorldReady treat null as no company.
        /// </summary>
        public CompanyState Company;
        /// <summary>
        /// The saved COMPANY node while it failed to load, so OnSave writes it back unchanged
        /// instead of erasing the player's company.
        /// </summary>
        ConfigNode unloadedCompany;
        public AICorpSettings Settings = new AICorpSettings();

        public double sandboxResearchPoints;
        public readonly HashSet<string> sandboxUnlockedTiers = new HashSet<string>();
        /// <summary>
        /// Universal time of the last research accrual; -1 means no baseline yet, so the next
        /// accrual only records the time.
        /// </summary>
        double lastResearchUT = -1;

        float sceneStartRealtime;
        float nextReconcile;
        float nextBackground;
        /// <summary>
        /// Each new module starts false and becomes true after its first successful reconcile;
        /// nothing in this class resets it.
        /// </summary>
        bool reconciledThisScene;

        /// <summary>
        /// Raised after each reconcile and network update, so at most about once per real second.
        /// </summary>
        public static event Action OnCompanyTick;

        // ---- Lifecycle ---------------------------------------------------

        public override void OnAwake()
        {
            Instance = this;
            Settings = AICorpSettings.Defaults();
            sceneStartRealtime = Time.realtimeSinceStartup;
            // Paired with the Remove in OnDestroy so recovery events stop reaching a destroyed
            // module.
            GameEvents.onVesselRecovered.Add(OnVesselRecovered);
        }

        void OnDestroy()
        {
            GameEvents.onVesselRecovered.Remove(OnVesselRecovered);
            if (Instance == this) Instance = null;
        }

        void OnVesselRecovered(ProtoVessel pv, bool quick)
        {
            DatacentreService.OnVesselRecovered(pv);
        }

        public override void OnLoad(ConfigNode node)
        {
            try
            {
                // Starts again from defaults so keys missing from the save keep their configured
                // defaults rather than values from an earlier load.
                Settings = AICorpSettings.Defaults();
                ConfigNode settings = node.GetNode("SETTINGS");
                if (settings != null) Settings.LoadFromSave(settings);

                ConfigNode comp = node.GetNode("COMPANY");
                // A save without a COMPANY node clears any company left in memory. A node that
                // fails to load is kept, and the rest of the save still loads.
                unloadedCompany = null;
                try { Company = comp != null ? CompanyState.Load(comp) : null; }
                catch (Exception ex) { unloadedCompany = comp; AICorpLog.Exception("Failed to load company data", ex); }

                ConfigNode res = node.GetNode("SANDBOX_RESEARCH");
                sandboxUnlockedTiers.Clear();
                if (res != null)
                {
                    sandboxResearchPoints = CfgUtil.D(res, "points", 0);
                    lastResearchUT = CfgUtil.D(res, "lastUT", -1);
                    foreach (string t in res.GetValues("unlocked")) sandboxUnlockedTiers.Add(t);
                }

                AICorpLog.Info(Company != null
                    ? $"Loaded company '{Company.name}' with {Company.datacentres.Count} datacentres, {Company.models.Count} models"
                    : "No company founded in this save yet");
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, and whatever was assigned before the exception
                // stays in place.
                AICorpLog.Exception("Failed to load company data", ex);
            }
        }

        public override void OnSave(ConfigNode node)
        {
            try
            {
                // Settings are written even when there is no company, so tuning survives in saves
                // that never found one.
                Settings.Save(node.AddNode("SETTINGS"));
                if (Company != null) Company.Save(node.AddNode("COMPANY"));
                else if (unloadedCompany != null) node.AddNode(unloadedCompany.CreateCopy());

                ConfigNode res = node.AddNode("SANDBOX_RESEARCH");
                CfgUtil.Set(res, "points", sandboxResearchPoints);
                CfgUtil.Set(res, "lastUT", lastResearchUT);
                foreach (string t in sandboxUnlockedTiers) res.AddValue("unlocked", t);
            }
            catch (Exception ex)
            {
                AICorpLog.Exception("Failed to save company data", ex);
            }
        }

        /// <summary>
        /// Replaces any existing company without checking. The name is trimmed, a null logo becomes
        /// an empty string, and the founding time is the current universal time.
        /// </summary>
        public CompanyState FoundCompany(string name, Color color, string logoUrl)
        {
            Company = new CompanyState
            {
                name = name.Trim(),
                color = color,
                logoUrl = logoUrl ?? "",
                foundedUT = Planetarium.GetUniversalTime(),
            };
            AICorpLog.Info($"Founded company '{Company.name}'");
            return Company;
        }

        public void DissolveCompany()
        {
            AICorpLog.Info($"Company '{(Company != null ? Company.name : "?")}' dissolved by player");
            Company = null;
            unloadedCompany = null;
            NetworkService.MarkDirty();
        }

        /// <summary>
        /// True only after this scene's first reconcile, with a company, and outside the editor;
        /// the same conditions Update uses before it reconciles.
        /// </summary>
        public bool WorldReady => reconciledThisScene && Company != null && !HighLogic.LoadedSceneIsEditor;

        // ---- Tick --------------------------------------------------------

        void Update()
        {
            if (Company == null || HighLogic.LoadedSceneIsEditor) return;

            float now = Time.realtimeSinceStartup;
            if (now - sceneStartRealtime < 1.5f) return;
            if (HighLogic.LoadedScene == GameScenes.FLIGHT && !FlightGlobals.ready) return;

            try
            {
                if (now >= nextReconcile)
                {
                    // The next deadline is taken from now rather than from the old deadline, so a
                    // long frame delays the next pass instead of causing a burst of catch-up
                    // passes.
                    nextReconcile = now + 1f;
                    DatacentreService.Reconcile();
                    NetworkService.Update(Company, Settings, true);
                    reconciledThisScene = true;
                    OnCompanyTick?.Invoke();
                }

                if (now >= nextBackground)
                {
                    nextBackground = now + 0.5f;
                    // Evolve first, then account the new state.
                    TrainingService.Update(Company, Settings);
                    PowerModel.BackgroundTick(Company, Settings);
                    // Training runs again if it still reports a pending update after the power
                    // tick, so finance accounts a state that already reflects the power changes.
                    if (TrainingService.HasPendingUpdate)
                        TrainingService.Update(Company, Settings);
                    FinanceService.Tick(Company, Settings);
                    AccrueSandboxResearch();
                }
            }
            catch (Exception ex)
            {
                AICorpLog.Exception("Company tick failed", ex);
                // After a failure both timers back off five seconds, so a repeating exception is
                // logged about once every five seconds rather than every frame.
                nextReconcile = now + 5f;
                nextBackground = now + 5f;
            }
        }

        void AccrueSandboxResearch()
        {
            double now = Planetarium.GetUniversalTime();
            // On the first call, or when universal time has gone backwards such as after loading
            // an earlier save, this only resets the baseline and credits nothing.
            if (lastResearchUT < 0 || now < lastResearchUT) { lastResearchUT = now; return; }
            double dt = now - lastResearchUT;
            lastResearchUT = now;
            // The baseline moves forward even while progression is inactive, so idle time is never
            // credited later when it becomes active.
            if (!ResearchService.SandboxProgressionActive) return;
            // With a rate of 2 points per second and 30 seconds of universal time since the last
            // pass, 60 points are added.
            sandboxResearchPoints += ResearchService.SandboxPointsPerSecond(Company, Settings) * dt;
        }
    }
}
