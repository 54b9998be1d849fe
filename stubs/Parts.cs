// Stand-in for the game's parts and part modules: Part, PartModule with its KSPField/KSPEvent lists,
// resources, the part loader, the stock modules the mod reads (generators, solar panels, radiators,
// converters) and the editor's ship.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class KSPField : Attribute
{
    public bool isPersistant, guiActive, guiActiveEditor;
    public string guiName = "", guiUnits = "", guiFormat = "", groupName = "", groupDisplayName = "";
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool guiActive, guiActiveEditor, guiActiveUnfocused, externalToEVAOnly = true, active = true;
    public string guiName = "", groupName = "", groupDisplayName = "";
    public float unfocusedRange = 2f;
}

[Flags]
public enum UI_Scene { None = 0, Flight = 1, Editor = 2, All = 3 }

[AttributeUsage(AttributeTargets.Field)]
public class UI_Toggle : Attribute
{
    public string enabledText = "True", disabledText = "False";
    public UI_Scene scene = UI_Scene.All;
    public bool affectSymCounterparts = true;
}

public class BaseEvent
{
    public string name, guiName;
    public bool guiActive, guiActiveEditor, active;
    readonly Action action;
    public BaseEvent(string name, KSPEvent a, Action action)
    {
        this.name = name; guiName = a.guiName; guiActive = a.guiActive; guiActiveEditor = a.guiActiveEditor; active = a.active; this.action = action;
    }
    public void Invoke() { action(); }
}

public class BaseEventList : List<BaseEvent>
{
    public BaseEvent this[string name] { get { return Find(e => e.name == name); } }
}

public class BaseField
{
    public string name, guiName, guiUnits;
    public bool guiActive, guiActiveEditor, isPersistant;
    public UI_Toggle toggle;
    readonly FieldInfo field;
    readonly object host;
    public BaseField(FieldInfo f, KSPField a, object host)
    {
        field = f; this.host = host; name = f.Name; guiName = a.guiName; guiUnits = a.guiUnits;
        guiActive = a.guiActive; guiActiveEditor = a.guiActiveEditor; isPersistant = a.isPersistant;
        toggle = f.GetCustomAttribute<UI_Toggle>();
    }
    public object GetValue() { return field.GetValue(host); }
    public Type FieldType { get { return field.FieldType; } }

    /// <summary>Sets the field from its cfg text, by the field's type.</summary>
    public bool SetText(string text)
    {
        object v;
        var t = field.FieldType;
        var ci = CultureInfo.InvariantCulture;
        try
        {
            if (t == typeof(string)) v = text;
            else if (t == typeof(bool)) v = bool.Parse(text);
            else if (t == typeof(int)) v = int.Parse(text, ci);
            else if (t == typeof(uint)) v = uint.Parse(text, ci);
            else if (t == typeof(float)) v = float.Parse(text, ci);
            else if (t == typeof(double)) v = double.Parse(text, ci);
            else if (t.IsEnum) v = Enum.Parse(t, text);
            else return false;
        }
        catch (FormatException) { return false; }
        catch (ArgumentException) { return false; }
        field.SetValue(host, v);
        return true;
    }

    public string GetText() { var v = GetValue(); return Convert.ToString(v, CultureInfo.InvariantCulture) ?? ""; }
}

public class BaseFieldList : List<BaseField>
{
    public BaseField this[string name] { get { return Find(f => f.name == name); } }
}

[Flags]
public enum StartState { None = 0, PreLaunch = 1, Landed = 2, Splashed = 4, Flying = 8, SubOrbital = 16, Orbital = 32, Docked = 64, Editor = 128 }

public class PartModule : MonoBehaviour
{
    public Part part;
    public Vessel vessel { get { return part != null ? part.vessel : null; } }
    public string moduleName { get { return GetType().Name; } }
    public string ClassName { get { return GetType().Name; } }
    public bool isEnabled = true;

    BaseEventList events;
    BaseFieldList fields;

    public BaseEventList Events
    {
        get
        {
            if (events != null) return events;
            events = new BaseEventList();
            foreach (var m in GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var a = m.GetCustomAttribute<KSPEvent>();
                if (a == null) continue;
                var mi = m;
                events.Add(new BaseEvent(m.Name, a, () => mi.Invoke(this, null)));
            }
            return events;
        }
    }

    public BaseFieldList Fields
    {
        get
        {
            if (fields != null) return fields;
            fields = new BaseFieldList();
            foreach (var f in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var a = f.GetCustomAttribute<KSPField>();
                if (a != null) fields.Add(new BaseField(f, a, this));
            }
            return fields;
        }
    }

    public virtual void OnAwake() { }
    public virtual void OnStart(StartState state) { }
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
    public virtual string GetInfo() { return ""; }
    public virtual string GetModuleDisplayName() { return ClassName; }

