// Stand-in for the game's vessels, bodies and orbits: loaded Vessels, saved ProtoVessels with their part,
// module and resource snapshots, circular orbits and fixed body positions (the sun at the origin).
using System;
using System.Collections.Generic;
using UnityEngine;

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3d zero { get { return new Vector3d(0, 0, 0); } }
    public double magnitude { get { return Math.Sqrt(x * x + y * y + z * z); } }
    public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static Vector3d operator *(Vector3d a, double f) { return new Vector3d(a.x * f, a.y * f, a.z * f); }
    public static double Distance(Vector3d a, Vector3d b) { return (a - b).magnitude; }
}

public enum VesselType { Debris, SpaceObject, Unknown, Probe, Relay, Rover, Lander, Ship, Plane, Station, Base, EVA, Flag, DeployedScienceController, DeployedSciencePart, DroppedPart, DeployedGroundPart }

public class CelestialBodyScienceParams { public double spaceAltitudeThreshold = 250000; }

public class CelestialBody : MonoBehaviour
{
    public string bodyName = "";
    public string displayName = "";
    public double Radius;
    public double gravParameter;
    public int flightGlobalsIndex;
    public Vector3d position;
    public Orbit orbit;
    public bool atmosphere;
    public double atmosphereDepth;
    public CelestialBodyScienceParams scienceValues = new CelestialBodyScienceParams();

    /// <summary>A point at that latitude/longitude (degrees) and altitude above the surface.</summary>
    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt)
    {
        // The body never rotates here, so a latitude and longitude give the same point at every
        // time; in the game, surface points turn with the body.
        double r = Radius + alt, la = lat * Math.PI / 180, lo = lon * Math.PI / 180;
        return position + new Vector3d(r * Math.Cos(la) * Math.Cos(lo), r * Math.Sin(la), r * Math.Cos(la) * Math.Sin(lo));
    }
}

/// <summary>A circular orbit in the reference body's equatorial plane; the phase is the angle at epoch 0.</summary>
public class Orbit
{
    public CelestialBody referenceBody;
    public double semiMajorAxis;
    public double eccentricity;
    public double inclination;
    public double phaseAtEpoch;

    public double period { get { return referenceBody == null || referenceBody.gravParameter <= 0 ? double.PositiveInfinity : 2 * Math.PI * Math.Sqrt(Math.Pow(semiMajorAxis, 3) / referenceBody.gravParameter); } }

    public Vector3d getRelativePositionAtUT(double ut)
    {
        double a = phaseAtEpoch + (double.IsInfinity(period) ? 0 : 2 * Math.PI * ut / period);
        return new Vector3d(semiMajorAxis * Math.Cos(a), 0, semiMajorAxis * Math.Sin(a));
    }

    public Vector3d getTruePositionAtUT(double ut) { return (referenceBody != null ? referenceBody.position : Vector3d.zero) + getRelativePositionAtUT(ut); }
}

public class OrbitSnapshot
{
    public int ReferenceBodyIndex;
    public double semiMajorAxis, phaseAtEpoch;
    public Orbit Load()
    {
        var bodies = FlightGlobals.Bodies;
        return new Orbit { semiMajorAxis = semiMajorAxis, phaseAtEpoch = phaseAtEpoch, referenceBody = ReferenceBodyIndex >= 0 && ReferenceBodyIndex < bodies.Count ? bodies[ReferenceBodyIndex] : null };
    }
}

public class ProtoPartModuleSnapshot
{
    public string moduleName;
    public ConfigNode moduleValues;
    public PartModule moduleRef;
}

public class ProtoPartResourceSnapshot
{
    public string resourceName;
    public double amount, maxAmount;
    public bool flowState = true;
    public PartResource resourceRef;

    /// <summary>Nothing else holds the amounts here, so the snapshot fields are the saved values.</summary>
    public void UpdateConfigNodeAmounts() { }
}

public class ProtoPartSnapshot
{
    public string partName;
    public AvailablePart partInfo;
    public uint persistentId;
    public double temperature = 288;
    public List<ProtoPartModuleSnapshot> modules = new List<ProtoPartModuleSnapshot>();
    public List<ProtoPartResourceSnapshot> resources = new List<ProtoPartResourceSnapshot>();
    public Part partRef;
}

public class ProtoVessel
{
    public Guid vesselID;
    public uint persistentId;
    public string vesselName;
    public VesselType vesselType = VesselType.Ship;
    public Vessel.Situations situation;
    public OrbitSnapshot orbitSnapShot;
    public double latitude, longitude, altitude;
    public bool landed, splashed;
    public List<ProtoPartSnapshot> protoPartSnapshots = new List<ProtoPartSnapshot>();
    public Vessel vesselRef;
}

public class Vessel : MonoBehaviour
{
    public enum Situations { LANDED = 1, SPLASHED = 2, PRELAUNCH = 4, FLYING = 8, SUB_ORBITAL = 16, ORBITING = 32, ESCAPING = 64, DOCKED = 128 }

    public Guid id;
    public uint persistentId;
    public string vesselName;
    public VesselType vesselType;
    public Situations situation;
    public CelestialBody mainBody;
    public Orbit orbit;
    public bool loaded, packed;
    public double latitude, longitude, altitude;
    public List<Part> parts = new List<Part>();
    public ProtoVessel protoVessel;

    public bool Landed { get { return situation == Situations.LANDED || situation == Situations.PRELAUNCH; } }
    public bool Splashed { get { return situation == Situations.SPLASHED; } }
    public bool LandedOrSplashed { get { return Landed || Splashed; } }
    public string GetDisplayName() { return vesselName; }

    public Vector3d GetWorldPos3D()
    {
        if (mainBody == null) return Vector3d.zero;
        if (LandedOrSplashed || orbit == null) return mainBody.GetWorldSurfacePosition(latitude, longitude, altitude);
        return orbit.getTruePositionAtUT(Planetarium.GetUniversalTime());
    }
}

public static class FlightGlobals
{
    public static bool ready;
    public static List<Vessel> Vessels = new List<Vessel>();
    public static List<CelestialBody> Bodies = new List<CelestialBody>();
    public static Vessel ActiveVessel;
    public static CelestialBody GetHomeBody() { return Planetarium.fetch != null ? Planetarium.fetch.Home : null; }
}
