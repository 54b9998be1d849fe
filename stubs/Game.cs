// Stand-in for the game's global types that the mod calls: attributes, scenes, game and career state,
// events, the clock, the config/texture database, settings and small utilities.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly = -2, EveryScene = -1, MainMenu = 2, Settings = 3, Credits = 4, SpaceCentre = 5, EditorAny = 6, Flight = 7, TrackingStation = 8, PSystemSpawn = 9, AllGameScenes = 10, FlightAndEditor = 11, FlightAndKSC = 12, FlightEditorAndKSC = 13 }
    public Startup startup;
    public bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

[Flags]
public enum ScenarioCreationOptions { None = 0, AddToNewSandboxGames = 2, AddToNewScienceSandboxGames = 8, AddToNewCareerGames = 32, AddToAllGames = 42, AddToExistingGames = 84 }

[AttributeUsage(AttributeTargets.Class)]
public class KSPScenario : Attribute
{
    public ScenarioCreationOptions createOptions;
    public GameScenes[] tgtScenes;
    public KSPScenario(ScenarioCreationOptions createOptions, params GameScenes[] tgtScenes) { this.createOptions = createOptions; this.tgtScenes = tgtScenes; }
}

public enum GameScenes { LOADING, LOADINGBUFFER, MAINMENU, SETTINGS, CREDITS, SPACECENTER, EDITOR, FLIGHT, TRACKSTATION, PSYSTEM, MISSIONBUILDER }

public class ScenarioModule : MonoBehaviour
{
    public virtual void OnAwake() { }
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
    void Awake() { OnAwake(); }
}

public class Game
{
    public enum Modes { SANDBOX, CAREER, SCENARIOS, SCENARIOS_EDITABLE, SCIENCE_SANDBOX, MISSION, MISSION_BUILDER }
    public Modes Mode = Modes.CAREER;
    public string Title = "";
    public FlightState flightState = new FlightState();
}

public class FlightState
{
    public List<ProtoVessel> protoVessels = new List<ProtoVessel>();
    public double universalTime;
}

public static class HighLogic
{
    public static Game CurrentGame;
    public static GameScenes LoadedScene = GameScenes.MAINMENU;
    public static bool LoadedSceneIsFlight { get { return LoadedScene == GameScenes.FLIGHT; } }
    public static bool LoadedSceneIsEditor { get { return LoadedScene == GameScenes.EDITOR; } }
    public static bool LoadedSceneIsGame { get { return LoadedScene >= GameScenes.SPACECENTER; } }
    public static GUISkin Skin = new GUISkin();
}

/// <summary>The game clock; the host advances it.</summary>
public class Planetarium
{
    public static Planetarium fetch;
    public static double UT;
    public CelestialBody Sun;
    public CelestialBody Home;
    public static double GetUniversalTime() { return UT; }
}

public enum TransactionReasons { None = 0, Any = 1 }

/// <summary>The career's funds.</summary>
public class Funding
{
    public static Funding Instance;
    double funds;
    public double Funds { get { return funds; } }
    public Funding(double start) { funds = start; }
    /// <summary>
    /// Only the balance changes here; the reason is ignored. The game's Funding also fires its
    /// funds-changed event.
    /// </summary>
    public void AddFunds(double value, TransactionReasons reason) { funds += value; }
}

public class RDTech
{
    public enum State { Unavailable, Available }
    public string techID, title;
    public float scienceCost;
    public State state;
    public List<string> parents = new List<string>();
}

/// <summary>The career's science and tech tree.</summary>
public class ResearchAndDevelopment
{
    public static ResearchAndDevelopment Instance;
    float science;
    public float Science { get { return science; } }
    public readonly Dictionary<string, RDTech> Techs = new Dictionary<string, RDTech>();

    /// <summary>
    /// Only the total changes here; the reason is ignored. The game also fires its science-changed
    /// event.
    /// </summary>
    public void AddScience(float value, TransactionReasons reason) { science += value; }

