// The host: a short stand-in for the game's part. It loads GameData, keeps a game (funds, research,
// clock, vessels), creates the mod's scenario and addons per scene as the game does, loads the flown
// vessel's parts, prints the window that OnGUI drew as numbered text lines and takes typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Holds all host state in static fields shared by every command, so the scenes, the game and
    /// the GUI recorder persist from one typed line to the next until Start or Load replaces them.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Every number parsed from a cfg, a command or a save, and every number written to a save,
        /// goes through the invariant culture, so files and scripts read the same under any system
        /// locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// MakePart searches both assemblies for module types, while SwitchScene scans only the
        /// first one, the mod's, for scenario and addon types.
        /// </summary>
        static readonly Assembly[] Assemblies = { typeof(KSPAICorp.AICorpScenario).Assembly, typeof(Part).Assembly };
        /// <summary>
        /// These behaviours get Start, Update and OnGUI from Frame: the scenario, the addons and
        /// every part module started in flight or in the editor. EndScene drops those without
        /// keepAcrossScenes, and Start drops the rest.
        /// </summary>
        static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        /// <summary>
        /// Records every addon type created since Start, but it is checked only for addons marked
        /// once, so such an addon is built on its first matching scene and never again until Start
        /// clears the set.
        /// </summary>
        static readonly HashSet<Type> createdOnce = new HashSet<Type>();
        /// <summary>
        /// Carries the scenario's state across scenes. SaveScenario writes it, SwitchScene feeds it
        /// to OnLoad, Save copies it into the file, and NewGame and Load replace it.
        /// </summary>
        static ConfigNode scenarioNode = new ConfigNode("SCENARIO");
        /// <summary>
        /// The scenario created for the current scene, or null between scenes. If several scenario
        /// types match a scene, each one is created but this field keeps only the last, and only
        /// that one is saved.
        /// </summary>
        static ScenarioModule scenario;
        /// <summary>
        /// True only during Tick when the warp rate is above 4. Frame copies it into the active
        /// vessel and skips the thermal step while it is set.
        /// </summary>
        static bool packed;
        /// <summary>
        /// Source of persistent ids for new vessels and parts. Load raises it past the part ids it
        /// reads, so new parts don't reuse ids from a loaded save.
        /// </summary>
        static uint nextPersistentId = 1000;
        /// <summary>
        /// Set by the quit command; the read loop checks it before reading the next line.
        /// </summary>
        static bool quit;

        public static int Main(string[] args)
        {
            // --sandbox is checked before --science, so if both are given the game is sandbox.
            // With neither flag the game is career.
            Start(args.Contains("--sandbox") ? Game.Modes.SANDBOX : args.Contains("--science") ? Game.Modes.SCIENCE_SANDBOX : Game.Modes.CAREER);
            Console.WriteLine("Game started (" + HighLogic.CurrentGame.Mode + "). Type 'help' for commands.");
            string line;
            // The loop also ends when ReadLine returns null at the end of input, so a command
            // script piped in finishes cleanly.
            while (!quit && (line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                // Blank lines and lines starting with # are skipped before echoing, so scripts can
                // hold comments that don't show in the transcript.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // Echoing the command keeps the output readable as a transcript when the input
                // comes from a file.
                Console.WriteLine("> " + line);
                // A failing command prints one error line and the loop goes on. Exceptions raised
                // through reflection arrive wrapped in TargetInvocationException, so the inner
                // exception's message is printed instead.
                try { Execute(line); }
                catch (Exception ex) { Console.WriteLine("error: " + (ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex).Message); }
            }
            return 0;
        }

        /// <summary>Starts the game as it boots: the database, a new game, the main menu, then the space centre.</summary>
        public static void Start(Game.Modes mode)
        {
            // EndScene runs first so the current scenario saves and loaded vessels unload. It
            // spares keepAcrossScenes behaviours, so the loop below destroys those too before a
            // restart.
            EndScene();
            foreach (MonoBehaviour mb in live.ToArray()) UnityEngine.Object.Destroy(mb);
            live.Clear();
            // Clearing the set lets addons marked once be created again for the new game.
            createdOnce.Clear();
            LoadGameData(FindRoot());
            NewGame(mode);
            // Passing through the main menu gives MainMenu addons, including ones marked once,
            // their first creation before the space centre opens.
            SwitchScene(GameScenes.MAINMENU, null);
            SwitchScene(GameScenes.SPACECENTER, null);
        }

        /// <summary>
        /// Walks up from the working directory, then from the application directory, and returns
        /// the first ancestor holding GameData/KSPAICorporation. It throws if neither chain has
        /// one.
        /// </summary>
        static string FindRoot()
        {
            foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                    if (Directory.Exists(Path.Combine(d.FullName, "GameData", "KSPAICorporation"))) return d.FullName;
            throw new DirectoryNotFoundException("GameData/KSPAICorporation not found");
        }

        // ---- Loading -------------------------------------------------------

        public static void LoadGameData(string root)
        {
            // A new database is built on each call. The stubs folder is loaded after the mod's
            // GameData into the same database, so its PART nodes join the mod's parts.
            GameDatabase.Instance = new GameDatabase();
            GameDatabase.Instance.Load(Path.Combine(root, "GameData"));
            GameDatabase.Instance.Load(Path.Combine(root, "stubs", "GameData"));
            PartLoader.Instance = new PartLoader();
            // Each PART node becomes an AvailablePart. A missing title falls back to the name,
            // other missing texts become empty, and a missing cost becomes 0. A cost that doesn't
            // parse throws, and the whole load stops.
            foreach (ConfigNode n in GameDatabase.Instance.GetConfigNodes("PART"))
            {
                var ap = new AvailablePart
                {
                    name = n.GetValue("name"), title = n.GetValue("title") ?? n.GetValue("name"),
                    description = n.GetValue("description") ?? "", manufacturer = n.GetValue("manufacturer") ?? "",
                    TechRequired = n.GetValue("TechRequired") ?? "", category = n.GetValue("category") ?? "",
                    cost = float.Parse(n.GetValue("cost") ?? "0", Inv), partConfig = n,
                };
                // The prefab is built right away so info, Launch and the editor can read its
                // modules and resources without a vessel.
                ap.partPrefab = MakePart(ap);
                PartLoader.Instance.loadedParts.Add(ap);
            }
        }

        /// <summary>A part with its modules and resources from the part's cfg, as the game builds a prefab.</summary>
        static Part MakePart(AvailablePart ap)
        {
            var go = new GameObject(ap.name);
            var p = go.AddComponent<Part>();
            ConfigNode n = ap.partConfig;
            p.partInfo = ap;
            // A part without a mass gets 0.05. maxTemp and emissiveConstant keep the Part defaults
            // unless the cfg sets them.
            p.mass = float.Parse(n.GetValue("mass") ?? "0.05", Inv);
            if (n.HasValue("maxTemp")) p.maxTemp = double.Parse(n.GetValue("maxTemp"), Inv);
            if (n.HasValue("emissiveConstant")) p.emissiveConstant = double.Parse(n.GetValue("emissiveConstant"), Inv);
            foreach (ConfigNode m in n.GetNodes("MODULE"))
            {
                // A module type is matched by its simple class name among types deriving from
                // PartModule in either assembly. The first match wins, and the mod's assembly is
                // searched first.
                Type t = Assemblies.SelectMany(a => a.GetTypes()).FirstOrDefault(x => x.Name == m.GetValue("name") && typeof(PartModule).IsAssignableFrom(x));
                // An unknown module is logged and skipped; the part is still built with its other
                // modules.
                if (t == null) { Console.WriteLine("[HOST] unknown module " + m.GetValue("name") + " on " + ap.name); continue; }
                var pm = (PartModule)go.AddComponent(t);
                // The owning part is set before Load, so the module's loading code can already
                // reach its part.
                pm.part = p;
                p.Modules.Add(pm);
                pm.Load(m);
            }
            // Each RESOURCE node adds one resource. A missing amount or maxAmount becomes 0.
            foreach (ConfigNode r in n.GetNodes("RESOURCE"))
                p.Resources.Add(new PartResource
                {
                    resourceName = r.GetValue("name"), part = p,
                    amount = double.Parse(r.GetValue("amount") ?? "0", Inv), maxAmount = double.Parse(r.GetValue("maxAmount") ?? "0", Inv),
                });
            return p;
        }

        public static void NewGame(Game.Modes mode)
        {
            HighLogic.CurrentGame = new Game { Mode = mode };
            // Only career has funds, starting at 25000. Other modes leave Funding.Instance null,
            // which the funds, save and load code checks for.
            Funding.Instance = mode == Game.Modes.CAREER ? new Funding(25000) : null;
            ResearchAndDevelopment.Instance = null;
            if (mode != Game.Modes.SANDBOX)
            {
                var rd = new ResearchAndDevelopment();
                AddTech(rd, "start", "Start", 0, RDTech.State.Available);
                AddTech(rd, "basicScience", "Basic Science", 5, RDTech.State.Unavailable, "start");
                AddTech(rd, "electrics", "Electrics", 20, RDTech.State.Unavailable, "basicScience");
                AddTech(rd, "advElectrics", "Advanced Electrics", 90, RDTech.State.Unavailable, "electrics");
                ResearchAndDevelopment.Instance = rd;
            }
            // The clock restarts at 0 for every new game; Load sets it afterwards from the file.
            Planetarium.UT = 0;
            var sun = new GameObject("Sun").AddComponent<CelestialBody>();
            sun.bodyName = sun.displayName = "Sun"; sun.Radius = 261600000; sun.gravParameter = 1.1723328e18;
            var home = new GameObject("Home").AddComponent<CelestialBody>();
            // Home's flightGlobalsIndex of 1 matches its position in the Bodies list below. Launch
            // copies that index into each new orbit snapshot.
            home.bodyName = home.displayName = "Home"; home.Radius = 600000; home.gravParameter = 3.5316e12; home.flightGlobalsIndex = 1;
            home.position = new Vector3d(1.36e10, 0, 0); home.atmosphere = true; home.atmosphereDepth = 70000;
            home.scienceValues.spaceAltitudeThreshold = 250000;
            home.orbit = new Orbit { referenceBody = sun, semiMajorAxis = 1.36e10 };
            FlightGlobals.Bodies = new List<CelestialBody> { sun, home };
            Planetarium.fetch = new Planetarium { Sun = sun, Home = home };
            // The scenario node is emptied so the new game's scenario starts with no state carried
            // from the previous game.
            scenarioNode = new ConfigNode("SCENARIO");
        }

        static void AddTech(ResearchAndDevelopment rd, string id, string title, float cost, RDTech.State state, params string[] parents)
        {
            // An existing tech with the same id is replaced. The params array becomes the parent
            // list, which is empty for the root node.
            rd.Techs[id] = new RDTech { techID = id, title = title, scienceCost = cost, state = state, parents = parents.ToList() };
        }

        // ---- Scenes ----------------------------------------------------------

        static bool AddonRuns(KSPAddon.Startup s, GameScenes scene)
        {
            // Maps an addon's startup value to the scenes it runs in. AllGameScenes relies on the
            // numeric order of GameScenes: it covers every value from SPACECENTER to TRACKSTATION
            // inclusive.
            switch (s)
            {
                case KSPAddon.Startup.MainMenu: return scene == GameScenes.MAINMENU;
                case KSPAddon.Startup.SpaceCentre: return scene == GameScenes.SPACECENTER;
                case KSPAddon.Startup.EditorAny: return scene == GameScenes.EDITOR;
                case KSPAddon.Startup.Flight: return scene == GameScenes.FLIGHT;
                case KSPAddon.Startup.TrackingStation: return scene == GameScenes.TRACKSTATION;
                case KSPAddon.Startup.FlightAndEditor: return scene == GameScenes.FLIGHT || scene == GameScenes.EDITOR;
                case KSPAddon.Startup.FlightAndKSC: return scene == GameScenes.FLIGHT || scene == GameScenes.SPACECENTER;
                case KSPAddon.Startup.FlightEditorAndKSC: return scene == GameScenes.FLIGHT || scene == GameScenes.SPACECENTER || scene == GameScenes.EDITOR;
                case KSPAddon.Startup.AllGameScenes: return scene >= GameScenes.SPACECENTER && scene <= GameScenes.TRACKSTATION;
                case KSPAddon.Startup.EveryScene: return true;
            }
            // Any startup value not listed above never runs in this host.
            return false;
        }

        /// <summary>Writes the running scenario into the node the next scene or save reads.</summary>
        static void SaveScenario()
        {
            // Does nothing when no scenario is running, so the node keeps whatever was last saved
            // or loaded.
            if (scenario)
            {
                // The node is rebuilt from scratch, so values the scenario no longer writes don't
                // linger. The name value comes first, as in a save's SCENARIO node.
                scenarioNode = new ConfigNode("SCENARIO");
                scenarioNode.AddValue("name", scenario.GetType().Name);
                scenario.OnSave(scenarioNode);
            }
        }

        static void EndScene()
        {
            // The scenario is saved before the behaviours are destroyed, and loaded vessels are
            // unloaded before the vessel list is replaced. This lets their parts write module and
            // resource state back into the snapshots first.
            SaveScenario();
            foreach (Vessel v in FlightGlobals.Vessels.Where(v => v.loaded)) UnloadVessel(v);
            FlightGlobals.Vessels = new List<Vessel>();
            FlightGlobals.ActiveVessel = null;
            FlightGlobals.ready = false;
            // Parts built in the editor are destroyed without being saved, so the ship under
            // construction is not kept when the scene changes.
            if (HighLogic.LoadedSceneIsEditor && EditorLogic.fetch != null)
                foreach (Part p in EditorLogic.fetch.ship.parts) UnityEngine.Object.Destroy(p.gameObject);
            // Iterates a copy because matching behaviours are removed from live inside the loop.
            foreach (MonoBehaviour mb in live.ToArray())
                if (!mb.keepAcrossScenes) { UnityEngine.Object.Destroy(mb); live.Remove(mb); }
            // The editor singletons and the category filters are reset so the next editor entry
            // rebuilds them through its addons. The scenario field is cleared so a save taken
            // between scenes keeps the node just written.
            EditorPartList.Instance = null;
            EditorLogic.fetch = null;
            PartCategorizer.filters.Clear();
            scenario = null;
        }

        /// <summary>Ends the current scene and starts the next, creating the scenario and addons for it.</summary>
        public static void SwitchScene(GameScenes scene, ProtoVessel flown)
        {
            EndScene();
            HighLogic.LoadedScene = scene;
            // Reset to 0 here; the first Frame of the new scene adds one step to it.
            Time.timeSinceLevelLoad = 0;
            // Flight, the space centre and the tracking station hold every vessel; only the flown one is loaded.
            if (scene == GameScenes.FLIGHT || scene == GameScenes.SPACECENTER || scene == GameScenes.TRACKSTATION)
                FlightGlobals.Vessels = HighLogic.CurrentGame.flightState.protoVessels.Select(pv => pv == flown ? LoadVessel(pv) : Unloaded(pv)).ToList();
            if (scene == GameScenes.FLIGHT)
            {
                // Flight needs a non-null flown vessel; the scene command always supplies one
                // through FindVessel.
                FlightGlobals.ActiveVessel = flown.vesselRef;
                FlightGlobals.ready = true;
            }
            if (scene == GameScenes.EDITOR)
            {
                EditorLogic.fetch = new EditorLogic();
                EditorPartList.Instance = new EditorPartList();
            }
            // Scenarios are created and loaded from the node before any addon exists, so addons
            // find the scenario's state in place when they first run.
            foreach (Type t in Assemblies[0].GetTypes())
            {
                var sa = t.GetCustomAttribute<KSPScenario>();
                if (sa != null && sa.tgtScenes.Contains(scene))
                {
                    scenario = (ScenarioModule)new GameObject(t.Name).AddComponent(t);
                    live.Add(scenario);
                    scenario.OnLoad(scenarioNode);
                }
            }
            // An addon not marked once is created anew each time its scene starts and destroyed
            // again at scene end unless it keeps across scenes.
            foreach (Type t in Assemblies[0].GetTypes())
            {
                var a = t.GetCustomAttribute<KSPAddon>();
                if (a == null || !AddonRuns(a.startup, scene) || (a.once && createdOnce.Contains(t))) continue;
                createdOnce.Add(t);
                live.Add((MonoBehaviour)new GameObject(t.Name).AddComponent(t));
            }
            // The flown vessel's modules start after the scenario and addons exist. They always
            // start as Landed, whatever the vessel's situation.
            if (scene == GameScenes.FLIGHT)
                foreach (Part p in FlightGlobals.ActiveVessel.parts) StartModules(p, StartState.Landed);
            // One frame gives the new behaviours their Start, Update and OnGUI. Only then does the
            // editor fire its toolbar event and refresh the part list, so addons that subscribed
            // in Start receive them.
            Frame(1);
            if (scene == GameScenes.EDITOR)
            {
                GameEvents.onGUIEditorToolbarReady.Fire();
                EditorPartList.Instance.Refresh();
            }
        }

        static void StartModules(Part p, StartState state)
        {
            // Adding each module to live lets Frame drive it and EndScene destroy it. OnStart is
            // called directly, right after the module is added.
            foreach (PartModule pm in p.Modules) { live.Add(pm); pm.OnStart(state); }
        }

        static Vessel Unloaded(ProtoVessel pv)
        {
            // Copies identity, position and orbit from the snapshot and links the two both ways,
            // but builds no parts.
            var v = new GameObject(pv.vesselName).AddComponent<Vessel>();
            v.id = pv.vesselID; v.persistentId = pv.persistentId; v.vesselName = pv.vesselName; v.vesselType = pv.vesselType;
            v.situation = pv.situation; v.latitude = pv.latitude; v.longitude = pv.longitude; v.altitude = pv.altitude;
            // The main body is taken from the reference body of the orbit the snapshot loads.
            v.orbit = pv.orbitSnapShot.Load(); v.mainBody = v.orbit.referenceBody; v.protoVessel = pv;
            pv.vesselRef = v;
            return v;
        }

        /// <summary>The flown vessel: parts made from their cfgs with the snapshot's module values and resources applied.</summary>
        static Vessel LoadVessel(ProtoVessel pv)
        {
            // Builds on Unloaded so the loaded vessel has the same identity and orbit as the
            // others, then adds real parts.
            Vessel v = Unloaded(pv);
            v.loaded = true;
            foreach (ProtoPartSnapshot pps in pv.protoPartSnapshots)
            {
                // A snapshot without partInfo, as a save may leave it, is resolved by part name
                // here.
                Part p = MakePart(pps.partInfo ?? PartLoader.getPartInfoByName(pps.partName));
                // Skin and internal temperature both start from the single saved temperature.
                p.persistentId = pps.persistentId; p.vessel = v; p.temperature = p.skinTemperature = pps.temperature;
                foreach (PartModule pm in p.Modules)
                {
                    // The k-th module of a class takes the k-th snapshot with that class name. For
                    // example, a part with two ModuleX and one ModuleX snapshot: the first module
                    // gets index 0 and loads it, while the second gets index 1, ElementAtOrDefault
                    // gives null, and it keeps its cfg values.
                    ProtoPartModuleSnapshot snap = pps.modules.Where(s => s.moduleName == pm.ClassName).ElementAtOrDefault(p.Modules.Where(m => m.ClassName == pm.ClassName).ToList().IndexOf(pm));
                    // moduleRef ties the snapshot to the live module it configured.
                    if (snap != null) { pm.Load(snap.moduleValues); snap.moduleRef = pm; }
                }
                foreach (ProtoPartResourceSnapshot r in pps.resources)
                {
                    // Only resources the part's cfg already defines are restored. A snapshot
                    // resource the cfg lacks is ignored.
                    PartResource pr = p.Resources.Get(r.resourceName);
                    if (pr != null) { pr.amount = r.amount; pr.maxAmount = r.maxAmount; pr.flowState = r.flowState; r.resourceRef = pr; }
                }
                // partRef lets UnloadVessel and Save find the live part for this snapshot.
                pps.partRef = p;
                v.parts.Add(p);
            }
            return v;
        }

        /// <summary>Writes the loaded parts back into the vessel's snapshots and destroys them.</summary>
        static void UnloadVessel(Vessel v)
        {
            ProtoVessel pv = v.protoVessel;
            // The vessel type is the only vessel-level value written back. Position, situation and
            // orbit stay as the snapshot holds them.
            pv.vesselType = v.vesselType;
            foreach (ProtoPartSnapshot pps in pv.protoPartSnapshots)
            {
                Part p = pps.partRef;
                // A snapshot with no live part is left unchanged.
                if (p == null) continue;
                Snapshot(p, pps);
                pps.partRef = null;
                UnityEngine.Object.Destroy(p.gameObject);
            }
            pv.vesselRef = null;
            v.loaded = false;
        }

        static void Snapshot(Part p, ProtoPartSnapshot pps)
        {
            // The module and resource lists are replaced wholesale, not merged. Each module is
            // saved to a fresh MODULE node named by its ClassName, which LoadVessel later matches
            // on. Launch uses this with prefabs to give new vessels their cfg values.
            pps.temperature = p.temperature;
            pps.modules = p.Modules.Select(pm =>
            {
                var node = new ConfigNode("MODULE");
                node.AddValue("name", pm.ClassName);
                pm.Save(node);
                return new ProtoPartModuleSnapshot { moduleName = pm.ClassName, moduleValues = node };
            }).ToList();
            pps.resources = p.Resources.Select(r => new ProtoPartResourceSnapshot { resourceName = r.resourceName, amount = r.amount, maxAmount = r.maxAmount, flowState = r.flowState }).ToList();
        }

        // ---- Frames ------------------------------------------------------------

        /// <summary>One frame: physics steps for the flown vessel, then Update and OnGUI, as the game runs them.</summary>
        static void Frame(double rate)
        {
            // Each frame is a fixed 0.02 s of real time. The rate scales the physics step and UT
            // but not Time.deltaTime. For example, at rate 10 fixedDeltaTime is 0.2 and UT
            // advances 0.2 s per frame.
            const float dt = 0.02f;
            TimeWarp.CurrentRate = (float)rate;
            TimeWarp.fixedDeltaTime = (float)(dt * rate);
            Time.deltaTime = dt; Time.time += dt; Time.realtimeSinceStartup += dt; Time.timeSinceLevelLoad += dt; Time.frameCount++;
            Planetarium.UT += dt * rate;
            // The game's saved clock is kept equal to the planetarium clock after every frame.
            HighLogic.CurrentGame.flightState.universalTime = Planetarium.UT;
            Vessel active = FlightGlobals.ActiveVessel;
            if (active != null)
            {
                active.packed = packed;
                // Only the active vessel's modules get FixedUpdate, once per frame. Iterating
                // copies lets a module change the part or module lists, and destroyed modules are
                // skipped.
                foreach (Part p in active.parts.ToArray()) foreach (PartModule pm in p.Modules.ToArray()) if (pm) pm.Call("FixedUpdate");
                // Temperatures don't change while packed.
                if (!packed) ThermalStep(active, TimeWarp.fixedDeltaTime);
            }
            // Start, Update and OnGUI are each called on every live behaviour in list order.
            // Destroyed behaviours are skipped, and the copies let a call add behaviours
            // mid-frame.
            foreach (MonoBehaviour mb in live.ToArray()) if (mb) mb.Call("Start");
            foreach (MonoBehaviour mb in live.ToArray()) if (mb) mb.Call("Update");
            // The recorder is reset just before OnGUI, so its lines hold only this frame's window.
            GUIRecorder.BeginFrame();
            foreach (MonoBehaviour mb in live.ToArray()) if (mb) mb.Call("OnGUI");
        }

        /// <summary>The game's thermodynamics for a loaded vessel: queued flux heats a part, radiation to the surroundings cools it.</summary>
        static void ThermalStep(Vessel v, double dt)
        {
            // Surroundings are taken as 285 K for a landed or splashed vessel and 220 K otherwise.
            double envK = v.LandedOrSplashed ? 285 : 220;
            foreach (Part p in v.parts)
            {
                // Heat capacity in kJ/K is floored at 1, so a very light part can't swing wildly
                // in a single step.
                double capKJperK = Math.Max(1, p.mass * PhysicsGlobals.StandardSpecificHeatCapacity * p.thermalMassModifier);
                // A part without a radiative area radiates as if it had 1.5.
                double area = p.radiativeArea > 0 ? p.radiativeArea : 1.5;
                // The loss grows with the difference of the fourth powers of part and surrounding
                // temperatures. It is negative for a part colder than its surroundings, so such a
                // part warms.
                double lossKW = p.emissiveConstant * 5.670374e-11 * area * (Math.Pow(p.temperature, 4) - Math.Pow(envK, 4));
                // The new temperature is never below the lower of the old temperature and the
                // surroundings. Example: a part at 300 K on the ground whose step would reach 280
                // K ends at max(285, 280) = 285 K. A part at 250 K gets a floor of 250 and warms.
                p.temperature = Math.Max(Math.Min(p.temperature, envK), p.temperature + (p.thermalInternalFlux - lossKW) * dt / capKJperK);
                p.skinTemperature = p.temperature;
                // Queued flux is used up each step, so modules must queue heat again every frame.
                p.thermalInternalFlux = 0;
            }
        }

        static void Tick(double seconds)
        {
            // At most 30 s of real time runs at 0.02 s per frame, with the rate stretched to cover
            // the request. Example: 3600 s gives 1500 frames at rate 120, packed; 10 s gives 500
            // frames at rate 1, unpacked. Zero or negative seconds run no frame.
            int frames = (int)Math.Ceiling(Math.Min(seconds, 30) / 0.02);
            double rate = seconds / (frames * 0.02);
            packed = rate > 4;
            for (int i = 0; i < frames; i++) Frame(rate);
            // Cleared after the run, so later frames from commands run unpacked.
            packed = false;
        }

        /// <summary>Half a second of frames, about the time a player takes between two clicks, then the window as text.</summary>
        static void Show()
        {
            for (int i = 0; i < 25; i++) Frame(1);
            if (GUIRecorder.Lines.Count == 0) { Console.WriteLine("(no window open)"); return; }
            // Each line is prefixed with the index that click, type and slide accept. A control's
            // name is shown in braces with the text-field prefix removed.
            for (int i = 0; i < GUIRecorder.Lines.Count; i++) Console.WriteLine(i.ToString().PadLeft(3) + " " + GUIRecorder.Lines[i]
                + (GUIRecorder.Names[i] != null ? "   {" + GUIRecorder.Names[i].Replace(KSPAICorp.UIKit.TextFieldPrefix, "") + "}" : ""));
        }

        // ---- Commands --------------------------------------------------------

        static int Control(string what, params string[] kinds)
        {
            // A number is taken as a line index as it is; Input checks the range. Otherwise three
            // passes run over the recorded lines of the listed kinds, matching case-insensitively:
            // exact text, the control's name, or a name ending in "_" plus the word; then a text
            // prefix; then a substring. An earlier pass always wins. For "Start" with lines "Start
            // mission" and "Start", the exact match "Start" is chosen even though it comes later.
            if (int.TryParse(what, out int n)) return n;
            for (int pass = 0; pass < 3; pass++)
                for (int i = 0; i < GUIRecorder.Lines.Count; i++)
                {
                    if (kinds.Length > 0 && !kinds.Contains(GUIRecorder.Kinds[i])) continue;
                    string text = GUIRecorder.Texts[i], name = GUIRecorder.Names[i] ?? "";
                    // Checkbox markers are stripped so a toggle can be named by its label alone.
                    if (text.StartsWith("[x] ") || text.StartsWith("[ ] ")) text = text.Substring(4);
                    if (pass == 0 ? string.Equals(text, what, StringComparison.OrdinalIgnoreCase) || name == what || name.EndsWith("_" + what)
                        : pass == 1 ? text.StartsWith(what, StringComparison.OrdinalIgnoreCase)
                        : text.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0) return i;
                }
            throw new ArgumentException("no control '" + what + "' in the window");
        }

        static void Input(int target, string text, float value)
        {
            if (target < 0 || target >= GUIRecorder.Lines.Count) throw new ArgumentException("no control " + target);
            // The target is given as the control's key plus how many earlier lines share that key,
            // so the next OnGUI can find the same control even when several are alike. For
            // example, the third of three identical buttons gets occurrence 2.
            GUIRecorder.TargetKey = GUIRecorder.Key(target);
            GUIRecorder.TargetOccurrence = Enumerable.Range(0, target).Count(i => GUIRecorder.Key(i) == GUIRecorder.TargetKey);
            GUIRecorder.TargetText = text; GUIRecorder.TargetValue = value;
            // The target is cleared in finally, even if the frame throws, so later frames don't
            // apply the input again.
            try { Frame(1); } finally { GUIRecorder.TargetKey = null; }
        }

        public static void Execute(string line)
        {
            // Splitting on any whitespace and rejoining with single spaces means repeated spaces
            // inside names and typed text collapse to one.
            string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string rest(int i) => string.Join(" ", w.Skip(i));
            // Only the command word is case-insensitive; scene names, editor subcommands and part
            // or vessel names are compared exactly. Commands that break end with Show, while those
            // that return print only their own output.
            switch (w[0].ToLowerInvariant())
            {
                case "help":
                    Console.WriteLine("click N|LABEL, type N|FIELD TEXT, slide N VALUE, toolbar, show, launch NAME PART,PART,... landed|orbit ALT_KM [LAT LON],\n" +
                        "recover NAME, destroy NAME, vessels, scene spacecenter|tracking|flight NAME|editor, menu, event PART EVENT, field PART FIELD VALUE,\n" +
                        "info PART, editor add PART, editor, tick SECONDS, science N, research NODE, funds, hideui, showui, save FILE, load FILE, quit");
                    return;
                case "click":
                    // click finds only buttons and toggles; it passes no text and a value of 0.
                    Input(Control(rest(1), "[button]", "[toggle]"), null, 0); break;
                case "type":
                {
                    // type takes an index or a field name, then everything after it as the text,
                    // so the text may contain spaces.
                    int i = int.TryParse(w[1], out int n) ? n : Control(w[1], "[field]");
                    Input(i, rest(2), 0); break;
                }
                case "slide":
                    Input(Control(w[1], "[slider]"), null, float.Parse(w[2], Inv)); break;
                case "toolbar":
                    // The most recently registered toolbar button is the one clicked.
                    var button = ToolbarControl_NS.ToolbarControl.All.LastOrDefault();
                    if (button == null) throw new InvalidOperationException("no toolbar button in this scene");
                    button.Click(); break;
                case "show": break;
                case "hideui": GameEvents.onHideUI.Fire(); break;
                case "showui": GameEvents.onShowUI.Fire(); break;
                case "launch": Launch(w); break;
                case "vessels":
                    foreach (ProtoVessel pv in HighLogic.CurrentGame.flightState.protoVessels)
                        Console.WriteLine(pv.vesselName + " (" + pv.vesselType + ", " + pv.situation + ", " + string.Join(",", pv.protoPartSnapshots.Select(p => p.partName)) + ")");
                    return;
                case "recover":
                case "destroy":
                {
                    ProtoVessel pv = FindVessel(rest(1));
                    // Only vessels not loaded in the current flight can be removed.
                    if (pv.vesselRef != null && pv.vesselRef.loaded) throw new InvalidOperationException("leave flight first");
                    HighLogic.CurrentGame.flightState.protoVessels.Remove(pv);
                    // The vessel leaves both the save's list and the scene's list. Only recover
                    // fires the recovery event, so destroy just removes it.
                    FlightGlobals.Vessels.Remove(pv.vesselRef);
                    if (w[0] == "recover") GameEvents.onVesselRecovered.Fire(pv, false);
                    break;
                }
                case "scene":
                    switch (w[1])
                    {
                        case "spacecenter": SwitchScene(GameScenes.SPACECENTER, null); break;
                        case "tracking": SwitchScene(GameScenes.TRACKSTATION, null); break;
                        case "editor": SwitchScene(GameScenes.EDITOR, null); break;
                        case "flight": SwitchScene(GameScenes.FLIGHT, FindVessel(rest(2))); break;
                        default: throw new ArgumentException("unknown scene " + w[1]);
                    }
                    break;
                case "menu": Menu(); return;
                case "event":
                {
                    Part p = FindPart(w[1]);
                    // The first shown event across the part's modules, in module order, whose
                    // display name or internal name equals the rest of the line. After invoking
                    // it, a frame runs so modules react, then the part menu and the window print.
                    BaseEvent e = p.Modules.SelectMany(m => m.Events).FirstOrDefault(x => Shown(x) && (x.guiName == rest(2) || x.name == rest(2)));
                    if (e == null) throw new ArgumentException("no event '" + rest(2) + "' shown on that part");
                    e.Invoke(); Frame(1); Menu(); break;
                }
                case "field":
                {
                    Part p = FindPart(w[1]);
                    // The last word is the value and the words between the part and the value form
                    // the field name. For example, "field 0 Target Temp 300" sets "Target Temp" to
                    // "300".
                    string value = w[w.Length - 1], fieldName = string.Join(" ", w.Skip(2).Take(w.Length - 3));
                    BaseField f = p.Modules.SelectMany(m => m.Fields).FirstOrDefault(x => x.guiName == fieldName || x.name == fieldName);
                    if (f == null) throw new ArgumentException("no field '" + fieldName + "' on that part");
                    // A toggle field also accepts its display texts, mapped to True and False; any
                    // other text is passed on unchanged.
                    if (f.toggle != null) value = value == f.toggle.enabledText ? "True" : value == f.toggle.disabledText ? "False" : value;
                    if (!f.SetText(value)) throw new ArgumentException("bad value " + value);
                    Frame(1); Menu(); break;
                }
                case "info":
                {
                    // info reads the part's prefab, so it works in any scene.
                    AvailablePart ap = PartLoader.getPartInfoByName(w[1]) ?? throw new ArgumentException("no part " + w[1]);
                    Console.WriteLine(ap.title);
                    foreach (PartModule pm in ap.partPrefab.Modules)
                        if (pm.GetInfo().Length > 0) Console.WriteLine("-- " + pm.GetModuleDisplayName() + "\n" + pm.GetInfo());
                    return;
                }
                case "editor": Editor(w); return;
                case "tick": Tick(double.Parse(w[1], Inv)); break;
                case "science":
                    ResearchAndDevelopment.Instance.AddScience(float.Parse(w[1], Inv), TransactionReasons.None);
                    Console.WriteLine("Science: " + ResearchAndDevelopment.Instance.Science); return;
                case "research":
                    // A non-null return from Research is printed as the reason it failed; null
                    // means success.
                    Console.WriteLine(ResearchAndDevelopment.Instance.Research(w[1]) ?? "Researched " + w[1]); return;
                case "funds":
                    Console.WriteLine(Funding.Instance != null ? "Funds: " + Funding.Instance.Funds.ToString("N0", Inv) : "No funds in this game mode");
                    Console.WriteLine("UT: " + KSPUtil.PrintDate(Planetarium.UT, true, true)); return;
                case "save": Save(rest(1)); return;
                // load breaks instead of returning, so the restored space centre's window is
                // shown.
                case "load": Load(rest(1)); break;
                case "quit": quit = true; return;
                default: throw new ArgumentException("unknown command; try help");
            }
            Show();
        }

        static ProtoVessel FindVessel(string name)
        {
            // The first vessel with exactly this name is returned; a later vessel sharing the name
            // can't be reached by name.
            return HighLogic.CurrentGame.flightState.protoVessels.FirstOrDefault(v => v.vesselName == name) ?? throw new ArgumentException("no vessel " + name);
        }

        static IEnumerable<Part> MenuParts()
        {
            if (HighLogic.LoadedSceneIsFlight) return FlightGlobals.ActiveVessel.parts;
            if (HighLogic.LoadedSceneIsEditor) return EditorLogic.fetch.ship.parts;
            throw new InvalidOperationException("part menus are shown in flight and in the editor");
        }

        static Part FindPart(string what)
        {
            var parts = MenuParts().ToList();
            // A number within range selects a part by its menu index; anything else, including an
            // out-of-range number, is looked up by part name.
            return int.TryParse(what, out int i) && i >= 0 && i < parts.Count ? parts[i]
                : parts.FirstOrDefault(p => p.partInfo.name == what) ?? throw new ArgumentException("no part " + what);
        }

        /// <summary>
        /// An event counts as shown when it is active and visible in the current scene, editor or
        /// flight.
        /// </summary>
        static bool Shown(BaseEvent e) { return e.active && (HighLogic.LoadedSceneIsEditor ? e.guiActiveEditor : e.guiActive); }

        static void Menu()
        {
            // The index printed matches FindPart's numbering, since both walk MenuParts in the
            // same order.
            int i = 0;
            foreach (Part p in MenuParts())
            {
                // Temperature is printed in Celsius, Kelvin minus 273.15, with each resource as
                // amount/max.
                Console.WriteLine("Part " + i++ + ": " + p.partInfo.title + " (" + p.partInfo.name + "), " + (p.temperature - 273.15).ToString("0.0", Inv) + " C"
                    + string.Concat(p.Resources.Select(r => ", " + r.resourceName + " " + r.amount.ToString("0.##", Inv) + "/" + r.maxAmount.ToString("0.##", Inv))));
                foreach (PartModule pm in p.Modules)
                {
                    foreach (BaseField f in pm.Fields.Where(f => HighLogic.LoadedSceneIsEditor ? f.guiActiveEditor : f.guiActive))
                        Console.WriteLine("    " + f.guiName + ": " + (f.toggle != null ? ((bool)f.GetValue() ? f.toggle.enabledText : f.toggle.disabledText) + "   (toggle)" : f.GetText() + f.guiUnits));
                    foreach (BaseEvent e in pm.Events.Where(Shown)) Console.WriteLine("    [event] " + e.guiName);
                }
            }
        }

        static void Launch(string[] w)
        {
            // w[1] is the name, w[2] the comma-separated parts and w[3] "landed", or anything else
            // for orbit. An orbit takes an altitude in km at w[4], and latitude and longitude
            // follow at w[4] when landed or w[5] for orbit. For example, "launch Sat a,b orbit 100
            // 10 20" gives altitude 100000, latitude 10 and longitude 20.
            if (w.Length < 4) throw new ArgumentException("launch NAME PART,PART,... landed|orbit ALT_KM [LAT LON]");
            bool landed = w[3] == "landed";
            int at = landed ? 4 : 5;
            CelestialBody home = Planetarium.fetch.Home;
            var pv = new ProtoVessel
            {
                vesselID = Guid.NewGuid(), persistentId = nextPersistentId++, vesselName = w[1], vesselType = VesselType.Ship,
                situation = landed ? Vessel.Situations.LANDED : Vessel.Situations.ORBITING, landed = landed,
                altitude = landed ? 0 : double.Parse(w[4], Inv) * 1000,
                latitude = w.Length > at ? double.Parse(w[at], Inv) : 0, longitude = w.Length > at + 1 ? double.Parse(w[at + 1], Inv) : 0,
            };
            // The orbit is circular about the home body, with its semi-major axis the body radius
            // plus altitude; a landed vessel gets exactly the radius.
            pv.orbitSnapShot = new OrbitSnapshot { ReferenceBodyIndex = home.flightGlobalsIndex, semiMajorAxis = home.Radius + pv.altitude };
            foreach (string name in w[2].Split(','))
            {
                AvailablePart ap = PartLoader.getPartInfoByName(name) ?? throw new ArgumentException("no part " + name);
                var pps = new ProtoPartSnapshot { partName = ap.name, partInfo = ap, persistentId = nextPersistentId++ };
                // Each part is snapshotted from its prefab, so a new vessel starts with cfg module
                // values and cfg resource amounts.
                Snapshot(ap.partPrefab, pps);
                pv.protoPartSnapshots.Add(pps);
            }
            HighLogic.CurrentGame.flightState.protoVessels.Add(pv);
            // In the editor the scene's vessel list is left as is; the next SwitchScene builds it
            // from the saved vessels anyway.
            if (HighLogic.LoadedScene != GameScenes.EDITOR) FlightGlobals.Vessels.Add(Unloaded(pv));
            Console.WriteLine("Launched " + pv.vesselName);
        }

        static void Editor(string[] w)
        {
            if (!HighLogic.LoadedSceneIsEditor) throw new InvalidOperationException("not in the editor");
            if (w.Length > 2 && w[1] == "add")
            {
                // Only parts the editor's part list currently shows can be added, so locked or
                // filtered parts are refused.
                AvailablePart ap = EditorPartList.Instance.Shown.FirstOrDefault(a => a.name == w[2]) ?? throw new ArgumentException("part " + w[2] + " is not in the part list");
                Part p = MakePart(ap);
                p.persistentId = nextPersistentId++;
                EditorLogic.fetch.ship.parts.Add(p);
                // A new part's modules start in the Editor state and join live. The ship-modified
                // event lets addons react before the frame and menu print.
                StartModules(p, StartState.Editor);
                GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
                Frame(1);
                Menu();
            }
            // Categories, their subcategories and the full part list print after every editor
            // command, including after an add.
            foreach (PartCategorizer.Category c in PartCategorizer.filters)
            {
                Console.WriteLine("Category " + c.displayName + " [" + (c.icon != null && c.icon.iconNormal != null ? c.icon.iconNormal.name : "no icon") + "]");
                foreach (PartCategorizer.Category sub in c.subcategories)
                    Console.WriteLine("  " + sub.displayName + ": " + string.Join(", ", EditorPartList.Instance.Shown.Where(sub.exclusionFilter).Select(a => a.name)));
            }
            Console.WriteLine("Part list: " + string.Join(", ", EditorPartList.Instance.Shown.Select(a => a.name)));
        }

        // ---- Saves -------------------------------------------------------------

        static void Save(string file)
        {
            // The scenario is saved and loaded parts are snapshotted without unloading them, so
            // the file holds the live state while the scene continues.
            SaveScenario();
            if (HighLogic.LoadedSceneIsFlight)
                foreach (Vessel v in FlightGlobals.Vessels.Where(v => v.loaded))
                    foreach (ProtoPartSnapshot pps in v.protoVessel.protoPartSnapshots) if (pps.partRef != null) Snapshot(pps.partRef, pps);
            var game = new ConfigNode("GAME");
            game.AddValue("Mode", HighLogic.CurrentGame.Mode.ToString());
            // The round-trip format lets each double read back exactly.
            game.AddValue("UT", Planetarium.UT.ToString("R", Inv));
            if (Funding.Instance != null) game.AddValue("funds", Funding.Instance.Funds.ToString("R", Inv));
            if (ResearchAndDevelopment.Instance != null)
            {
                game.AddValue("science", ResearchAndDevelopment.Instance.Science.ToString("R", Inv));
                // Only available techs are written; Load marks the same ids available in a fresh
                // tree.
                foreach (RDTech t in ResearchAndDevelopment.Instance.Techs.Values.Where(t => t.state == RDTech.State.Available)) game.AddValue("tech", t.techID);
            }
            // Each save stores a copy of the node.
            game.AddNode(scenarioNode.CreateCopy());
            ConfigNode fs = game.AddNode("FLIGHTSTATE");
            foreach (ProtoVessel pv in HighLogic.CurrentGame.flightState.protoVessels)
            {
                ConfigNode vn = fs.AddNode("VESSEL");
                // The "N" format writes the vessel id as 32 hex digits without hyphens, a form
                // Guid.Parse accepts on load.
                vn.AddValue("pid", pv.vesselID.ToString("N")); vn.AddValue("persistentId", pv.persistentId.ToString(Inv));
                vn.AddValue("name", pv.vesselName); vn.AddValue("type", pv.vesselType.ToString()); vn.AddValue("sit", pv.situation.ToString());
                vn.AddValue("lat", pv.latitude.ToString("R", Inv)); vn.AddValue("lon", pv.longitude.ToString("R", Inv)); vn.AddValue("alt", pv.altitude.ToString("R", Inv));
                ConfigNode on = vn.AddNode("ORBIT");
                on.AddValue("REF", pv.orbitSnapShot.ReferenceBodyIndex.ToString(Inv)); on.AddValue("SMA", pv.orbitSnapShot.semiMajorAxis.ToString("R", Inv));
                on.AddValue("PHASE", pv.orbitSnapShot.phaseAtEpoch.ToString("R", Inv));
                foreach (ProtoPartSnapshot pps in pv.protoPartSnapshots)
                {
                    ConfigNode pn = vn.AddNode("PART");
                    pn.AddValue("name", pps.partName); pn.AddValue("persistentId", pps.persistentId.ToString(Inv)); pn.AddValue("temp", pps.temperature.ToString("R", Inv));
                    // Module nodes are copied as Snapshot wrote them, including the name value
                    // Load reads back as the module name.
                    foreach (ProtoPartModuleSnapshot m in pps.modules) pn.AddNode(m.moduleValues.CreateCopy());
                    foreach (ProtoPartResourceSnapshot r in pps.resources)
                    {
                        ConfigNode rn = pn.AddNode("RESOURCE");
                        rn.AddValue("name", r.resourceName); rn.AddValue("amount", r.amount.ToString("R", Inv));
                        rn.AddValue("maxAmount", r.maxAmount.ToString("R", Inv)); rn.AddValue("flowState", r.flowState.ToString());
                    }
                }
            }
            game.Save(file);
            Console.WriteLine("Saved " + file);
        }

        static void Load(string file)
        {
            // A file whose root holds a GAME node is read from that node; otherwise the root
            // itself is treated as the game.
            ConfigNode root = ConfigNode.Load(file) ?? throw new FileNotFoundException(file);
            ConfigNode game = root.GetNode("GAME") ?? root;
            // The current scene ends before NewGame, so no part or behaviour of the old game stays
            // alive.
            EndScene();
            NewGame((Game.Modes)Enum.Parse(typeof(Game.Modes), game.GetValue("Mode")));
            Planetarium.UT = double.Parse(game.GetValue("UT"), Inv);
            // Funds are replaced only when the mode created Funding, that is in career; a missing
            // funds value gives 0.
            if (Funding.Instance != null) Funding.Instance = new Funding(double.Parse(game.GetValue("funds") ?? "0", Inv));
            if (ResearchAndDevelopment.Instance != null)
            {
                // The saved science is added to the new tree's balance, and tech ids missing from
                // the tree are ignored.
                ResearchAndDevelopment.Instance.AddScience(float.Parse(game.GetValue("science") ?? "0", Inv), TransactionReasons.None);
                foreach (string t in game.GetValues("tech")) if (ResearchAndDevelopment.Instance.Techs.ContainsKey(t)) ResearchAndDevelopment.Instance.Techs[t].state = RDTech.State.Available;
            }
            // A save without a SCENARIO node gives the scenario an empty node.
            scenarioNode = game.GetNode("SCENARIO") ?? new ConfigNode("SCENARIO");
            foreach (ConfigNode vn in game.GetNode("FLIGHTSTATE").GetNodes("VESSEL"))
            {
                ConfigNode on = vn.GetNode("ORBIT");
                var pv = new ProtoVessel
                {
                    vesselID = Guid.Parse(vn.GetValue("pid")), persistentId = uint.Parse(vn.GetValue("persistentId"), Inv), vesselName = vn.GetValue("name"),
                    vesselType = (VesselType)Enum.Parse(typeof(VesselType), vn.GetValue("type")), situation = (Vessel.Situations)Enum.Parse(typeof(Vessel.Situations), vn.GetValue("sit")),
                    latitude = double.Parse(vn.GetValue("lat"), Inv), longitude = double.Parse(vn.GetValue("lon"), Inv), altitude = double.Parse(vn.GetValue("alt"), Inv),
                    orbitSnapShot = new OrbitSnapshot { ReferenceBodyIndex = int.Parse(on.GetValue("REF"), Inv), semiMajorAxis = double.Parse(on.GetValue("SMA"), Inv), phaseAtEpoch = double.Parse(on.GetValue("PHASE"), Inv) },
                };
                // landed is derived from the situation instead of being stored.
                pv.landed = pv.situation == Vessel.Situations.LANDED;
                foreach (ConfigNode pn in vn.GetNodes("PART"))
                {
                    // partInfo stays null for a part name the loaded GameData doesn't know;
                    // LoadVessel looks the name up again.
                    var pps = new ProtoPartSnapshot { partName = pn.GetValue("name"), partInfo = PartLoader.getPartInfoByName(pn.GetValue("name")), persistentId = uint.Parse(pn.GetValue("persistentId"), Inv), temperature = double.Parse(pn.GetValue("temp"), Inv) };
                    foreach (ConfigNode mn in pn.GetNodes("MODULE")) pps.modules.Add(new ProtoPartModuleSnapshot { moduleName = mn.GetValue("name"), moduleValues = mn });
                    foreach (ConfigNode rn in pn.GetNodes("RESOURCE"))
                        pps.resources.Add(new ProtoPartResourceSnapshot { resourceName = rn.GetValue("name"), amount = double.Parse(rn.GetValue("amount"), Inv), maxAmount = double.Parse(rn.GetValue("maxAmount"), Inv), flowState = bool.Parse(rn.GetValue("flowState")) });
                    pv.protoPartSnapshots.Add(pps);
                }
                // The counter moves past the highest part id of this vessel, or past the vessel's
                // own id when it has no parts. Example: parts 1005 and 1007 make the next id at
                // least 1008.
                nextPersistentId = Math.Max(nextPersistentId, pv.protoPartSnapshots.Select(p => p.persistentId).DefaultIfEmpty(pv.persistentId).Max() + 1);
                HighLogic.CurrentGame.flightState.protoVessels.Add(pv);
            }
            scenario = null;
            // The scene is marked as loading, so the switch below leaves a non-editor scene and
            // sets up the space centre afresh.
            HighLogic.LoadedScene = GameScenes.LOADING;
            SwitchScene(GameScenes.SPACECENTER, null);
            Console.WriteLine("Loaded " + file);
        }
    }
}
