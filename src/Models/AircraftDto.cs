namespace DradeTo.App.Models;

/// <summary>
/// Fleet aircraft as returned by the API; Type may be a three-character code or an ICAO code, so
/// compare it as free text.
/// </summary>
public class AircraftDto
{
    public string? Id { get; set; }
    public string? Registration { get; set; }
    public string? Name { get; set; }
    public string? TypeId { get; set; }      // id del type master (nuovo modello)
    public string? Type { get; set; }        // codice a 3 caratteri (VMS) o ICAO
    public string? TypeName { get; set; }
    public int RangeNm { get; set; }
    public int CruiseTasKt { get; set; }     // velocità di crociera (kt TAS)
    public string? SimbriefType { get; set; }

    /// <summary>
    /// Without a Type only the registration is shown; a null registration yields an empty string,
    /// never null.
    /// </summary>
    public string Display =>
        string.IsNullOrWhiteSpace(Type) ? (Registration ?? "") : $"{Registration} · {Type}";

    /// <summary>
    /// The ComboBox shows ToString, so changing Display changes what users see in the picker.
    /// </summary>
    public override string ToString() => Display;   // serve al ComboBox
}

/// <summary>Voce del picker «From master», dal catalogo dei tipi.</summary>
public class AircraftTypeDto
{
    public string? Id { get; set; }
    public string? Icao { get; set; }
    public string? Iata { get; set; }
    public string? Name { get; set; }
    public string? SimbriefType { get; set; }
    public int MaxPax { get; set; }
    public int MaxCargoKg { get; set; }
    public int FuelCapacityKg { get; set; }
    public int CruiseTasKt { get; set; }
    public int RangeNm { get; set; }
    public int MtowKg { get; set; }
    public int MlwKg { get; set; }
    public int MzfwKg { get; set; }
    public int OewKg { get; set; }
    public bool IsCustom { get; set; }       // true = type VA (mostrato con ★)

    /// <summary>
    /// The ★ suffix is the only visual mark distinguishing custom types from catalogue ones.
    /// </summary>
    public string Display => IsCustom ? $"{Icao} · {Name} ★" : $"{Icao} · {Name}";
    public override string ToString() => Display;
}

/// <summary>POST /acars/fleet/aircraft/lookup-type — dati del tipo per pre-compilare il form.</summary>
public class AircraftTypeLookupDto
{
    /// <summary>
    /// When false the remaining fields keep their defaults (null and zero) and should not be used
    /// to pre-fill the form.
    /// </summary>
    public bool Found { get; set; }
    public string? Icao { get; set; }
    public string? Iata { get; set; }
    public string? Name { get; set; }
    public string? SimbriefType { get; set; }
    public string? Manufacturer { get; set; }
    public int MaxPax { get; set; }
    public int MaxCargoKg { get; set; }
    public int FuelCapacityKg { get; set; }
    public int CruiseTasKt { get; set; }
    public int RangeNm { get; set; }
}

/// <summary>POST …/fleet/aircraft — immatricolazione dal picker.</summary>
public class CreateAircraftRequest
{
    /// <summary>
    /// Defaults to empty strings so the body never serialises null for these required fields.
    /// </summary>
    public string Registration { get; set; } = "";
    public string TypeId { get; set; } = "";
}

public class SubfleetDto
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Type { get; set; }
    public string? SimbriefType { get; set; }
    public string? HubId { get; set; }
}