    public static RDTech.State GetTechnologyState(string techId)
    {
        RDTech t;
        return Instance != null && techId != null && Instance.Techs.TryGetValue(techId, out t) ? t.state : RDTech.State.Unavailable;
    }

    /// <summary>Researches a node for its cost when its parents are researched; returns why not otherwise.</summary>
    public string Research(string techId)
    {
        RDTech t;
        if (!Techs.TryGetValue(techId, out t)) return "no such tech node";
        if (t.state == RDTech.State.Available) return "already researched";
        foreach (var p in t.parents) if (GetTechnologyState(p) != RDTech.State.Available) return "needs " + p + " first";
        if (science < t.scienceCost) return "needs " + t.scienceCost + " science";
        science -= t.scienceCost;
        t.state = RDTech.State.Available;
        return null;
    }

    /// <summary>
    /// Always true in this stub. The game answers from which part models the career has bought.
    /// </summary>
    public static bool PartModelPurchased(AvailablePart ap) { return true; }
}

public class EventVoid
{
    readonly List<Action> handlers = new List<Action>();
    public void Add(Action a) { handlers.Add(a); }
    public void Remove(Action a) { handlers.Remove(a); }
    public void Fire() { foreach (var h in handlers.ToArray()) h(); }
    public int Count { get { return handlers.Count; } }
}

public class EventData<T>
{
    readonly List<Action<T>> handlers = new List<Action<T>>();
    public void Add(Action<T> a) { handlers.Add(a); }
    public void Remove(Action<T> a) { handlers.Remove(a); }
    public void Fire(T v) { foreach (var h in handlers.ToArray()) h(v); }
    public int Count { get { return handlers.Count; } }
}

public class EventData<T, U>
{
    readonly List<Action<T, U>> handlers = new List<Action<T, U>>();
    public void Add(Action<T, U> a) { handlers.Add(a); }
    public void Remove(Action<T, U> a) { handlers.Remove(a); }
    public void Fire(T v, U w) { foreach (var h in handlers.ToArray()) h(v, w); }
    public int Count { get { return handlers.Count; } }
}

public static class GameEvents
{
    public static EventData<ProtoVessel, bool> onVesselRecovered = new EventData<ProtoVessel, bool>();
    public static EventVoid onGUIEditorToolbarReady = new EventVoid();
    public static EventVoid onHideUI = new EventVoid();
    public static EventVoid onShowUI = new EventVoid();
    public static EventData<ShipConstruct> onEditorShipModified = new EventData<ShipConstruct>();
    public static EventData<Vessel> onVesselPartCountChanged = new EventData<Vessel>();
    public static EventData<Vessel> onVesselWasModified = new EventData<Vessel>();
}

/// <summary>Holds the config nodes and texture names loaded from GameData folders.</summary>
public class GameDatabase
{
    public class TextureInfo
    {
        public string name;
        public bool isNormalMap;
        public Texture2D texture;
    }

    public static GameDatabase Instance = new GameDatabase();
    public readonly List<ConfigNode> root = new List<ConfigNode>();
    public List<TextureInfo> databaseTexture = new List<TextureInfo>();

    /// <summary>Loads every .cfg's top-level nodes and every texture file's name (path without extension) under a GameData folder.</summary>
    public void Load(string gameData)
    {
        foreach (var f in Directory.GetFiles(gameData, "*.*", SearchOption.AllDirectories))
        {
            string rel = f.Substring(gameData.Length).TrimStart('/', '\\').Replace('\\', '/');
            string ext = Path.GetExtension(f).ToLowerInvariant();
            if (ext == ".cfg")
            {
                var parsed = ConfigNode.Parse(File.ReadAllText(f));
                foreach (var n in parsed.nodes) { n.SourceFile = rel; root.Add(n); }
            }
            else if (ext == ".png" || ext == ".dds" || ext == ".tga" || ext == ".jpg")
            {
                string url = rel.Substring(0, rel.Length - ext.Length);
                // Only the name is recorded. Each texture is an empty Texture2D and isNormalMap
                // stays false, so GetTexture with asNormalMap true finds nothing. The game loads
                // the image data from the file.
                databaseTexture.Add(new TextureInfo { name = url, texture = new Texture2D { name = url } });
            }
        }
    }

