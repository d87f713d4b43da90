/*
 * Holds per-flight state as plain data with no behaviour: identifying and timing strings, flight
 * statistics, phase-reached flags, rule counters with matching flags, and replay track and events.
 * Every member has a public setter, so whatever creates or restores an instance fills it field by
 * field.
 */
using System.Collections.Generic;
using DradeTo.App.Models;

namespace DradeTo.App.Views
{
    public class FlightStateSnapshot
    {
        public string BookingKey { get; set; } = "";
        /// <summary>
        /// Times are plain strings that default to empty, so no format is checked or parsed here
        /// and readers must agree on one.
        /// </summary>
        public string SavedAtUtc { get; set; } = "";
        public string FlightStartUtc { get; set; } = "";

        // Entry-stats
        public double StartFuel { get; set; }
        public double GroundMaxFuel { get; set; }
        public double LandingRate { get; set; }
        public int AirborneSamples { get; set; }
        public double AirborneSimSec { get; set; }
        public bool WasAirborne { get; set; }
        public double MaxAltMsl { get; set; }
        public bool Landed { get; set; }
        public bool HardLanding { get; set; }
        public double LandAlt { get; set; }
        public int TeleportCount { get; set; }
        public int AccelCount { get; set; }
        public double AccelRealSec { get; set; }
        public int OverspeedCount { get; set; }
        public int PauseCount { get; set; }
        public double FlownNm { get; set; }
        public int MaxStep { get; set; }
        public double RouteNm { get; set; }

        // Phase-flags
        public bool LoggedConnect { get; set; }
        public bool LoggedTaxiOut { get; set; }
        public bool LoggedTakeoff { get; set; }
        public bool LoggedCruise { get; set; }
        public bool LoggedTod { get; set; }
        public bool LoggedApproach { get; set; }
        public bool LoggedLanding { get; set; }
        public bool LoggedTaxiIn { get; set; }
        public bool LoggedArrived { get; set; }
        public bool Passed10kUp { get; set; }
        public bool Passed10kDown { get; set; }

        // SOP-Flags + Zähler
        public int GearViol { get; set; }
        public int LightViol { get; set; }
        public int StrobeViol { get; set; }
        public int BeaconViol { get; set; }
        public int BrakeViol { get; set; }
        public bool LogGear { get; set; }
        public bool LogLight { get; set; }
        public bool LogStrobe { get; set; }
        public bool LogBeacon { get; set; }
        public bool LogBrake { get; set; }

        // Replay
        public List<TrackPoint> Track { get; set; } = new();
        public List<EventDto> Events { get; set; } = new();
    }
}