    /// <summary>Applies a MODULE node's KSPField values, then OnLoad, as the game does.</summary>
    public void Load(ConfigNode node)
    {
        foreach (var v in node.values)
        {
            var f = Fields[v.name];
            if (f != null) f.SetText(v.value);
        }
        OnLoad(node);
    }

    /// <summary>Writes the persistent KSPFields, then OnSave.</summary>
    public void Save(ConfigNode node)
    {
        if (!node.HasValue("name")) node.AddValue("name", ClassName);
        foreach (var f in Fields) if (f.isPersistant) node.SetValue(f.name, f.GetText(), true);
        OnSave(node);
    }
}

public class PartModuleList : List<PartModule>
{
    public bool Contains<T>() where T : class { return GetModule<T>() != null; }
    public T GetModule<T>() where T : class { foreach (var m in this) if (m is T) return m as T; return null; }
    public T GetModule<T>(int index) where T : class
    {
        foreach (var m in this) if (m is T && index-- == 0) return m as T;
        return null;
    }
    public PartModule this[string className] { get { return Find(m => m.ClassName == className); } }
}

public class PartResource
{
    public string resourceName;
    public double amount, maxAmount;
    public bool flowState = true;
    public Part part;
}

public class PartResourceList : List<PartResource>
{
    public PartResource Get(string name) { return Find(r => r.resourceName == name); }
}

public static class PartResourceLibrary
{
    static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
    /// <summary>
    /// Ids here are handed out from 1000 upward in the order names are first asked for, and any
    /// name gets one whether or not such a resource exists; in the game a resource's id is its
    /// name's hash code, and only defined resources have one.
    /// </summary>
    public static readonly int ElectricityHashcode = Id("ElectricCharge");
    public static int Id(string name)
    {
        lock (ids) { int id; if (!ids.TryGetValue(name, out id)) { id = 1000 + ids.Count; ids[name] = id; } return id; }
    }
}

public class Part : MonoBehaviour
{
    public uint persistentId;
    public AvailablePart partInfo;
    public Vessel vessel;
    public PartModuleList Modules = new PartModuleList();
    public PartResourceList Resources = new PartResourceList();
    public double temperature = 288, skinTemperature = 288, maxTemp = 2000;
    public float mass;
    public double thermalMassModifier = 1.0, radiativeArea, emissiveConstant = 0.4;
    /// <summary>Heat queued by AddThermalFlux this step, in kW; the host's thermal step applies and clears it.</summary>
    public double thermalInternalFlux;

    public void AddThermalFlux(double kilowatts) { thermalInternalFlux += kilowatts; }

    /// <summary>
    /// Always returns an empty list because these parts have no model, whereas the game's Part
    /// searches its model hierarchy for components of that type.
    /// </summary>
    public List<T> FindModelComponents<T>() where T : Component { return new List<T>(); }

    /// <summary>
    /// Every flowable tank of the vessel counts as one pool for any resource, with no crossfeed or
    /// flow-mode rules, whereas the game decides which parts can supply or store by the resource's
    /// flow mode.
    /// </summary>
    IEnumerable<PartResource> Pool(int id)
    {
        var parts = vessel != null ? vessel.parts : new List<Part> { this };
        foreach (var p in parts) foreach (var r in p.Resources)
            if (r.flowState && PartResourceLibrary.Id(r.resourceName) == id) yield return r;
    }

    /// <summary>Takes (or, for a negative amount, stores) up to the amount from the vessel's flowable pool; returns what moved.</summary>
    public double RequestResource(int id, double amount)
    {
        double left = Math.Abs(amount);
        foreach (var r in Pool(id))
        {
            if (left <= 0) break;
            double take = amount >= 0 ? Math.Min(left, r.amount) : Math.Min(left, r.maxAmount - r.amount);
            r.amount += amount >= 0 ? -take : take;
            left -= take;
        }
        return (Math.Abs(amount) - left) * Math.Sign(amount);
    }

    /// <summary>
    /// The pulling argument is ignored; the totals come from the same whole-vessel pool.
    /// </summary>
    public void GetConnectedResourceTotals(int id, out double amount, out double maxAmount, bool pulling)
    {
        amount = 0; maxAmount = 0;
        foreach (var r in Pool(id)) { amount += r.amount; maxAmount += r.maxAmount; }
    }
}

public class AvailablePart
{
    public string name, title, description = "", manufacturer = "", TechRequired = "", category = "";
    public float cost;
    public Part partPrefab;
    public ConfigNode partConfig;
}

