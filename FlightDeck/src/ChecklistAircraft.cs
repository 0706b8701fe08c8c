/*
 * Maps a free-form simulator aircraft title to a checklist aircraft model and, where it can, to
 * the add-on developer. Identify normalizes the title into uppercase tokens and splits developer
 * prefixes that are glued to a model code. It then picks a developer from an ordered cascade of
 * token tests. Finally it takes the first entry of a precomputed alias table whose alias appears
 * in the title as whole tokens. That table is built once from the model list, with every alias
 * passed through the same Normalize step and ordered so longer, more specific aliases are tried
 * first and the broad Boeing family entries last.
 */
namespace FlightDeck;

/// <summary>
/// Developer defaults to empty, and an empty developer is what Key and DisplayName test to leave
/// the plain Id and Name unchanged.
/// </summary>
public sealed record ChecklistAircraft(string Id, string Name, string Icao, string Developer = "")
{
    /// <summary>
    /// Id "a320" with Developer "Fenix" gives "a320-Fenix", so the same model from different
    /// developers gets distinct keys. With no developer the Key is just the Id.
    /// </summary>
    public string Key => Developer.Length == 0 ? Id : $"{Id}-{Developer}";
    /// <summary>
    /// Follows the same empty-developer rule, e.g. "Fenix · Airbus A320".
    /// </summary>
    public string DisplayName => Developer.Length == 0 ? Name : $"{Developer} · {Name}";
}

public static class ChecklistAircraftCatalog
{
    /// <summary>
    /// Pairs a model with its search aliases; each ICAO code in a " / " list also becomes an alias,
    /// e.g. "A338 / A339" adds "A338" and "A339". The seven listed ids share one ICAO code with a
    /// sibling, so their codes are left out, leaving the shared code to the combined entry such as
    /// "crj7" or "c525-family".
    /// </summary>
    private static (ChecklistAircraft Model, string[] Aliases) Model(string id, string name, string icao, params string[] aliases) =>
        (new ChecklistAircraft(id, name, icao), aliases
            .Concat(id is "crj550" or "crj700" or "b77f" or "b77l" or "citationm2" or "c525" or "a359ulr" ? [] : icao.Split(" / ", StringSplitOptions.RemoveEmptyEntries))
            .Distinct()
            .ToArray());

    /// <summary>
    /// Uppercases the text, turns every run of characters outside A-Z and 0-9 into one space, and
    /// trims, so "A320-251N" becomes "A320 251N". Non-ASCII letters also become separators. Titles
    /// and aliases both pass through here, so they are compared in the same token form.
    /// </summary>
    internal static string Normalize(string title) =>
        System.Text.RegularExpressions.Regex
            .Replace(title.ToUpperInvariant(), "[^A-Z0-9]+", " ")
            .Trim();

    /// <summary>
    /// Matches only on whole-token boundaries by padding both strings with spaces: "A320" is found
    /// in "FNX A320 231" but not in "A320NEO". Both arguments are expected to be normalized
    /// already.
    /// </summary>
    private static bool Has(string title, string alias) => $" {title} ".Contains($" {alias} ", StringComparison.Ordinal);