    public ConfigNode[] GetConfigNodes(string type) { return root.FindAll(n => n.name == type).ToArray(); }

    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        var ti = databaseTexture.Find(t => t.name == url && t.isNormalMap == asNormalMap);
        return ti != null ? ti.texture : null;
    }
}

public static class GameSettings
{
    public static bool KERBIN_TIME = true;
}

public static class CheatOptions
{
    public static bool InfiniteElectricity;
}

public static class PhysicsGlobals
{
    public static double StandardSpecificHeatCapacity = 800.0;
}

public static class TimeWarp
{
    public static float fixedDeltaTime = 0.02f;
    public static float CurrentRate = 1f;
}

public static class KSPUtil
{
    /// <summary>"Year Y, Day D - H:MM:SS" (short 6-hour days and 426-day years when that setting is on).</summary>
    public static string PrintDate(double ut, bool includeTime, bool includeSeconds = false)
    {
        int dayLen = GameSettings.KERBIN_TIME ? 6 * 3600 : 24 * 3600;
        int yearLen = GameSettings.KERBIN_TIME ? 426 * dayLen : 365 * dayLen;
        long t = (long)Math.Floor(Math.Max(0, ut));
        long year = t / yearLen + 1, day = (t % yearLen) / dayLen + 1, rest = t % dayLen;
        string s = "Year " + year + ", Day " + day;
        if (includeTime) s += " - " + (rest / 3600) + ":" + (rest / 60 % 60).ToString("00") + (includeSeconds ? ":" + (rest % 60).ToString("00") : "");
        return s;
    }
}

public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER, UPPER_RIGHT, LOWER_CENTER }

/// <summary>Screen messages go to Posted, which the host prints.</summary>
public static class ScreenMessages
{
    public static Action<string> Posted = s => Console.WriteLine("[SCREEN] " + s);
    /// <summary>
    /// Both overloads return null here, where the game returns the ScreenMessage it shows. Style
    /// and duration are ignored.
    /// </summary>
    public static object PostScreenMessage(string message, float duration, ScreenMessageStyle style) { Posted(message); return null; }
    public static object PostScreenMessage(string message) { Posted(message); return null; }
}

[Flags]
public enum ControlTypes : ulong
{
    None = 0, PITCH = 1, ROLL = 2, YAW = 4, THROTTLE = 8, STAGING = 16, SAS = 32, RCS = 64,
    ALL_SHIP_CONTROLS = 127, MAIN_MENU = 1 << 8, TIMEWARP = 1 << 9, CAMERACONTROLS = 1 << 10, MAIN_CAMERA_CONTROLS = 1 << 11,
    CAMERACONTROLTOGGLE = 1 << 12, VESSEL_SWITCHING = 1 << 13, MANEUVER = 1 << 14, ACTIONS_ALL = 1 << 15, WARPEFFECTS = 1 << 16,
    EVA_INPUT = 1 << 17, EDITOR_POD_PICK = 1 << 18
}

public static class InputLockManager
{
    public static readonly Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();
    public static void SetControlLock(ControlTypes types, string id) { lockStack[id] = types; }
    public static void RemoveControlLock(string id) { lockStack.Remove(id); }
}

public static class StringExtensions
{
    /// <summary>Drops the gender suffix ("Home^N" gives "Home").</summary>
    public static string LocalizeRemoveGender(this string s)
    {
        if (s == null) return null;
        int i = s.IndexOf('^');
        return i >= 0 ? s.Substring(0, i) : s;
    }
}