/// <summary>Holds the loaded parts; the host fills it from PART nodes.</summary>
public class PartLoader
{
    public static PartLoader Instance = new PartLoader();
    public List<AvailablePart> loadedParts = new List<AvailablePart>();
    public static List<AvailablePart> LoadedPartsList { get { return Instance.loadedParts; } }
    public static AvailablePart getPartInfoByName(string name) { return Instance.loadedParts.Find(p => p.name == name); }
}

public static class PartGeometryUtil
{
    /// <summary>No meshes here: a part's bounds are a box scaled from its mass.</summary>
    public static Bounds GetPartRendererBound(Part p)
    {
        float side = (float)Math.Max(0.5, Math.Pow(Math.Max(0.01, p.mass), 1.0 / 3.0) * 1.25);
        return new Bounds(new Vector3(0, 0, 0), new Vector3(side, side, side));
    }
}

public class ModuleResource { public string name; public double rate; }

public class ModuleResourceHandler { public List<ModuleResource> outputResources = new List<ModuleResource>(); }

public class ModuleGenerator : PartModule
{
    [KSPField] public bool isAlwaysActive;
    [KSPField(isPersistant = true)] public bool generatorIsActive;
    [KSPField] public float efficiency;
    public ModuleResourceHandler resHandler = new ModuleResourceHandler();

    public override void OnLoad(ConfigNode node)
    {
        foreach (var n in node.GetNodes("OUTPUT_RESOURCE"))
            resHandler.outputResources.Add(new ModuleResource { name = n.GetValue("name"), rate = double.Parse(n.GetValue("rate") ?? "0", CultureInfo.InvariantCulture) });
    }

    /// <summary>Stores its output in the vessel's pool each physics step while running.</summary>
    void FixedUpdate()
    {
        if (!isAlwaysActive && !generatorIsActive) return;
        foreach (var r in resHandler.outputResources) part.RequestResource(PartResourceLibrary.Id(r.name), -r.rate * TimeWarp.fixedDeltaTime);
    }
}

public class ModuleDeployablePart : PartModule
{
    public enum DeployState { RETRACTED, EXTENDED, RETRACTING, EXTENDING, BROKEN }
    [KSPField(isPersistant = true)] public DeployState deployState = DeployState.EXTENDED;
}

public class ModuleDeployableSolarPanel : ModuleDeployablePart
{
    [KSPField] public string resourceName = "ElectricCharge";
    [KSPField] public float chargeRate;
    [KSPField] public float efficiencyMult = 1f;

    /// <summary>Charges while extended; the stand-in keeps its panels in full sunlight.</summary>
    void FixedUpdate()
    {
        if (deployState == DeployState.EXTENDED) part.RequestResource(PartResourceLibrary.Id(resourceName), -chargeRate * efficiencyMult * TimeWarp.fixedDeltaTime);
    }
}

public class ModuleDeployableRadiator : ModuleDeployablePart { }

public class ModuleActiveRadiator : PartModule
{
    [KSPField(isPersistant = true)] public bool IsCooling;
    [KSPField] public double maxEnergyTransfer;
    [KSPEvent(guiActive = true, guiName = "Activate radiator")] public void Activate() { IsCooling = true; }
    [KSPEvent(guiActive = true, guiName = "Shutdown radiator")] public void Shutdown() { IsCooling = false; }

    /// <summary>While cooling (and extended, if deployable) draws up to maxEnergyTransfer watts from the vessel's warm parts.</summary>
    void FixedUpdate()
    {
        var d = part.Modules.GetModule<ModuleDeployableRadiator>();
        if (!IsCooling || part.vessel == null || (d != null && d.deployState != ModuleDeployablePart.DeployState.EXTENDED)) return;
        var warm = part.vessel.parts.FindAll(p => p != part && p.temperature > 300);
        foreach (var p in warm) p.AddThermalFlux(-maxEnergyTransfer / 1000.0 / warm.Count);
    }
}

public class ResourceRatio { public string ResourceName; public double Ratio; }

/// <summary>
/// Only its OUTPUT_RESOURCE list is loaded and nothing ever runs, so IsActivated has no effect
/// here; the game's converter turns inputs into outputs each step while activated.
/// </summary>
public class BaseConverter : PartModule
{
    [KSPField(isPersistant = true)] public bool IsActivated;
    public List<ResourceRatio> outputList = new List<ResourceRatio>();
    public override void OnLoad(ConfigNode node)
    {
        foreach (var n in node.GetNodes("OUTPUT_RESOURCE"))
            outputList.Add(new ResourceRatio { ResourceName = n.GetValue("ResourceName"), Ratio = double.Parse(n.GetValue("Ratio") ?? "0", CultureInfo.InvariantCulture) });
    }
}

public class ShipConstruct
{
    public string shipName = "";
    public List<Part> parts = new List<Part>();
}

public class EditorLogic
{
    public static EditorLogic fetch;
    public ShipConstruct ship = new ShipConstruct();
}