    /// <summary>
    /// Entry order matters: when two matching aliases have the same normalized length, the alias
    /// from the earlier entry wins, because the sort that builds Aliases is stable. For example,
    /// "CRJ 550" and "CRJ 700" are both seven characters, so crj550 is tried first.
    /// </summary>
    private static readonly (ChecklistAircraft Model, string[] Aliases)[] Models =
    [
        Model("a220", "Airbus A220", "BCS1 / BCS3", "A220", "CS100", "CS300"),
        Model("a300", "Airbus A300", "A306", "A300"),
        Model("a310", "Airbus A310", "A310", "A310"),
        Model("a318", "Airbus A318", "A318", "A318"),
        Model("a319", "Airbus A319", "A319", "A319"),
        Model("a320neo", "Airbus A320neo", "A20N", "A320 NEO", "A320NEO", "A32NX", "A320 251N"),
        Model("a321neo", "Airbus A321neo / LR / XLR", "A21N", "A321 NEO", "A321NEO", "A321 LR", "A321LR", "A321 XLR", "A321XLR"),
        Model("a320", "Airbus A320", "A320", "A320"),
        Model("a321", "Airbus A321", "A321", "A321"),
        Model("a330neo", "Airbus A330neo", "A338 / A339", "A330 NEO", "A330NEO", "A330 800", "A330 900", "A330 900NEO"),
        Model("a330", "Airbus A330ceo", "A332 / A333", "A330", "A330 200", "A330 300"),
        Model("a340200", "Airbus A340-200", "A342", "A340 200"),
        Model("a340300", "Airbus A340-300", "A343", "A340 300"),
        Model("a340500", "Airbus A340-500", "A345", "A340 500"),
        Model("a340600", "Airbus A340-600", "A346", "A340 600"),
        Model("a340", "Airbus A340", "", "A340"),
        Model("a359ulr", "Airbus A350-900 ULR", "A359", "A350 900 ULR", "A359 ULR"),
        Model("a359", "Airbus A350-900", "A359", "A350 900"),
        Model("a35k", "Airbus A350-1000", "A35K", "A350 1000"),
        Model("a350", "Airbus A350", "A359 / A35K", "A350"),
        Model("a380", "Airbus A380-800", "A388", "A380", "A380X"),
        Model("b737classic", "Boeing 737 Classic", "B733 / B734 / B735", "737 CLASSIC", "737 300", "737 400", "737 500"),
        Model("b736", "Boeing 737-600", "B736", "737 600", "B737 600"),
        Model("b737", "Boeing 737-700", "B737", "737 700", "B737 700"),
        Model("b738", "Boeing 737-800", "B738", "737 800", "B737 800"),
        Model("b739", "Boeing 737-900 / ER", "B739", "737 900", "737 900ER", "B737 900", "B737 900ER"),
        Model("b737max", "Boeing 737 MAX", "B37M / B38M / B39M / B3XM", "737 MAX", "B737 MAX", "737 8 MAX", "737 9 MAX", "737MAX", "MAX8"),
        Model("b737family", "Boeing 737", "", "BOEING 737", "PMDG 737"),
        Model("b747", "Boeing 747", "B741 / B742 / B743 / B744 / B748", "BOEING 747", "747 400", "747 8", "747 8I", "747 8F"),
        Model("b757", "Boeing 757", "B752 / B753", "BOEING 757", "757 200", "757 300"),
        Model("b767", "Boeing 767", "B762 / B763 / B764", "BOEING 767", "767 200", "767 300", "767 400"),
        Model("b77f", "Boeing 777F", "B77L", "777F", "777 F", "777 FREIGHTER"),
        Model("b77l", "Boeing 777-200LR", "B77L", "777 200LR", "B777 200LR"),
        Model("b77l-family", "Boeing 777-200LR / 777F", "B77L", "B77L"),
        Model("b772", "Boeing 777-200 / ER", "B772", "777 200", "777 200ER", "B777 200ER"),
        Model("b77w", "Boeing 777-300ER", "B77W", "777 300ER", "B777 300ER"),
        Model("b773", "Boeing 777-300", "B773", "777 300"),
        Model("b777", "Boeing 777", "", "BOEING 777", "PMDG 777"),
        Model("b788", "Boeing 787-8", "B788", "787 8", "B787 8"),
        Model("b789", "Boeing 787-9", "B789", "787 9", "B787 9"),
        Model("b78x", "Boeing 787-10", "B78X", "787 10", "B787 10"),
        Model("b787", "Boeing 787", "", "BOEING 787"),
        Model("e170", "Embraer E170", "E170", "E 170", "EMBRAER 170"),
        Model("e175", "Embraer E175", "E75L / E75S", "E175", "E 175", "EMBRAER 175"),
        Model("e190", "Embraer E190", "E190", "E 190", "EMBRAER 190"),
        Model("e195", "Embraer E195", "E195", "E 195", "EMBRAER 195"),
        Model("e2", "Embraer E-Jets E2", "E290 / E295", "E190 E2", "E195 E2", "E JETS E2"),
        Model("crj550", "Bombardier CRJ-550", "CRJ7", "CRJ 550", "CRJ550"),
        Model("crj700", "Bombardier CRJ-700", "CRJ7", "CRJ 700", "CRJ700"),
        Model("crj7", "Bombardier CRJ-550 / 700", "CRJ7", "CRJ7"),
        Model("crj900", "Bombardier CRJ-900", "CRJ9", "CRJ 900", "CRJ900"),
        Model("crj1000", "Bombardier CRJ-1000", "CRJX", "CRJ 1000", "CRJ1000"),
        Model("atr42", "ATR 42", "AT42", "ATR 42", "ATR42"),
        Model("atr72", "ATR 72", "AT72", "ATR 72", "ATR72"),
        Model("dash8", "Dash 8 Q400", "DH8D", "DASH 8 Q400", "DASH8 Q400", "Q400"),
        Model("md80", "McDonnell Douglas MD-80", "MD81 / MD82 / MD83 / MD87 / MD88", "MD 80", "MD80", "MD 82", "MD 83"),
        Model("md11", "McDonnell Douglas MD-11", "MD11", "MD 11"),
        Model("c510", "Cessna Citation Mustang", "C510", "CITATION MUSTANG", "CESSNA 510"),
        Model("citationm2", "Cessna Citation M2", "C525", "CITATION M2"),
        Model("c525", "Cessna CitationJet / CJ1", "C525", "CITATIONJET", "CITATION JET", "CITATION CJ1", "CJ1", "CESSNA 525"),
        Model("c525-family", "Cessna CitationJet / CJ1 / M2", "C525", "C525"),
        Model("c25a", "Cessna Citation CJ2", "C25A", "CJ2", "CESSNA 525A"),
        Model("c25b", "Cessna Citation CJ3", "C25B", "CJ3", "CESSNA 525B"),
        Model("c25c", "Cessna Citation CJ4", "C25C", "CJ4", "CESSNA 525C"),
        Model("c550", "Cessna Citation II", "C550", "CITATION II", "CESSNA 550"),
        Model("c560", "Cessna Citation V / Ultra / Encore", "C560", "CITATION V", "CITATION ULTRA", "CITATION ENCORE"),
        Model("c56x", "Cessna Citation Excel / XLS / Ascend", "C56X", "CITATION EXCEL", "CITATION XLS", "CITATION ASCEND", "560XL"),
        Model("c650", "Cessna Citation III / VI / VII", "C650", "CITATION III", "CITATION VI", "CITATION VII"),
        Model("c680", "Cessna Citation Sovereign", "C680", "CITATION SOVEREIGN", "CESSNA 680"),
        Model("c68a", "Cessna Citation Latitude", "C68A", "CITATION LATITUDE", "CESSNA 680A"),
        Model("c700", "Cessna Citation Longitude", "C700", "CITATION LONGITUDE", "CESSNA 700"),
        Model("c750", "Cessna Citation X", "C750", "CITATION X", "CESSNA 750"),
        Model("e50p", "Embraer Phenom 100", "E50P", "PHENOM 100"),
        Model("e55p", "Embraer Phenom 300", "E55P", "PHENOM 300", "PHENOM 300E"),
        Model("e545", "Embraer Legacy 450 / Praetor 500", "E545", "LEGACY 450", "PRAETOR 500"),
        Model("e550", "Embraer Legacy 500 / Praetor 600", "E550", "LEGACY 500", "PRAETOR 600"),
        Model("cl60", "Bombardier Challenger 600 系列", "CL60", "CHALLENGER 600", "CHALLENGER 601", "CHALLENGER 604", "CHALLENGER 605", "CHALLENGER 650"),
        Model("cl30", "Bombardier Challenger 300 系列", "CL30 / CL35", "CHALLENGER 300", "CHALLENGER 350", "CHALLENGER 3500"),
        Model("glex", "Bombardier Global Express 系列", "GLEX / GL5T", "GLOBAL EXPRESS", "GLOBAL 5000", "GLOBAL 5500", "GLOBAL 6000", "GLOBAL 6500"),
        Model("gl7t", "Bombardier Global 7500 / 8000", "GL7T", "GLOBAL 7500", "GLOBAL 8000"),
        Model("glf5", "Gulfstream V / G550", "GLF5", "GULFSTREAM V", "GULFSTREAM G550"),
        Model("glf6", "Gulfstream G650", "GLF6", "GULFSTREAM G650", "G650ER"),
        Model("fa7x", "Dassault Falcon 7X", "FA7X", "FALCON 7X"),
        Model("fa8x", "Dassault Falcon 8X", "FA8X", "FALCON 8X"),
        Model("ha4t", "HondaJet HA-420", "HDJT", "HONDAJET", "HA 420"),
        Model("sf50", "Cirrus Vision Jet", "SF50", "VISION JET", "CIRRUS VISION"),
        Model("pc24", "Pilatus PC-24", "PC24", "PC 24")
    ];

