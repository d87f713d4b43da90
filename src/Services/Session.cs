/*
 * Holds process-wide login state in static properties: the token, the /me response and the active
 * tenant, plus flight data handed between pages. Role gates are read from the loaded membership,
 * so they all report false until Me is set. SignOut clears most of this state and resets the token
 * and tenant on the shared ApiClient.
 */
using System.Collections.Generic;
using DradeTo.App.Models;

namespace DradeTo.App.Services
{
    /// <summary>Prozess-Session: JWT + lazy geladenes /me (Rolle/Route-Gates)
    /// + Cross-Page-Akten.</summary>
    public static class Session
    {
        public static string? Token { get; set; }
        public static MeResponse? Me { get; set; }

        /// <summary>Aktives Tenant-Kürzel → X-Tenant-Header.
        /// Leer = Default.</summary>
        public static string? CurrentTenantId { get; set; }

        /// <summary>
        /// Role is null when Me or its membership is missing; the gate comparisons are exact and
        /// case-sensitive, so only the lower-case role names match.
        /// </summary>
        public static string? Role => Me?.Membership?.Role;
        public static bool IsAdmin => Role == "admin";
        // Route-Gates exakt wie web (api/me.py): fleet-Writes → admin|fleet,
        // dispatch → admin|dispatch, Freigabe → admin|fleet|dispatch.
        public static bool CanFleet => Role == "admin" || Role == "fleet";
        public static bool CanDispatch => Role == "admin" || Role == "dispatch";
        public static bool CanReview => Role == "admin" || Role == "fleet" || Role == "dispatch";

        /// <summary>Aufbau-Akte: ausgewählte Flugnr + Route aus dem Wochenplan.</summary>
        public static PendingFlight? Pending { get; set; }
        /// <summary>Laufender Slot: Aircraft aus v1/flights.</summary>
        public static ActiveFlight? ActiveFlight { get; set; }

        public static string? PendingPilotId { get; set; }
        public static string? PendingPilotNo { get; set; }

        public static void SignOut()
        {
            // Clearing Me also turns every role gate false at once.
            Token = null; Me = null; Pending = null; ActiveFlight = null; CurrentTenantId = null;
            // Api is a single static instance, so sign-out resets its token and tenant instead of
            // creating a new client.
            Api.SetToken(null); Api.SetTenant(null);
            TokenStore.Clear(); // Auto-Login-Token weg
        }

        /// <summary>
        /// Created once for the process and never replaced, because the property has only a getter.
        /// </summary>
        public static ApiClient Api { get; } = new ApiClient();
    }

    /// <summary>
    /// Flight chosen from the weekly plan before an aircraft is picked; Dep and Arr default to
    /// empty strings, so readers need no null check for them.
    /// </summary>
    public class PendingFlight
    {
        public string? FlightNo { get; set; }
        public string? Route { get; set; }
        public string Dep { get; set; } = "";
        public string Arr { get; set; } = "";
        /// <summary>Erlaubte Aircraft-IDs;
        /// null = alle Tenant-Maschinen erlaubt.</summary>
        public List<string>? AllowedAircraftIds { get; set; }
    }

    /// <summary>
    /// Data for the running slot; the nullable fields tell a value that was not given apart from
    /// zero or an empty string.
    /// </summary>
    public class ActiveFlight
    {
        public string? AircraftId { get; set; }
        public string? AircraftDisplay { get; set; }
        public string Dep { get; set; } = "";
        public string Arr { get; set; } = "";
        public string? DepName { get; set; }
        public string? ArrName { get; set; }
        /// <summary>
        /// Coordinates are nullable for each end separately, so a departure may have a position
        /// while the arrival has none.
        /// </summary>
        public double? DepLat { get; set; }
        public double? DepLon { get; set; }
        public double? ArrLat { get; set; }
        public double? ArrLon { get; set; }
        public string? FlightNo { get; set; }
        public string? Callsign { get; set; }
        public string? Route { get; set; }
        public string? DepTime { get; set; }        // ISO-dep_time
        public string? SimbriefType { get; set; }
        public string? AircraftIcao { get; set; }   // Export-Type-Rule falls Query-Type leer
        public double? RouteNm { get; set; }        // FPL-Distanz rein
        public int? PlannedBlockFuel { get; set; }  // PIREP-Prefill (Refuel leer)
        public int? PlannedZfw { get; set; }
        public int? PlannedCruiseAlt { get; set; }
        // SimBrief-Verteilung (web-Parität).
        public int? PlannedPax { get; set; }
        public int? PlannedBag { get; set; }
        public int? PlannedCargo { get; set; }        // = cargo
        public int? PlannedCi { get; set; }           // = ci (Cost Index)
        public int? PlannedFinalRes { get; set; }     // = fres
        public string? PlannedDepTime { get; set; }   // = sched_out (ISO aus SimBrief)
    }
}
