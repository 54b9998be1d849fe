/*
 * Holds one possible link to a sighted controller: its scan, body, location, altitude and any
 * blocking reason.
 */
using UnityEngine;

namespace KSPAICorp
{
    public class PossibleConnection
    {
        public ControllerSighting sighting;
        public VesselScan scan;
        public string bodyName;
        public LocationCategory location;
        public double altitude;
        public string blockedReason;
    }
}