    /// <summary>
    /// Flattens the models to one normalized (alias, model) pair per alias. The three generic
    /// Boeing family entries sort after all others, and within each group longer aliases come
    /// first. So "BOEING 737 800" resolves to the 737-800 through "737 800" rather than to the
    /// family through the longer "BOEING 737". Aliases shared by several models all stay in the
    /// table, and the first in this order wins.
    /// </summary>
    private static readonly (string Alias, ChecklistAircraft Aircraft)[] Aliases = Models
        .SelectMany(entry => entry.Aliases.Select(alias => (Alias: Normalize(alias), entry.Model)))
        .OrderBy(entry => entry.Model.Id is "b737family" or "b777" or "b787")
        .ThenByDescending(entry => entry.Alias.Length)
        .ToArray();

    public static ChecklistAircraft? Identify(string title)
    {
        // Rejects blank titles and titles over 256 characters before any regex work. Both cases
        // return null, the same as an unrecognised title.
        if (string.IsNullOrWhiteSpace(title) || title.Length > 256) return null;

        // Fenix/FNX title strings concatenate the developer prefix without a separator,
        // e.g. "FNXA320-231 FlyByWire Edition". Normalize exact model boundaries so the
        // generic A320 alias does not have to include fragile developer-specific code.
        var normalized = System.Text.RegularExpressions.Regex.Replace(
            Normalize(title),
            "\\b(FENIX|FNX|PMDG|INIBUILDS|AEROSOFT|FLYBYWIRE|ASOBO)(?=[ABCE]\\d|\\d|CRJ)",
            "$1 ");
        // The first test that matches decides, so the order sets precedence. "FNX A320 231
        // FLYBYWIRE EDITION" yields Fenix even though it also contains FLYBYWIRE. Aircraft tokens
        // such as A32NX and A380X also count as FlyByWire here. If nothing matches, the developer
        // is left empty.
        var developer =
            Has(normalized, "FENIX") || Has(normalized, "FNX") ? "Fenix" :
            Has(normalized, "INIBUILDS") || Has(normalized, "INI BUILDS") ? "iniBuilds" :
            Has(normalized, "PMDG") ? "PMDG" :
            Has(normalized, "AEROSOFT") ? "Aerosoft" :
            Has(normalized, "FLYBYWIRE") || Has(normalized, "FBW") || Has(normalized, "A32NX") || Has(normalized, "A380X") ? "FlyByWire" :
            Has(normalized, "ASOBO") || Has(normalized, "WORKING TITLE") || Has(normalized, "WORKINGTITLE") ? "Asobo" :
            Has(normalized, "IFLY") ? "iFly" :
            Has(normalized, "HORIZON") || Has(normalized, "HORIZONSIM") ? "Horizon Simulations" :
            Has(normalized, "FSLABS") ? "Flight Sim Labs" :
            Has(normalized, "FSS") ? "FlightSim Studio" :
            Has(normalized, "CARENADO") ? "Carenado" :
            Has(normalized, "MICROSOFT") ? "Microsoft" : "";

        // Scans the aliases in table order and takes the first one that appears as whole tokens.
        // When none matches, FirstOrDefault returns a default tuple whose Aircraft is null.
        var aircraft = Aliases.FirstOrDefault(entry => Has(normalized, entry.Alias)).Aircraft;
        if (aircraft is null) return null;
        // A title naming both CRJ 550 and CRJ 700 matches crj550 first on the length tie, so it is
        // widened to the combined CRJ-550 / 700 model. That model is built here directly so it
        // carries the detected developer.
        if (aircraft.Id == "crj550" && Has(normalized, "CRJ 700"))
            return new ChecklistAircraft("crj7", "Bombardier CRJ-550 / 700", "CRJ7", developer);
        // Catalog entries carry no developer, so this copy attaches the detected one, which
        // changes Key and DisplayName.
        return aircraft with { Developer = developer };
    }
}
