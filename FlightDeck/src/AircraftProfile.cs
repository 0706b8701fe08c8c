namespace FlightDeck;

/// <summary>
/// Per-aircraft / per-subtype weight and performance limits used for
/// dispatch calculations (ZFW validation, beancounter fuel estimation,
/// dispatcher chat context).
///
/// Each catalogue row corresponds to one aircraft subtype
/// (i.e. one Fenix Q4XP variant: A319 CJ/CS, A319 Sharklets,
/// A320, A320 Sharklets, A321, A321 CJ, A321 XLR).
///
/// <para>
/// Two catalogue sources are supported:
/// </para>
/// <list type="bullet">
/// <item>
/// <description>
/// The flat <c>aircraft.json</c> shape — one row per subtype, fields
/// directly on the record (<see cref="Id"/>, <see cref="EmptyKg"/>,
/// <see cref="MaxZfwKg"/>, …). Used by the dispatcher prompt template
/// and existing UI cascade dropdowns.
/// </description>
/// </item>
/// <item>
/// <description>
/// The taxonomy <c>aircraft_configs.json</c> shape. One row per
/// subtype with the actual <c>maxZfw_kg</c> carried verbatim and
/// per-subtype <c>mtow_kg</c>. We parse those rows onto the same
/// <see cref="AircraftProfile"/> type so consumers can be source-
/// agnostic. The taxonomy fields are appended at the end of this
/// record with sensible defaults so existing serialised consumers
/// keep their behaviour.
/// </description>
/// </item>
/// </list>
///
/// <para>
/// Weights are in kilograms unless otherwise noted.
/// <c>MaxCruiseFeet</c> is our own analytic ceiling — used by both the
/// AI dispatcher and the cruise-altitude picker — not a typical
/// Airbus performance figure (hence the <c>Max</c> prefix, to avoid
/// readers mistaking it for the certified service ceiling).
/// </para>
/// </summary>
public sealed record AircraftProfile(
    string Id,
    string Aircraft,
    string Name,
    string Engine,
    bool Sharklets,
    int Seats,
    double EmptyKg,
    double MaxCargoKg,
    double MaxZfwKg,
    double MaxTowKg,
    double MaxLdwKg,
    double FuelCapacityKg,
    int CruiseKts,
    double CruiseBurnKgHour,
    double ReferenceCruiseKg,
    string Source,
    string FenixAircraftType = "")
{
    // ── Taxonomy extensions (populated from aircraft_configs.json) ──

    /// <summary>
    /// Airline / operator brand the catalogue row was sourced from
    /// (e.g. <c>"Lufthansa"</c>, <c>"Air France"</c>, <c>"United"</c>).
    /// Empty for the legacy <c>aircraft.json</c> shape, which carries
    /// no brand information.
    /// </summary>
    public string Brand { get; init; } = "";

    /// <summary>
    /// Family-level identifier shared across subtypes of the same
    /// model, mirroring the taxonomy key
    /// <c>Brand_Aircraft_Model_WingTipType_WakeCategory</c> with the
    /// trailing wake-turbulence token stripped (so
    /// <c>Lufthansa_Airbus_A321-200_Sharklets_M</c> and
    /// <c>Lufthansa_Airbus_A321-200_Sharklets_H</c> share the same
    /// ModelId). Empty for legacy rows.
    /// </summary>
    public string ModelId { get; init; } = "";

    /// <summary>
    /// Marketing / manufacturer name of the family model
    /// (e.g. <c>"A321-200"</c>, <c>"B77W"</c>, <c>"A320-NEO(L)"</c>).
    /// Different from <see cref="Aircraft"/>, which carries the
    /// family-erased label (<c>"Airbus.A321"</c>); a single model
    /// name can have multiple variants on the same airframe.
    /// Empty for legacy rows.
    /// </summary>
    public string ModelName { get; init; } = "";

    /// <summary>
    /// Engine / configuration variant suffix
    /// (e.g. <c>"-neo"</c>, <c>"-fwb"</c>, <c>"WL"</c>, <c>"XLR"</c>,
    /// <c>"BCF"</c>, <c>"ER"</c>). Empty when the model has no
    /// sub-variants in the source data.
    /// </summary>
    public string VariantName { get; init; } = "";

    /// <summary>
    /// Wing-tip modifier — distinct from <see cref="Sharklets"/> in
    /// that the taxonomy may include other tip types in future
    /// (e.g. winglets, raked tips). Currently <c>"Sharklets"</c> for
    /// every subtype where the source <c>Sharklets</c> flag is
    /// <c>true</c>; empty when that flag is <c>false</c>.
    /// </summary>
    public string Wingtip { get; init; } = "";

    /// <summary>
    /// FAA / ICAO wake-turbulence category — <c>S</c> (Super),
    /// <c>M</c> (Medium), <c>L</c> (Light), or <c>H</c> (Heavy).
    /// Drives separation-minima decisions in the dispatcher and in
    /// flight-planning tooling that consumes these profiles.
    /// Defaults to <c>"M"</c> for legacy rows where the source
    /// carried no explicit value (all members of the Fenix Q4XP
    /// family currently produced in these profiles are M).
    /// </summary>
    public string WakeCategory { get; init; } = "M";

    /// <summary>
    /// IATA aircraft-type code (e.g. <c>"319"</c>, <c>"320"</c>,
    /// <c>"321"</c>, <c>"333"</c>, <c>"738"</c>). Used to bridge
    /// between our codebase (which historically identifies aircraft by
    /// IATA code) and the Fenix-specific <see cref="FenixAircraftType"/>
    /// value. Empty for legacy rows.
    /// </summary>
    public string IataCode { get; init; } = "";

    /// <summary>
    /// <c>true</c> when the source taxonomy classified the subtype as
    /// a freighter / cargo variant (e.g. Lufthansa <c>BCF</c>,
    /// A321P2F-style codes). Lets the UI gate freighter-only flows
    /// (cargo loading, FLOW_BCF) without re-deriving the flag from
    /// the variant string on every call site. Defaults to
    /// <c>false</c>.
    /// </summary>
    public bool IsFreighter { get; init; } = false;

    /// <summary>
    /// Per-subtype analytic ceiling in feet — our own performance
    /// ceiling, <b>not</b> the certified service ceiling. Sourced
    /// from <c>maxCruiseFeet</c> in the taxonomy file when present,
    /// otherwise a typical default for the family. <c>41000</c> is
    /// the figure used for the Fenix Q4XP family in the taxonomy
    /// source data and the conservative default for any row that
    /// omits the field.
    /// </summary>
    public int MaxCruiseFeet { get; init; } = 41000;
}
