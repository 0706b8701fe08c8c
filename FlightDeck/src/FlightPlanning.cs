/*
 * Plans flights against a local SQLite navigation database and turns the results into exports.
 * Drafts arrive as string dictionaries. Complete fills in loads, runways and an alternate. Check
 * expands the route text into legs with great-circle distances and courses, and BuildPlnXml,
 * BuildOfpJson, SimBriefPayload and LocalOfpDocument turn a valid check into simulator XML,
 * OFP-style JSON and HTML. GenerateRoutes gathers up to three candidate routes from an imported
 * plan, a cached public search and a Dijkstra search over the airway graph. Result, Candidates and
 * RouteSearchNote are guarded by one lock and tied to a route generation and a check sequence, so
 * that older work does not overwrite newer results.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace FlightDeck;

/// <summary>
/// Methods that read the database open their own SqliteRead on the current Database path and
/// dispose it before returning, so changing Database affects only later calls.
/// </summary>
public sealed class FlightPlanning
{
	/// <summary>
	/// Folder that holds the saved database choice, the Plans folder, the route cache and the
	/// optional template file read by SimBriefPayload.
	/// </summary>
	private readonly string root;
	/// <summary>
	/// Last-write time of the database when cycleValue was read; together with cyclePath it decides
	/// whether Cycle can reuse the cached text.
	/// </summary>
	private DateTime cycleWrite;
	/// <summary>
	/// routeGeneration moves on every reset or route regeneration, and checkSequence numbers
	/// committing checks; both are only ever written under planningStateGate.
	/// </summary>
	private int routeGeneration, checkSequence;
	/// <summary>
	/// Sent as params.xml_file in every payload built by SimBriefPayload.
	/// </summary>
	public const string RelayXmlUrl = "https://www.simbrief.com/api/xml.fetcher.php?client=FlightDeck-xml";
	/// <summary>
	/// Lists up to 50 runways of one airport for training use. It returns an empty list when the
	/// code is not four letters or digits or the database file is missing. A row whose designator,
	/// coordinates, true bearing or threshold elevation fails the checks below is skipped, and the
	/// rest of the list is still returned.
	/// </summary>
	internal static IReadOnlyList<TrainingRunway> TrainingRunways(string database, string airport)
	{
		airport = airport.Trim().ToUpperInvariant();
		if (!Regex.IsMatch(airport, "^[A-Z0-9]{4}$") || !File.Exists(database)) return [];
		using var db = new SqliteRead(database);
		var result = new List<TrainingRunway>();
		foreach (var row in db.Query("SELECT * FROM tbl_pg_runways WHERE airport_identifier=" + SqliteRead.Value(airport) + " ORDER BY runway_identifier LIMIT 50"))
		{
			// Only finite invariant-culture numbers count, so NaN or infinity in a column is
			// rejected just like a missing value.
			bool Dec(string key, out double value) => double.TryParse(row.GetValueOrDefault(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
			// Designators are compared without the RW prefix, so RW09L becomes 09L before the
			// pattern check.
			var desig = Rwy(row.GetValueOrDefault("runway_identifier", ""));
			// Accepts 01–36 with an optional L, R or C; elevation must lie in −2000…20000 and
			// bearing in 0…360 inclusive.
			if (!Regex.IsMatch(desig, "^(0[1-9]|[12][0-9]|3[0-6])[LRC]?$") || !Dec("runway_latitude", out double lat) || !Dec("runway_longitude", out double lon) || !Dec("runway_true_bearing", out double bearing) || !Dec("landing_threshold_elevation", out double elevation) || !MapPosition.Valid(lat, lon) || bearing < 0 || bearing > 360 || elevation < -2000 || elevation > 20000) continue;
			// A missing crossing height, or one outside 10–120, falls back to 50.
			double crossing = Dec("threshold_crossing_height", out double height) && height is >= 10 and <= 120 ? height : 50;
			// Length, width and displaced distance are optional: a failed parse leaves them at 0.
			Dec("runway_length", out double length); Dec("runway_width", out double width); Dec("displaced_threshold_distance", out double displaced);
			// bearing % 360 maps a stored 360 to 0, so every bearing kept falls in [0, 360).
			result.Add(new(airport, desig, lat, lon, bearing % 360, elevation, crossing, length, width, displaced));
		}
		return result;
	}
	/// <summary>
	/// Last committed check; it is null after a reset until a committing Check or TryPublish stores
	/// one.
	/// </summary>
	public CheckedPlan? Result { get; private set; }
	/// <summary>
	/// Full path of the navigation database, or empty when none was found; many methods test
	/// File.Exists on it and return early or throw.
	/// </summary>
	public string Database { get; private set; } = "";
	public string Message { get; set; } = "";
	/// <summary>
	/// Cache for Cycle: the path and the cycle text last read. The initial text is the same
	/// not-connected text that Cycle returns on failure.
	/// </summary>
	private string cyclePath = "", cycleValue = "未连接";
	/// <summary>
	/// Up to three validated route suggestions from the latest GenerateRoutes call that was not
	/// superseded.
	/// </summary>
	public List<RouteOption> Candidates { get; private set; } = [];
	public string RouteSearchNote { get; private set; } = "";
	/// <summary>
	/// One lock for Result, Candidates, RouteSearchNote and both counters.
	/// </summary>
	private readonly object planningStateGate = new();
	/// <summary>
	/// Restores the database chosen earlier through SelectDatabase. An unreadable or malformed
	/// choice file is ignored. If the stored path no longer exists, the first existing known source
	/// is used; otherwise Database stays empty.
	/// </summary>
	public FlightPlanning(string root)
	{
		this.root = root;
		string source = Path.Combine(root, "navigation-source.json");
		try
		{
			// The choice file holds the path as a single JSON string.
			if (File.Exists(source)) Database = JsonSerializer.Deserialize<string>(File.ReadAllText(source)) ?? "";
		}
		catch { }
		if (!File.Exists(Database)) Database = KnownSources().FirstOrDefault(File.Exists) ?? "";
	}
	/// <summary>
	/// Reads section.key from an OFP-like JSON element as text. When the section is an array, its
	/// first element is used, matching how SimBriefJsonV1 turns repeated elements into arrays. A
	/// missing section or key, a non-object section or a non-scalar value gives an empty string.
	/// </summary>
	public static string OfpField(JsonElement plan, string section, string key)
	{
		if (!plan.TryGetProperty(section, out var node)) return "";
		if (node.ValueKind == JsonValueKind.Array)
		{
			if (node.GetArrayLength() == 0) return "";
			node = node[0];
		}
		return node.ValueKind == JsonValueKind.Object && node.TryGetProperty(key, out var value) && (value.ValueKind is JsonValueKind.String or JsonValueKind.Number) ? value.ToString() : "";
	}
	/// <summary>
	/// The only location probed when no saved choice points to an existing file.
	/// </summary>
	public static string[] KnownSources() => [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fenix", "NavdataDFD", "navdata-active.db3")];
	/// <summary>
	/// Both probe queries run before anything is saved, so if either throws, Database and the saved
	/// choice stay unchanged. On success the choice is persisted and all planning state is cleared,
	/// because earlier results belong to the old data.
	/// </summary>
	public void SelectDatabase(string path)
	{
		using var db = new SqliteRead(path);
		db.Query("SELECT cycle FROM tbl_hdr_header LIMIT 1");
		db.Query("SELECT airport_identifier FROM tbl_pa_airports LIMIT 1");
		Database = Path.GetFullPath(path);
		File.WriteAllText(Path.Combine(root, "navigation-source.json"), JsonSerializer.Serialize(Database));
		ResetPlanning();
	}
	/// <summary>
	/// Parses a required numeric column; a missing key throws KeyNotFoundException and non-numeric
	/// text throws FormatException, both reaching the caller (Check turns them into an error
	/// result).
	/// </summary>
	static double N(Dictionary<string, string> r, string key) => double.Parse(r[key], CultureInfo.InvariantCulture);
	/// <summary>
	/// Reads the AIRAC cycle from the header table and caches it by database path and last-write
	/// time, so a replaced file is read again. Any exception gives the not-connected text without
	/// updating the cache. With no database at all, the untouched initial cache (empty path,
	/// minimum time) matches and its initial not-connected text is returned.
	/// </summary>
	public string Cycle
	{
		get
		{
			try
			{
				var stamp = File.Exists(Database) ? File.GetLastWriteTimeUtc(Database) : DateTime.MinValue;
				if (cyclePath == Database && cycleWrite == stamp) return cycleValue;
				using var db = new SqliteRead(Database);
				// An empty header table gives the unknown-cycle text instead of throwing.
				var cycle = db.Query("SELECT cycle FROM tbl_hdr_header LIMIT 1").FirstOrDefault()?.GetValueOrDefault("cycle") ?? "未知";
				// The cache key follows only a successful read, so a failed database is read again.
				cyclePath = Database; cycleWrite = stamp;
				return cycleValue = cycle;
			}
			catch { return "未连接"; }
		}
	}
	/// <summary>
	/// Gathers the state the UI needs into one anonymous object; Cycle and Library touch the disk
	/// on each call, and Relay is null unless a RelayState callback is set.
	/// </summary>
	public object Snapshot() => new { Database, Cycle, Result, Message, Library = Library(), Relay = RelayState?.Invoke(), Candidates, RouteSearchNote };
	/// <summary>
	/// Lists the 40 most recently written plan files, newest first; the id is the file name without
	/// extension, which is the form Load accepts.
	/// </summary>
	public object[] Library()
	{
		var folder = Path.Combine(root, "Plans");
		if (!Directory.Exists(folder)) return [];
		return Directory.EnumerateFiles(folder, "*.json").OrderByDescending(File.GetLastWriteTimeUtc).Take(40).Select(p => (object)new { id = Path.GetFileNameWithoutExtension(p), name = Path.GetFileNameWithoutExtension(p), saved = File.GetLastWriteTime(p).ToString("yyyy-MM-dd HH:mm") }).ToArray();
	}
	/// <summary>
	/// Looks up one airport by identifier; returns null when absent and throws if its reference
	/// coordinates are not numeric.
	/// </summary>
	NavPoint? Airport(SqliteRead db, string ident)
	{
		var row = db.Query("SELECT * FROM tbl_pa_airports WHERE airport_identifier=" + SqliteRead.Value(ident) + " LIMIT 1").FirstOrDefault();
		return row is null ? null : new(ident, row["airport_name"], N(row, "airport_ref_latitude"), N(row, "airport_ref_longitude"), "Airport", "", row["icao_code"]);
	}
	/// <summary>
	/// Prefix search over identifiers and airport names that returns at most 12 airports followed
	/// by at most 18 enroute waypoints; terms shorter than 2 or longer than 40 characters return
	/// nothing.
	/// </summary>
	public List<NavPoint> Search(string term)
	{
		term = term.Trim().ToUpperInvariant();
		if (term.Length < 2 || term.Length > 40 || !File.Exists(Database)) return [];
		using var db = new SqliteRead(Database);
		// The term is upper-cased and given a trailing %, so LIKE matches values that start with
		// it.
		var p = SqliteRead.Value(term + "%");
		var airports = db.Query($"SELECT * FROM tbl_pa_airports WHERE airport_identifier LIKE {p} OR airport_name LIKE {p} LIMIT 12").Select(r => new NavPoint(r["airport_identifier"], r["airport_name"], N(r, "airport_ref_latitude"), N(r, "airport_ref_longitude"), "Airport", "", r["icao_code"]));
		var fixes = db.Query($"SELECT * FROM tbl_ea_enroute_waypoints WHERE waypoint_identifier LIKE {p} LIMIT 18").Select(r => new NavPoint(r["waypoint_identifier"], r["waypoint_name"], N(r, "waypoint_latitude"), N(r, "waypoint_longitude"), "Intersection", "", r["icao_code"]));
		return airports.Concat(fixes).ToList();
	}
	/// <summary>
	/// Builds the airport search index by merging three optional JSON files shipped beside the
	/// executable with the database airport table. Database airports take precedence and are marked
	/// available; entries found only in the global file are appended as unavailable. A missing or
	/// malformed file simply contributes nothing.
	/// </summary>
	public object AirportIndex()
	{
		Dictionary<string, string> names = [];
		List<AirportSearchEntry> global = [];
		var folder = Path.Combine(AppContext.BaseDirectory, "Apps", "flight");
		try { names = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(folder, "airport-names.json"))) ?? []; } catch { }
		try { global = JsonSerializer.Deserialize<List<AirportSearchEntry>>(File.ReadAllText(Path.Combine(folder, "airport-global.json"))) ?? []; } catch { }
		List<AirportCityName> cities = [];
		try { cities = JsonSerializer.Deserialize<List<AirportCityName>>(File.ReadAllText(Path.Combine(folder, "airport-cities.json"))) ?? []; } catch { }
		// Case-insensitive lookup of the shipped entry per ICAO code; the global file must not
		// repeat a code, or ToDictionary throws.
		var builtIn = global.ToDictionary(r => r.icao, StringComparer.OrdinalIgnoreCase);
		var result = new Dictionary<string, AirportSearchEntry>(StringComparer.OrdinalIgnoreCase);
		if (File.Exists(Database))
		{
			using var db = new SqliteRead(Database);
			foreach (var r in db.Query("SELECT * FROM tbl_pa_airports ORDER BY airport_identifier"))
			{
				var ident = r["airport_identifier"];
				builtIn.TryGetValue(ident, out AirportSearchEntry? local);
				double lat = N(r, "airport_ref_latitude"), lon = N(r, "airport_ref_longitude");
				// Data-supplied coordinates prevent a reused ICAO code from inheriting an unrelated Wikidata search alias.
				if (local is not null && Math.Sqrt(Math.Pow((lon - local.lon) * Math.Cos(lat * Math.PI / 180), 2) + Math.Pow(lat - local.lat, 2)) * 111.2 > 5) local = null;
				string cityName = r.GetValueOrDefault("city", "");
				// City aliases come from entries whose English text contains the database city
				// name and that lie within one degree of latitude and one degree of longitude
				// scaled by cos(latitude).
				var cityAliases = cities.Where(c => cityName.Length > 0 && c.en.Contains(cityName.ToUpperInvariant()) && Math.Abs(c.lat - lat) < 1 && Math.Abs(c.lon - lon) * Math.Cos(lat * Math.PI / 180) < 1).Select(c => c.name);
				string iata = r.GetValueOrDefault("ata_iata_code", "");
				// A name keyed by IATA code in the names file takes precedence over the shipped
				// entry's name.
				string name = names.GetValueOrDefault(iata, local?.name ?? "");
				// The looked-up name is displayed only when it contains Han characters; otherwise
				// the database name is shown and chinese is false.
				bool chinese = Regex.IsMatch(name, "[㐀-鿿]");
				// Aliases join the shipped aliases and English name, and the city text joins city,
				// matched aliases and country, all with spaces, so empty parts only add spaces.
				result[ident] = new(ident, iata, chinese ? name : r["airport_name"], r["airport_name"], (local?.aliases ?? "") + " " + (local?.en ?? ""), cityName + " " + string.Join(" ", cityAliases) + " " + r.GetValueOrDefault("country", ""),
					lat, lon, local?.qid ?? "", true, chinese);
			}
		}
		// Unavailable entries keep a Han-character name when they have one, otherwise the English
		// name, otherwise the ICAO code plus a placeholder note.
		foreach (var entry in global) if (!result.ContainsKey(entry.icao)) result[entry.icao] = entry with { name = Regex.IsMatch(entry.name ?? "", "[㐀-鿿]") ? entry.name! : (string.IsNullOrWhiteSpace(entry.en) ? entry.icao + "（未提供名称）" : entry.en), available = false, chinese = Regex.IsMatch(entry.name ?? "", "[㐀-鿿]") };
		return result.Values.OrderBy(r => r.icao).ToArray();
	}
	public object AirportProcedures(string ident, JsonElement query = default) => ProcedureOptions(ident, query);
	/// <summary>
	/// Normalised draft field: trimmed, upper-case invariant, and empty when missing. All
	/// comparisons with database identifiers go through it, so lower-case input still matches.
	/// </summary>
	static string D(IReadOnlyDictionary<string, string> d, string key) => d.GetValueOrDefault(key, "").Trim().ToUpperInvariant();
	/// <summary>
	/// Splits a leading SID and a trailing STAR off the route text. The first word is kept as sid
	/// only if it is a SID of the departure airport, and the last word as star only if it is a STAR
	/// of the arrival; recognised words are removed. Example: 'ABC1A FIX1 J1 FIX2 XYZ2B' with both
	/// found gives sid ABC1A, star XYZ2B and route 'FIX1 J1 FIX2'. Without a database the result
	/// has no route key.
	/// </summary>
	public Dictionary<string, string> ExtractProcedures(IReadOnlyDictionary<string, string> draft)
	{
		Dictionary<string, string> result = [];
		if (!File.Exists(Database)) return result;
		using var db = new SqliteRead(Database);
		var words = D(draft, "route").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToList();
		foreach (var (key, table, airportKey, atStart) in new[] { ("sid", "tbl_pd_sids", "departure", true), ("star", "tbl_pe_stars", "arrival", false) })
		{
			// If the SID was the only word, the STAR check is skipped, so one word is never taken
			// as both.
			if (words.Count == 0) break;
			var candidate = atStart ? words[0] : words[^1];
			if (db.Query($"SELECT procedure_identifier FROM {table} WHERE airport_identifier={SqliteRead.Value(D(draft, airportKey))} AND procedure_identifier={SqliteRead.Value(candidate)} LIMIT 1").Count > 0)
			{
				result[key] = candidate;
				if (atStart) words.RemoveAt(0); else words.RemoveAt(words.Count - 1);
			}
		}
		result["route"] = string.Join(" ", words);
		return result;
	}
	/// <summary>
	/// Committing check: its result may become Result, while CheckDetached runs the same validation
	/// without touching shared state.
	/// </summary>
	public CheckedPlan Check(IReadOnlyDictionary<string, string> draft) => Check(draft, true);
	public CheckedPlan CheckDetached(IReadOnlyDictionary<string, string> draft) => Check(draft, false);
	/// <summary>
	/// Validates a draft and expands its route into legs. Problems are collected as errors rather
	/// than thrown, and any exception during lookup becomes a single error result, so callers
	/// always get a CheckedPlan back.
	/// </summary>
	CheckedPlan Check(IReadOnlyDictionary<string, string> draft, bool commit)
	{
		int revision;
		int sequence;
		// The generation and, for a committing check, a fresh sequence number are taken before the
		// slow database work starts.
		lock (planningStateGate)
		{
			revision = routeGeneration;
			// Detached checks use sequence 0 and never publish.
			sequence = commit ? ++checkSequence : 0;
		}
		// Stores the result only if no later committing check has started and planning was not
		// reset meanwhile. Example: check A takes sequence 5 and check B takes 6; if A finishes
		// last, 5 ≠ 6 and A's older result is dropped.
		CheckedPlan Publish(CheckedPlan result)
		{
			lock (planningStateGate)
			{
				if (commit && sequence == checkSequence && revision == routeGeneration) Result = result;
			}
			return result;
		}
		List<string> errors = [], notes = [];
		List<NavPoint> points = [];
		List<PlannedLeg> legs = [];
		// Read before the database test so that even error results carry the cycle text.
		string airac = Cycle;
		if (!File.Exists(Database)) return Publish(new(false, airac, Database, ["未找到可读取的 DFD v2 导航数据库，请选择 Fenix 导航库。"], notes, legs, 0, 0, "", "", ""));
		try
		{
			using var db = new SqliteRead(Database);
			string dep = D(draft, "departure"), arr = D(draft, "arrival");
			var departureAirport = Airport(db, dep); var arrivalAirport = Airport(db, arr);
			if (departureAirport is null) errors.Add("出发机场不存在：" + dep);
			if (arrivalAirport is null) errors.Add("到达机场不存在：" + arr);
			if (dep == arr) errors.Add("出发与到达机场不能相同。");
			// Without both airports there is nothing to expand, so the check ends here with the
			// errors so far.
			if (departureAirport is null || arrivalAirport is null) return Publish(new(false, airac, Database, errors, notes, legs, 0, 0, dep, arr, D(draft, "route")));
			// Only the alternate is checked here, and only when one is given.
			foreach (var key in new[] { "alternate" })
			{
				if (D(draft, key).Length > 0 && Airport(db, D(draft, key)) is null) errors.Add("备降机场不存在：" + D(draft, key));
			}
			// Cruise is required: an empty value fails TryParse and is reported.
			if (!int.TryParse(D(draft, "cruise"), out var cruise) || cruise is < 1000 or > 60000) errors.Add("巡航高度应为 1000–60000 ft。");
			bool speedValid = double.TryParse(D(draft, "speedKts"), out var sp) && sp is >= 100 and <= 600;
			// Speed is optional; an empty or invalid value makes the time estimate use 450 kt, and
			// only an invalid non-empty value is an error.
			double speed = speedValid ? sp : 450;
			if (D(draft, "speedKts").Length > 0 && !speedValid) errors.Add("计划真空速应为 100–600 kt。");

			// Reports a procedure name that is not listed for the given airport in the current
			// data; an empty name is not checked.
			void CheckProc(string key, string table, string airport)
			{
				var v = D(draft, key); if (v.Length == 0) return;
				if (db.Query($"SELECT procedure_identifier FROM {table} WHERE airport_identifier={SqliteRead.Value(airport)} AND procedure_identifier={SqliteRead.Value(v)} LIMIT 1").Count == 0) errors.Add(key.ToUpperInvariant() + " 不属于该机场或当前周期：" + v);
			}
			// Resolves a single fix or navaid, optionally written as IDENT@REGION to filter by
			// ICAO region. Matches from enroute and terminal waypoints and from VHF and NDB
			// navaids are merged, and entries at the same position rounded to four decimals count
			// as one. Two or more distinct positions record an ambiguity error and return null; no
			// match returns null without an error.
			NavPoint? ResolveToken(string token, NavPoint previous)
			{
				var qualified = token.Split('@', 2);
				string ident = qualified[0];
				var qualifiedFilter = qualified.Length == 2 ? " AND icao_code=" + SqliteRead.Value(qualified[1]) : "";
				List<NavPoint> matches = [];
				foreach (var table in new[] { "tbl_ea_enroute_waypoints", "tbl_pc_terminal_waypoints" })
					foreach (var row in db.Query($"SELECT * FROM {table} WHERE waypoint_identifier={SqliteRead.Value(ident)}{qualifiedFilter} LIMIT 30"))
						matches.Add(new(ident, row.GetValueOrDefault("waypoint_name", ident), N(row, "waypoint_latitude"), N(row, "waypoint_longitude"), "Intersection", "", row["icao_code"]));
				foreach (var table in new[] { "tbl_d_vhfnavaids", "tbl_db_enroute_ndbnavaids" })
					foreach (var row in db.Query($"SELECT * FROM {table} WHERE navaid_identifier={SqliteRead.Value(ident)}{qualifiedFilter} AND navaid_latitude IS NOT NULL AND navaid_longitude IS NOT NULL LIMIT 30"))
						matches.Add(new(ident, row["navaid_name"], N(row, "navaid_latitude"), N(row, "navaid_longitude"), table == "tbl_d_vhfnavaids" ? "VOR" : "NDB", "", row["icao_code"]));
				// Keeps the first row per rounded position, so one fix listed in several tables is
				// not reported as ambiguous.
				matches = matches.GroupBy(x => (Math.Round(x.Latitude, 4), Math.Round(x.Longitude, 4))).Select(g => g.First()).ToList();
				if (matches.Count > 1)
				{
					errors.Add("航点重名，请使用 IDENT@区域 选择：" + ident + "（" + string.Join(" / ", matches.Select(x => x.Region).Distinct()) + "）");
					return null;
				}
				return matches.FirstOrDefault();
			}
			CheckProc("sid", "tbl_pd_sids", dep); CheckProc("star", "tbl_pe_stars", arr);
			// Runways may be stored with or without the RW prefix, so both spellings are tried.
			foreach (var (key, airport) in new[] { ("runway", dep), ("arrivalRunway", arr) })
			{
				var rwy = D(draft, key); if (rwy.Length == 0) continue;
				if (db.Query($"SELECT runway_identifier FROM tbl_pg_runways WHERE airport_identifier={SqliteRead.Value(airport)} AND runway_identifier IN ({SqliteRead.Value(rwy)},{SqliteRead.Value("RW" + rwy)}) LIMIT 1").Count == 0) errors.Add("跑道不存在：" + airport + " " + rwy);
			}
			// Points start with the departure airport and end with the arrival airport; everything
			// between comes from the route text.
			points.Add(departureAirport);
			var words = D(draft, "route").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
			// Only the first 500 tokens are expanded; a longer route is reported as an error but
			// is still processed up to that limit.
			if (words.Length > 500) errors.Add("航路超过 500 个词元。");
			for (int it = 0; it < Math.Min(words.Length, 500); it++)
			{
				string token = words[it];
				// DCT and the airport codes add no point; the next fix is simply joined directly.
				if (token == "DCT" || token == dep || token == arr) continue;
				// Text after the first slash is dropped.
				token = token.Split('/')[0];
				// SID and STAR names are validated by CheckProc and do not become legs.
				if (token == D(draft, "sid") || token == D(draft, "star")) continue;
				// A token counts as an airway when the airway table has rows for it; otherwise it
				// is resolved as a fix.
				var rows = db.Query("SELECT waypoint_identifier,waypoint_latitude,waypoint_longitude,seqno,icao_code,waypoint_ref_table FROM tbl_er_enroute_airways WHERE route_identifier=" + SqliteRead.Value(token) + " ORDER BY seqno");
				if (rows.Count > 0)
				{
					// An airway must be followed by its exit fix, and the exit token is consumed
					// together with it.
					if (it + 1 >= words.Length) { errors.Add("航路 " + token + " 缺少出口航点。"); continue; }
					var exit = words[++it].Split('/')[0].Split('@')[0];
					// The entry is the ident of the point added last. Entry and exit must each
					// occur exactly once in the airway rows; otherwise the airway is rejected as
					// ambiguous or not connected.
					var start = rows.Select((r, i) => (r, i)).Where(x => x.r["waypoint_identifier"] == points[^1].Ident).ToList();
					var end = rows.Select((r, i) => (r, i)).Where(x => x.r["waypoint_identifier"] == exit).ToList();
					if (start.Count != 1 || end.Count != 1) { errors.Add("无法唯一连接航路 " + token + "：" + points[^1].Ident + " → " + exit); continue; }
					// Walks the rows from entry towards exit in either direction, excluding the
					// entry (already added) and including the exit. Example: entry at index 2 and
					// exit at 5 adds rows 3, 4 and 5; reversed, entry 5 and exit 2 adds 4, 3 and
					// 2.
					int i1 = start[0].i, i2 = end[0].i, step = i2 > i1 ? 1 : -1;
					for (int i = i1 + step; i != i2 + step; i += step)
					{
						var r = rows[i];
						// Points reached along an airway record it in Airway, which the exports
						// use as the via airway.
						points.Add(new(r["waypoint_identifier"], r["waypoint_identifier"], N(r, "waypoint_latitude"), N(r, "waypoint_longitude"), r["waypoint_ref_table"].Trim() == "D" ? "VOR" : r["waypoint_ref_table"].Trim() == "DB" ? "NDB" : "Intersection", token, r["icao_code"]));
					}
				}
				else
				{
					var point = ResolveToken(token, points[^1]);
					// An ambiguity error already names the token, so no second not-found error is
					// added for it.
					if (point is not null) points.Add(point);
					else if (!errors.Any(x => x.Contains(token))) errors.Add("未找到航点或航路：" + token);
				}
			}
			points.Add(arrivalAirport);
			double total = 0;
			// Each leg holds the point it ends at; the first leg is the departure, with distance
			// and course 0.
			for (int i = 0; i < points.Count; i++)
			{
				double dist = i == 0 ? 0 : Distance(points[i - 1], points[i]); total += dist;
				legs.Add(new(points[i], Math.Round(dist, 1), i == 0 ? 0 : Bearing(points[i - 1], points[i])));
			}
			foreach (var key in new[] { "passengers", "cargoKg", "fuelKg" })
			{
				if (D(draft, key).Length == 0) continue;
				// Each invalid load field adds the same message, so the message can appear up to
				// three times.
				if (!double.TryParse(D(draft, key), out var value) || value < 0 || !double.IsFinite(value)) errors.Add("旅客、货物与燃油必须填写非负数。");
			}
			notes.Add("航程和时间按航点大圆距离与计划真空速估算，未计入风、滑行与性能限制。");
			if (D(draft, "sid").Length > 0 || D(draft, "star").Length > 0) notes.Add("已校验程序名称；PLN 标注 SID/STAR，程序转弯、约束与过渡需在机载 FMS 中核对。");
			notes.Add("航路方向、最低高度、临时限制与性能约束尚未自动验证。");
			// Valid means no errors at all. Minutes is total distance divided by speed, times 60,
			// rounded up: 450 NM at 450 kt gives 60.
			return Publish(new(errors.Count == 0, airac, Database, errors, notes, legs, Math.Round(total, 1), (int)Math.Ceiling(total / speed * 60), dep, arr, D(draft, "route")));
		}
		catch (Exception ex) { return Publish(new(false, airac, Database, ["导航查询失败：" + ex.Message], notes, legs, 0, 0, D(draft, "departure"), D(draft, "arrival"), D(draft, "route"))); }
	}
	/// <summary>
	/// Great-circle distance by the haversine formula; the clamp keeps rounding from pushing the
	/// arcsine argument above 1. The constant folds in the formula's factor of two together with
	/// the sphere radius and gives the distances the rest of the code stores as DistanceNm.
	/// </summary>
	static double Distance(NavPoint a, NavPoint b)
	{
		static double R(double v) => v * Math.PI / 180;
		double h = Math.Pow(Math.Sin(R(b.Latitude - a.Latitude) / 2), 2) + Math.Cos(R(a.Latitude)) * Math.Cos(R(b.Latitude)) * Math.Pow(Math.Sin(R(b.Longitude - a.Longitude) / 2), 2);
		return 6880.13 * Math.Asin(Math.Sqrt(Math.Clamp(h, 0, 1)));
	}
	/// <summary>
	/// Initial great-circle bearing from a to b; adding 360 before the remainder turns negative
	/// angles from Atan2 into the 0–360 range before rounding to whole degrees.
	/// </summary>
	static double Bearing(NavPoint a, NavPoint b)
	{
		static double R(double v) => v * Math.PI / 180;
		double dLon = R(b.Longitude - a.Longitude);
		return Math.Round((Math.Atan2(Math.Sin(dLon) * Math.Cos(R(b.Latitude)), Math.Cos(R(a.Latitude)) * Math.Sin(R(b.Latitude)) - Math.Sin(R(a.Latitude)) * Math.Cos(R(b.Latitude)) * Math.Cos(dLon)) * 180 / Math.PI + 360) % 360);
	}
	/// <summary>
	/// Saves the draft under Plans and returns the path. The committing Check runs only for its
	/// effect on Result, and the draft is saved even when invalid. The id keeps only A–Z, 0–9,
	/// underscore and hyphen, at most 60 characters, and gains a 19-character timestamp, so it
	/// always fits the 1–100 character pattern that Load accepts.
	/// </summary>
	public string Save(IReadOnlyDictionary<string, string> draft)
	{
		Check(draft);
		// Flight number first, then DEP-ARR, then PLAN, so the name is never empty.
		string id = Regex.Replace(D(draft, "flightNo"), "[^A-Z0-9_-]", "");
		if (id.Length == 0) id = D(draft, "departure") + "-" + D(draft, "arrival");
		id = Regex.Replace(id, "[^A-Z0-9_-]", "");
		if (id.Length == 0) id = "PLAN";
		if (id.Length > 60) id = id[..60];
		string folder = Path.Combine(root, "Plans"); Directory.CreateDirectory(folder);
		string path = Path.Combine(folder, id + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".json");
		File.WriteAllText(path, JsonSerializer.Serialize(draft, new JsonSerializerOptions { WriteIndented = true }));
		return path;
	}
	/// <summary>
	/// The pattern excludes slashes and dots, so the path always names a .json file directly inside
	/// Plans; a missing file throws from File.ReadAllText.
	/// </summary>
	public Dictionary<string, string> Load(string id)
	{
		if (!Regex.IsMatch(id, "^[A-Za-z0-9_-]{1,100}$")) throw new InvalidOperationException("无效计划名称。");
		return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(root, "Plans", id + ".json"))) ?? [];
	}
	/// <summary>
	/// Builds a flight-plan XML document from a committing check; an invalid plan throws with all
	/// error texts joined by newlines. Departure and destination come from the first and last legs,
	/// every middle leg becomes an ATCWaypoint, and runway and procedure details are added only
	/// when present.
	/// </summary>
	public XDocument BuildPlnXml(IReadOnlyDictionary<string, string> draft)
	{
		var check = Check(draft); if (!check.Valid) throw new InvalidOperationException(string.Join("\n", check.Errors));
		var origin = check.Legs[0].Point;
		var destination = check.Legs[^1].Point;
		// This local root shadows the field; inside this method root is the XML element.
		var root = new XElement("FlightPlan.FlightPlan",
			new XElement("DepartureID", origin.Ident),
			new XElement("DestinationID", destination.Ident),
			new XElement("Title", origin.Ident + " - " + destination.Ident),
			new XElement("Descr", "QUAVANO EFB flight plan"),
			new XElement("FPType", "IFR"),
			new XElement("CruisingAlt", D(draft, "cruise")),
			new XElement("AppVersion", new XElement("AppVersionMajor", 12)));
		// Parses designators with or without RW: 'RW09L' gives RunwayNumberFP 9 and
		// RunwayDesignatorFP LEFT, and a value not matching the pattern adds no runway elements.
		XElement Details(string tag, string runway, string procedure, string procedureTag)
		{
			var details = new XElement(tag);
			var match = Regex.Match(runway, "^(?:RW)?(\\d{1,2})([LRC]?)$");
			if (match.Success)
			{
				details.Add(new XElement("RunwayNumberFP", int.Parse(match.Groups[1].Value)));
				string suffix = match.Groups[2].Value;
				if (suffix.Length > 0) details.Add(new XElement("RunwayDesignatorFP", suffix == "L" ? "LEFT" : suffix == "R" ? "RIGHT" : "CENTER"));
			}
			if (procedure.Length > 0) details.Add(new XElement(procedureTag, procedure));
			return details;
		}
		var departureDetails = Details("DepartureDetails", D(draft, "runway"), D(draft, "sid"), "DepartureFP");
		if (departureDetails.HasElements) root.Add(departureDetails);
		foreach (var leg in check.Legs.Skip(1).SkipLast(1))
		{
			var p = leg.Point;
			var icao = new XElement("ICAO", new XElement("ICAOIdent", p.Ident));
			// AddFirst places ICAORegion before ICAOIdent; a point without a region gets only the
			// ident.
			if (p.Region.Length > 0) icao.AddFirst(new XElement("ICAORegion", p.Region));
			root.Add(new XElement("ATCWaypoint", new XElement("ATCWaypointType", p.Type), icao));
		}
		var destinationDetails = Details("ArrivalDetails", D(draft, "arrivalRunway"), D(draft, "star"), "ArrivalFP");
		if (destinationDetails.HasElements) root.Add(destinationDetails);
		return new XDocument(new XDeclaration("1.0", "utf-8", null),
			new XElement("SimBase.Document", root));
	}
	/// <summary>
	/// Builds OFP-style JSON from a committing check; an invalid plan throws. Draft numbers that
	/// are missing or unparsable count as 0 and each passenger counts as 95: zero-fuel weight is
	/// empty mass + passengers × 95 + cargo, takeoff weight adds fuel and subtracts taxi fuel, and
	/// landing weight is zero-fuel weight plus estimated landing fuel.
	/// </summary>
	public JsonElement BuildOfpJson(IReadOnlyDictionary<string, string> draft)
	{
		var check = Check(draft);
		if (!check.Valid) throw new InvalidOperationException(string.Join("\n", check.Errors));
		double Amount(string key) => double.TryParse(D(draft, key), out var v) ? v : 0;
		// Resolves the aircraft profile on every call; only its empty mass is used.
		double Empty() => AircraftProfiles.Resolve(D(draft, "aircraft"), D(draft, "airframeVariant")).EmptyKg;
		object AirportObject(NavPoint p) => new { icao = p.Ident, name = p.Name, lat = p.Latitude, lon = p.Longitude };
		// Times derive from departureUtc: off is 1200 s after out, on adds the en-route estimate
		// (minutes × 60 + 660), and in is 480 s after on. Example: out 1000 and 60 minutes give
		// off 2200, on 6460 and in 6940. Without a parsable departure time all four are 0.
		return JsonSerializer.SerializeToElement(new
		{
			ofp = true,
			origin = AirportObject(check.Legs[0].Point),
			destination = AirportObject(check.Legs[^1].Point),
			aircraft = new { type = D(draft, "aircraft"), name = D(draft, "aircraft") },
			plan = new { airline = D(draft, "airline"), flight = D(draft, "flightNo"), route = D(draft, "route"), distance = check.DistanceNm, cruise = D(draft, "cruise") },
			times = new
			{
				out_utc = long.TryParse(D(draft, "departureUtc"), out var departure) ? departure : 0,
				off_utc = long.TryParse(D(draft, "departureUtc"), out var offBlocks) ? offBlocks + 1200 : 0,
				on_utc = long.TryParse(D(draft, "departureUtc"), out var offBlocksOn) ? offBlocksOn + 1200 + check.Minutes * 60 + 660 : 0,
				in_utc = long.TryParse(D(draft, "departureUtc"), out var offBlocksIn) ? offBlocksIn + 1680 + check.Minutes * 60 + 660 : 0,
				enroute = check.Minutes * 60 + 660
			},
			legs = check.Legs.Select(x => new { fix = x.Point.Ident, lat = x.Point.Latitude, lon = x.Point.Longitude, airway = x.Point.Airway }),
			weights = new { pax_count = D(draft, "passengers"), cargo = D(draft, "cargoKg"), est_zfw = Empty() + Amount("passengers") * 95 + Amount("cargoKg"), est_tow = Empty() + Amount("passengers") * 95 + Amount("cargoKg") + Amount("fuelKg") - Amount("estimatedTaxiFuelKg"), est_ldw = Empty() + Amount("passengers") * 95 + Amount("cargoKg") + Amount("estimatedLandingFuelKg") },
			fuel = new { plan_ramp = D(draft, "fuelKg"), taxi = Amount("estimatedTaxiFuelKg"), enroute_burn = Amount("estimatedTripFuelKg"), reserve = Amount("estimatedLandingFuelKg") }
		});
	}
	/// <summary>
	/// Escapes text for HTML; blank text is shown as a dash.
	/// </summary>
	internal static string HtmlText(string value) => System.Net.WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(value) ? "—" : value);
	/// <summary>
	/// Renders a self-contained HTML briefing from an OFP-shaped JSON plan, the checked legs and
	/// the draft. Plan values are read through OfpField, so missing sections render as dashes.
	/// Every inserted text is HTML-encoded except the time markup, which Time builds from parsed
	/// numbers.
	/// </summary>
	public static string LocalOfpDocument(JsonElement plan, CheckedPlan checkedPlan, IReadOnlyDictionary<string, string> draft)
	{
		var html = new StringBuilder();
		string S(string section, string key) => OfpField(plan, section, key);
		// Formats a number with thousands separators and no decimals plus an optional unit; an
		// unparsable value gives a dash.
		string Num(string section, string key, string unit = "")
		{
			if (!double.TryParse(S(section, key), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double value)) return "—";
			return value.ToString("N0", CultureInfo.InvariantCulture) + (unit.Length == 0 ? "" : " " + unit);
		}
		string Time(string key)
		{
			// Zero, negative or unparsable times render as a dash; valid ones carry the raw Unix
			// value and the ISO form as attributes.
			if (!long.TryParse(S("times", key), out long unix) || unix <= 0) return "—";
			var date = DateTimeOffset.FromUnixTimeSeconds(unix);
			return "<time data-unix=\"" + unix + "\" datetime=\"" + date.ToString("O") + "\">" + date.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC</time>";
		}
		string Duration(string key)
		{
			// Formats seconds as hh:mm; for example, 4260 gives 01:11.
			if (!long.TryParse(S("times", key), out long unix) || unix < 0) return "—";
			long h = unix / 3600, m = unix % 3600 / 60;
			return h.ToString("00") + ":" + m.ToString("00");
		}
		void Section(string title) => html.Append("<h2>").Append(HtmlText(title)).Append("</h2>");
		// With markup set, the value is inserted unencoded; only Time output is passed that way.
		void Row(string label, string value, bool markup = false) => html.Append("<tr><th scope=\"row\">").Append(HtmlText(label)).Append("</th><td>").Append(markup ? value : HtmlText(value)).Append("</td></tr>");
		void Table(Action rows) { html.Append("<table><tbody>"); rows(); html.Append("</tbody></table>"); }
		string flight = S("general", "icao_airline") + S("general", "flight_number");
		html.Append("<article class=\"local-ofp\"><header><p>QUAVANO EFB · lorvera·电子飞行包</p>")
		    .Append("<h1>").Append(HtmlText(flight)).Append(" · ").Append(HtmlText(S("origin", "icao_code"))).Append(" → ").Append(HtmlText(S("destination", "icao_code"))).Append("</h1>")
		    .Append("<p>本地飞行计划 · 完整放行资料</p></header>");
		Section("飞行与飞机 · Flight & Aircraft");
		Table(() => {
			Row("", flight); Row("机型 / ICAO", S("aircraft", "icaocode")); Row("所选机模与配置", S("aircraft", "name")); Row("发动机", S("aircraft", "engines")); Row("尾流类别", S("aircraft", "equip_category"));
			Row("飞行规则", "IFR"); Row("导航周期", S("params", "airac")); Row("巡航高度", Num("general", "initial_altitude", "ft")); Row("计划真空速", Num("general", "cruise_tas", "kt")); Row("计划航程", checkedPlan.DistanceNm.ToString("N1", CultureInfo.InvariantCulture) + " NM");
		});
		Section("机场 · Airports");
		html.Append("<table><thead><tr><th>用途</th><th>ICAO</th><th>名称</th><th>跑道</th><th>标高</th><th>坐标</th></tr></thead><tbody>");
		// The alternate row appears only when the plan has an alternate code.
		foreach (var (key, role) in new[] { ("origin", "出发"), ("destination", "到达"), ("alternate", "备降") })
		{
			if (S(key, "icao_code").Length == 0) continue;
			html.Append("<tr><th>").Append(HtmlText(role)).Append("</th><td>").Append(HtmlText(S(key, "icao_code").ToUpperInvariant())).Append("</td><td>").Append(HtmlText(S(key, "name"))).Append("</td><td>").Append(HtmlText(S(key, "plan_rwy"))).Append("</td><td>").Append(HtmlText(Num(key, "elevation", "ft"))).Append("</td><td>").Append(HtmlText(S(key, "pos_lat"))).Append(", ").Append(HtmlText(S(key, "pos_long"))).Append("</td></tr>");
		}
		html.Append("</tbody></table>");
		Section("计划时刻 · Schedule");
		Table(() => { Row("预计离位", Time("est_out"), true); Row("预计起飞", Time("est_off"), true); Row("预计落地", Time("est_on"), true); Row("预计到位", Time("est_in"), true); Row("预计空中飞行时长", Duration("est_time_enroute")); });
		Section("航路 · Route");
		html.Append("<p>").Append(HtmlText(S("general", "route"))).Append("</p>");
		Table(() => { Row("起飞跑道 / SID", S("origin", "plan_rwy") + " / " + S("general", "sid_ident")); Row("着陆跑道 / STAR", S("destination", "plan_rwy") + " / " + S("general", "star_ident")); });
		Section("完整航点与航段 · Navigation Log");
		html.Append("<p>以下 ").Append(checkedPlan.Legs.Count).Append(" 个节点来自本机导航库展开，含出发和到达机场，与当前计划导入所用序列一致。</p>");
		html.Append("<table><thead><tr><th>#</th><th>航点</th><th>类型</th><th>经由航路</th><th>真航向</th><th>航段 NM</th><th>累计 NM</th><th>纬度</th><th>经度</th></tr></thead><tbody>");
		double cumulative = 0; int index = 0;
		// The cumulative distance is added before printing, so each row shows the total up to its
		// point; the first row has a dash for course and DEP as via.
		foreach (var leg in checkedPlan.Legs)
		{
			cumulative += leg.DistanceNm;
			html.Append("<tr><td>").Append(++index).Append("</td><th scope=\"row\">").Append(HtmlText(leg.Point.Ident.ToUpperInvariant())).Append("</th><td>").Append(HtmlText(leg.Point.Type)).Append("</td><td>").Append(HtmlText(leg.Point.Airway.Length > 0 ? leg.Point.Airway : index == 1 ? "DEP" : "DCT")).Append("</td><td>").Append(index == 1 ? "—" : leg.Course.ToString("000", CultureInfo.InvariantCulture) + "°").Append("</td><td>").Append(leg.DistanceNm.ToString("N1", CultureInfo.InvariantCulture)).Append("</td><td>").Append(cumulative.ToString("N1", CultureInfo.InvariantCulture)).Append("</td><td>").Append(leg.Point.Latitude.ToString("F5", CultureInfo.InvariantCulture)).Append("</td><td>").Append(leg.Point.Longitude.ToString("F5", CultureInfo.InvariantCulture)).Append("</td></tr>");
		}
		html.Append("</tbody></table>");
		Section("燃油 · Fuel Plan");
		// All fuel figures come from the plan's fuel section and are shown in kilograms.
		Table(() => { foreach (var (key, label) in new[] { ("plan_ramp", "停机位燃油"), ("taxi", "滑行燃油"), ("plan_takeoff", "起飞燃油"), ("enroute_burn", "航程耗油"), ("contingency", "应急燃油"), ("alternate_burn", "备降燃油"), ("reserve", "计划储备燃油"), ("plan_landing", "预计落地燃油") }) Row(label, Num("fuel", key, "kg")); });
		Section("重量与配载 · Weight & Balance");
		Table(() => { Row("旅客人数", Num("weights", "pax_count", "人")); foreach (var (key, label) in new[] { ("oew", "使用空重"), ("cargo", "货物"), ("payload", "业载"), ("est_zfw", "零燃油重量"), ("est_tow", "起飞重量"), ("est_ldw", "落地重量") }) Row(label, Num("weights", key, "kg")); });
		Section("气象与航行通告 · Weather & NOTAM");
		bool hasWeather = false;
		// One block per airport and report kind that has text; the fallback line appears only when
		// none did.
		foreach (string airport in new[] { "origin", "destination", "alternate" })
			foreach (string kind in new[] { "metar", "taf" })
			{
				string report = S(airport, kind);
				if (report.Length == 0) continue;
				hasWeather = true;
				html.Append("<h3>").Append(HtmlText(S(airport, "icao_code"))).Append(" · ").Append(kind.ToUpperInvariant()).Append("</h3><pre>").Append(HtmlText(report)).Append("</pre>");
			}
		if (!hasWeather) html.Append("<p>该本地计划未附带气象报文。实时气象请查看天气页面。</p>");
		html.Append("<p>该本地计划未附带航行通告，请在航行通告页面核对可用资料。</p>");
		Section("备注与计算说明 · Remarks");
		// Checker notes come first, then the draft's planning note and remarks, with blanks
		// skipped.
		foreach (string note in checkedPlan.Notes.Concat(new[] { draft.GetValueOrDefault("planningNote", ""), draft.GetValueOrDefault("remarks", "") }).Where(n => !string.IsNullOrWhiteSpace(n)))
			html.Append("<p>").Append(HtmlText(note)).Append("</p>");
		html.Append("<footer><p>QUAVANO EFB · Your Flight.Your Navigation.</p></footer></article>");
		return html.ToString();
	}
	/// <summary>
	/// Optional callback whose return value appears as Relay in Snapshot.
	/// </summary>
	public Func<object?>? RelayState { get; set; }
	/// <summary>
	/// Clears planning state and stops all in-flight checks and route generations from publishing.
	/// </summary>
	public void ResetPlanning() => BeginPlanningRevision();
	/// <summary>
	/// Token for TryPublish: capture it before slow work and publish with it afterwards.
	/// </summary>
	public int CaptureRevision() { lock (planningStateGate) return routeGeneration; }
	/// <summary>
	/// Stores an externally computed result only if planning was not reset since the revision was
	/// captured. Incrementing checkSequence also makes any committing Check that started earlier
	/// discard its result, so older work cannot overwrite this publication.
	/// </summary>
	public bool TryPublish(CheckedPlan result, int revision)
	{
		lock (planningStateGate)
		{
			if (revision != routeGeneration) return false;
			checkSequence++;
			Result = result;
			return true;
		}
	}
	/// <summary>
	/// Starts a new planning revision. Both counters move, so no committing Check or GenerateRoutes
	/// call already running will publish, and the visible state is cleared. Returns the new
	/// generation for the caller to compare against later.
	/// </summary>
	int BeginPlanningRevision()
	{
		lock (planningStateGate)
		{
			routeGeneration++;
			checkSequence++;
			Result = null;
			Candidates = [];
			RouteSearchNote = "";
			return routeGeneration;
		}
	}
	/// <summary>
	/// Returns one runway's length in metres (feet × 0.3048), threshold elevation and magnetic
	/// bearing. The runway is matched without RW prefixes; an unknown or empty runway falls back to
	/// the longest one, and an airport without runways throws.
	/// </summary>
	public object RunwayInfo(string airport, string runway = "")
	{
		airport = airport.Trim().ToUpperInvariant(); runway = runway.Trim().ToUpperInvariant();
		using var db = new SqliteRead(Database);
		var rows = db.Query("SELECT * FROM tbl_pg_runways WHERE airport_identifier=" + SqliteRead.Value(airport.ToUpperInvariant()) + " ORDER BY CAST(runway_length AS REAL) DESC");
		var r = rows.FirstOrDefault(x => x["runway_identifier"].Replace("RW", "") == runway.Replace("RW", "")) ?? rows.FirstOrDefault() ?? throw new InvalidOperationException("机场没有可用跑道数据。");
		return new { airport, runway = r["runway_identifier"].Replace("RW", ""), lengthMeters = Math.Round(N(r, "runway_length") * .3048), elevation = N(r, "landing_threshold_elevation"), bearing = N(r, "runway_magnetic_bearing") };
	}
	/// <summary>
	/// Fills a draft for planning: normalises codes, validates airline and flight number, estimates
	/// loads for a distance, then chooses an alternate and runways where the user did not set them.
	/// Throws on an invalid airline or flight number, unknown airports or identical airports. The
	/// returned dictionary comes from AircraftLoadPlanner and carries the autoFields and
	/// manualFields lists.
	/// </summary>
	public Dictionary<string, string> Complete(IReadOnlyDictionary<string, string> input)
	{
		var d = input.ToDictionary(x => x.Key, x => x.Value.Trim());
		// Listed fields are upper-cased when present; airline, departure, arrival and aircraft are
		// always created, so the indexing by those keys below cannot fail.
		foreach (var key in new[] { "airline", "departure", "arrival", "alternate", "aircraft", "airframeVariant", "runway", "arrivalRunway", "sid", "star", "weatherIcao" })
			if (d.ContainsKey(key) || key is "airline" or "departure" or "arrival" or "aircraft") d[key] = d.GetValueOrDefault(key, "").ToUpperInvariant();
		// True when the identifier starts with one of the listed two-letter prefixes; the flag
		// passed to the load planner needs both airports to match.
		bool China(string id) => new[] { "ZB", "ZG", "ZH", "ZJ", "ZL", "ZP", "ZS", "ZU", "ZW", "ZY" }.Any(id.StartsWith);
		// A listed two-character airline code is replaced by its mapped three-letter designator;
		// other codes are kept.
		if (new Dictionary<string, string> { ["CZ"] = "CSN", ["CA"] = "CCA", ["MU"] = "CES", ["HU"] = "CHH", ["MF"] = "CXA", ["ZH"] = "CSZ", ["3U"] = "CSC", ["SC"] = "CDG", ["HO"] = "DKH", ["9C"] = "CQH" }.TryGetValue(d["airline"], out string? designator)) d["airline"] = designator;
		if (!Regex.IsMatch(d.GetValueOrDefault("airline", ""), "^[A-Z0-9]{2,3}$") || !Regex.IsMatch(d.GetValueOrDefault("flightNo", ""), "^[0-9]{1,4}$")) throw new InvalidOperationException("请填写航司代码和 1–4 位航班号。");
		var profile = AircraftProfiles.Resolve(d["aircraft"], d.GetValueOrDefault("airframeVariant"));
		using var db = new SqliteRead(Database);
		var dep = Airport(db, d["departure"]) ?? throw new InvalidOperationException("出发机场不在当前导航库。");
		var arr = Airport(db, d["arrival"]) ?? throw new InvalidOperationException("到达机场不在当前导航库。");
		if (dep.Ident == arr.Ident) throw new InvalidOperationException("出发与到达机场不能相同。");
		// The first estimate uses the great-circle distance plus 8%; for example, 500 NM becomes
		// 540 NM.
		double distance = Distance(dep, arr) * 1.08;
		bool detailedRoute = false;
		Dictionary<string, string> Estimate(double nm) => AircraftLoadPlanner.Complete(d, profile, nm, Bearing(dep, arr), China(dep.Ident) && China(arr.Ident), DateTimeOffset.UtcNow);
		var estimate = Estimate(distance);
		// A typed route is checked once cruise and speed are filled, then the loads follow its distance.
		if (d.GetValueOrDefault("route", "").Length > 0) { var route = CheckDetached(estimate); if (route.Valid) { distance = route.DistanceNm; detailedRoute = true; estimate = Estimate(distance); } }
		// autoFields and manualFields are comma lists; auto grows as the alternate and runways are
		// chosen here and is written back at the end.
		var auto = estimate["autoFields"].Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
		var manual = estimate["manualFields"].Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
		// An alternate is chosen when none is set, or when the current one was auto-filled and not
		// overridden; otherwise the given alternate must exist in the database.
		if (estimate.GetValueOrDefault("alternate", "").Length == 0 || auto.Contains("alternate") && !manual.Contains("alternate"))
		{
			// Candidates lie in a ±3 degree box around the arrival, exclude the arrival itself and
			// need longest-runway surface code H.
			var row = db.Query("SELECT * FROM tbl_pa_airports WHERE airport_identifier<>" + SqliteRead.Value(arr.Ident) + " AND longest_runway_surface_code='H' AND airport_ref_latitude BETWEEN " + (arr.Latitude - 3).ToString(CultureInfo.InvariantCulture) + " AND " + (arr.Latitude + 3).ToString(CultureInfo.InvariantCulture) + " AND airport_ref_longitude BETWEEN " + (arr.Longitude - 3).ToString(CultureInfo.InvariantCulture) + " AND " + (arr.Longitude + 3).ToString(CultureInfo.InvariantCulture));
			// Takes the nearest candidate more than 25 NM from the arrival; if none qualifies, the
			// alternate is left unchanged.
			var alternate = row.Select(r => Airport(db, r["airport_identifier"])).Where(p => p is not null && Distance(p, arr) > 25).OrderBy(p => Distance(p!, arr)).FirstOrDefault();
			if (alternate is not null) { estimate["alternate"] = alternate.Ident; auto.Add("alternate"); }
		}
		else if (Airport(db, estimate["alternate"]) is null) throw new InvalidOperationException("备降机场不在当前导航库。");
		foreach (var (field, airport) in new[] { ("runway", dep.Ident), ("arrivalRunway", arr.Ident) })
		{
			// A runway already set is kept unless it was auto-filled and not marked manual.
			if (estimate.GetValueOrDefault(field, "").Length > 0 && (!auto.Contains(field) || manual.Contains(field))) continue;
			// Longest runway with a positive, parsable length, with ties ordered by identifier;
			// the RW prefix is removed before storing.
			var longest = db.Query("SELECT runway_identifier,runway_length FROM tbl_pg_runways WHERE airport_identifier=" + SqliteRead.Value(airport) + " ORDER BY CAST(runway_length AS REAL) DESC,runway_identifier").FirstOrDefault(r => double.TryParse(r["runway_length"], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var length) && length > 0);
			if (longest is not null) { estimate[field] = longest["runway_identifier"].Replace("RW", "").ToUpperInvariant(); auto.Add(field); }
		}
		estimate["planningNote"] += " AUTO 跑道选自本机导航库最长有效跑道，未获得实时风时不声称迎风最优；SID/STAR 未确认衔接时保留由 ATC 指定。";
		estimate["autoFields"] = string.Join(',', auto.Order());
		estimate["distanceBasis"] = detailedRoute ? "已校验航路" : "机场大圆航程 + 8% 规划余量";
		estimate["planningNote"] += " 航程依据：" + estimate["distanceBasis"] + "；机型发动机耗油未单独标定，CFM/IAE并非精确性能值。货物同时受保守货物规划上限和零燃油重量预算约束；除来源明确的型号外，不宣称各货舱结构认证限制。";
		return estimate;
	}
	/// <summary>
	/// Regenerates route candidates for the draft's airport pair. A new revision starts first, so
	/// the old candidates and Result are cleared at once and any older call stops adding. Sources
	/// are tried in order: the imported OFP route, the public search (cached six hours per pair),
	/// database airway routes, then plain DCT, until three valid distinct routes exist. Candidates
	/// become visible only at the end, and only if this call is still the newest.
	/// </summary>
	public async Task GenerateRoutes(IReadOnlyDictionary<string, string> draft, JsonElement? imported)
	{
		int generation = BeginPlanningRevision();
		var candidates = new List<RouteOption>(); string note = ""; var d = draft.ToDictionary(x => x.Key, x => x.Value); string dep = D(d, "departure"), arr = D(d, "arrival");
		// Adds a route only while this call is current, fewer than three are held and the route
		// text is new. It is checked detached with SID and STAR cleared, and a route that fails
		// the check is dropped without a message.
		void Add(string route, string title, string source, string url, bool generated)
		{
			if (generation != routeGeneration || candidates.Count >= 3 || candidates.Any(c => c.Route == route)) return;
			var next = new Dictionary<string, string>(d) { ["route"] = route, ["sid"] = "", ["star"] = "" };
			var check = Check(next, false);
			if (check.Valid) candidates.Add(new(Guid.NewGuid().ToString("N"), title, route, source, url, check.DistanceNm, generated));
		}
		// The imported OFP is used only when it has the same departure and arrival; its SID and
		// STAR words are stripped before checking.
		if (imported is { } ofp && OfpField(ofp, "origin", "icao_code") == dep && OfpField(ofp, "destination", "icao_code") == arr)
		{
			var next = new Dictionary<string, string>(d) { ["route"] = OfpField(ofp, "general", "route") };
			var extracted = ExtractProcedures(next);
			Add(extracted.GetValueOrDefault("route", next["route"]), "已导入放行航路", "SimBrief OFP · 当前机场对", "", false);
		}
		try
		{
			// Responses are limited to 2 MiB and nine seconds.
			using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(9), MaxResponseContentBufferSize = 2_097_152 };
			http.DefaultRequestHeaders.UserAgent.ParseAdd(ProductVersion.UserAgent);
			var cache = Path.Combine(root, "RouteCache"); Directory.CreateDirectory(cache);
			var file = Path.Combine(cache, dep + "-" + arr + ".json");
			string body;
			// A cache file younger than six hours is used instead of the network; a fresh response
			// replaces the file.
			if (File.Exists(file) && File.GetLastWriteTimeUtc(file) > DateTime.UtcNow.AddHours(-6)) body = await File.ReadAllTextAsync(file);
			else { body = await http.GetStringAsync("https://api.flightplandatabase.com/search/plans?fromICAO=" + Uri.EscapeDataString(dep) + "&toICAO=" + Uri.EscapeDataString(arr) + "&limit=3&includeRoute=true&sort=updated"); await File.WriteAllTextAsync(file, body); }
			using var response = JsonDocument.Parse(body);
			foreach (var plan in response.RootElement.EnumerateArray())
			{
				if (!plan.TryGetProperty("route", out var route) || !route.TryGetProperty("nodes", out var nodes)) continue;
				var id = plan.GetProperty("id").ToString();
				// Only FIX, VOR and NDB nodes are kept, without the airports themselves, and they
				// are joined with DCT: A, B, C gives 'A DCT B DCT C'.
				string r = string.Join(" DCT ", nodes.EnumerateArray().Where(n => n.GetProperty("type").GetString() is "FIX" or "VOR" or "NDB").Select(n => n.GetProperty("ident").GetString()!).Where(n => n != dep && n != arr));
				if (r.Length > 0) Add(r, "公开计划候选", "Flight Plan Database · 社区航路，非已核实实飞记录", "https://flightplandatabase.com/plan/" + id, false);
			}
		}
		catch (Exception x) { note = "公开航路查询不可用：" + x.GetType().Name + "。已使用本机导航库生成模拟建议。"; }
		// A network, parse or cache failure only sets the note. The generation is checked again
		// because a newer call may have started during the awaits.
		if (generation != routeGeneration) return;
		using var db = new SqliteRead(Database);
		var departureAirport = Airport(db, dep) ?? throw new InvalidOperationException("出发机场不在当前导航库。");
		var arrivalAirport = Airport(db, arr) ?? throw new InvalidOperationException("到达机场不在当前导航库。");
		// Up to three airway searches; variations above 0 penalise points used by earlier
		// candidates, which pushes them towards other tracks.
		for (int i = 0; i < 3 && candidates.Count < 3; i++)
		{
			string r = AirwayRoute(db, departureAirport, arrivalAirport, i, candidates);
			if (r.Length > 0) Add(r, i == 0 ? "导航库 · 最短航路" : "导航库 · 备选走向", "QUAVANO EFB 模拟建议 · AIRAC " + Cycle, "", true);
		}
		// DCT is the last resort; it still needs the other draft fields, such as cruise, to pass
		// Check.
		if (candidates.Count < 3) Add("DCT", "直接航段", "QUAVANO EFB 模拟建议 · 不代表管制许可", "", true);
		if (generation != routeGeneration) return;
		// Reaching this point with no candidates means every source failed; the exception leaves
		// the cleared state in place.
		if (candidates.Count == 0) throw new InvalidOperationException("没有通过本机航点校验的航路。");
		// A final test under the lock makes sure a reset between the earlier test and publication
		// is respected.
		lock (planningStateGate)
		{
			if (generation != routeGeneration) return;
			// Result is cleared because a new candidate list supersedes any earlier check.
			Candidates = candidates; RouteSearchNote = note; Result = null;
		}
	}
	/// <summary>
	/// Finds a route between two airports with Dijkstra's algorithm over airway segments near them.
	/// Nodes are fixes keyed by ident and rounded position, edges join consecutive airway fixes
	/// weighted by distance, and each airport links directly to nearby fixes. Returns route text
	/// such as 'A@R J1 C DCT D@R', an empty string when no path exists or the longitude span
	/// exceeds 150 degrees, or 'DCT' when the path has no intermediate fix.
	/// </summary>
	string AirwayRoute(SqliteRead db, NavPoint start, NavPoint finish, int variation, IReadOnlyList<RouteOption> candidates)
	{
		string F(double v) => v.ToString(CultureInfo.InvariantCulture);
		// Ident plus four-decimal position, so same-named fixes in different places stay separate
		// nodes.
		string Key(NavPoint p) => p.Ident + "|" + p.Latitude.ToString("F4", CultureInfo.InvariantCulture) + "|" + p.Longitude.ToString("F4", CultureInfo.InvariantCulture);
		NavPoint P(Dictionary<string, string> r) => new(r["waypoint_identifier"], r["waypoint_identifier"], N(r, "waypoint_latitude"), N(r, "waypoint_longitude"), "Intersection", "", r["icao_code"]);
		// Fixes reached by DCT are written as IDENT@REGION so that Check resolves them without
		// ambiguity.
		string Direct(NavPoint point) => point.Ident + (point.Region.Length > 0 ? "@" + point.Region : "");
		// Direct is safer than a few degrees of false Mercator wrap-around into a distant airway segment.
		if (Math.Abs(start.Longitude - finish.Longitude) > 150) return "";
		// Airway rows within 5 degrees of the box spanned by both airports, at most 60000, ordered
		// by airway and sequence so that each group below is in route order.
		var query = "SELECT * FROM tbl_er_enroute_airways WHERE waypoint_latitude BETWEEN " + F(Math.Min(start.Latitude, finish.Latitude) - 5) + " AND " + F(Math.Max(start.Latitude, finish.Latitude) + 5) + " AND waypoint_longitude BETWEEN " + F(Math.Min(start.Longitude, finish.Longitude) - 5) + " AND " + F(Math.Max(start.Longitude, finish.Longitude) + 5) + " ORDER BY area_code,route_identifier,route_identifier_postfix,CAST(seqno AS INTEGER) LIMIT 60000";
		var rows = db.Query(query);
		var points = new Dictionary<string, NavPoint>();
		var edges = new Dictionary<string, List<(string To, double Minutes, string Airway)>>();
		// Adds or replaces a node and makes sure it has an edge list.
		void Point(NavPoint p) { var key = Key(p); points[key] = p; if (!edges.ContainsKey(key)) edges[key] = []; }
		foreach (var group in rows.GroupBy(r => r["area_code"] + "|" + r["route_identifier"] + "|" + r["route_identifier_postfix"]))
		{
			var ordered = group.ToArray();
			for (int i = 0; i < ordered.Length - 1; i++)
			{
				var a = ordered[i]; var b = ordered[i + 1];
				// No edge leaves a row whose description code has E as its second character, and
				// sequence gaps outside 1–10 are treated as breaks.
				if (a["waypoint_description_code"].Length > 1 && a["waypoint_description_code"][1] == 'E' || int.Parse(b["seqno"]) - int.Parse(a["seqno"]) is < 1 or > 10) continue;
				NavPoint p = P(a), n = P(b);
				double m = Distance(p, n);
				// Segments longer than 300 NM are ignored.
				if (m > 300) continue;
				Point(p); Point(n);
				// For variation > 0, a segment starting at a point written as IDENT@… in any
				// earlier candidate costs 2.5 times its length.
				double weight = m * (variation > 0 && candidates.Any(c => c.Route.Split(' ').Any(t => t.StartsWith(p.Ident + "@"))) ? 2.5 : 1);
				string id = a["route_identifier"];
				// direction_restriction F gives only the forward edge, B only the reverse edge,
				// and any other value both.
				if (a["direction_restriction"] != "B") edges[Key(p)].Add((Key(n), weight, id));
				if (a["direction_restriction"] != "F") edges[Key(n)].Add((Key(p), weight, id));
			}
		}
		// The airway nodes are captured before the airports are added, so the two airports are
		// never linked directly to each other.
		var near = points.Values.ToArray();
		Point(start); Point(finish);
		// Each airport links both ways to at most its 20 nearest airway nodes within 180 NM, at
		// 1.7 times the distance, so airways are favoured over long direct legs.
		foreach (var endpoint in new[] { start, finish })
			foreach (var direct in near.Select(p => new { Point = p, Distance = Distance(endpoint, p) }).Where(p => p.Distance < 180).OrderBy(p => p.Distance).Take(20))
			{ edges[Key(endpoint)].Add((Key(direct.Point), direct.Distance * 1.7, "DCT")); edges[Key(direct.Point)].Add((Key(endpoint), direct.Distance * 1.7, "DCT")); }
		// Lazy Dijkstra: a queue entry is skipped when its cost exceeds the best known, and the
		// search stops as soon as the finish is dequeued.
		var queue = new PriorityQueue<string, double>(); var best = new Dictionary<string, double> { [Key(start)] = 0 }; var previous = new Dictionary<string, (string, string)>();
		queue.Enqueue(Key(start), 0);
		while (queue.TryDequeue(out var key, out var cost))
		{
			if (cost > best[key]) continue;
			if (key == Key(finish)) break;
			foreach (var (to, weight, id) in edges[key])
			{
				double next = cost + weight;
				if (best.TryGetValue(to, out var old) && old <= next) continue;
				best[to] = next; previous[to] = (key, id); queue.Enqueue(to, next);
			}
		}
		// No predecessor for the finish means it was not reachable.
		if (!previous.ContainsKey(Key(finish))) return "";
		var path = new List<(NavPoint Point, string Airway)>(); string at = Key(finish);
		// Walks predecessors back to the start. The start itself is not in path, so path[0] is the
		// first fix and the last entry is the finish.
		while (at != Key(start)) { var previousStep = previous[at]; path.Add((points[at], previousStep.Item2)); at = previousStep.Item1; }
		path.Reverse();
		var tokens = new List<string>();
		// The first fix is always entered as a direct fix.
		if (path.Count > 1) tokens.Add(Direct(path[0].Point));
		// The last entry, the arrival airport, is never emitted because Check adds the airports
		// itself. Consecutive steps on one airway collapse into 'AIRWAY EXIT', and DCT steps stay
		// one per fix. Example: path A(DCT), B(J1), C(J1), D(DCT), ARR gives 'A@R J1 C DCT D@R'.
		for (int i = 1; i < path.Count - 1; i++)
		{
			string airway = path[i].Airway;
			int until = i;
			// DCT segments must keep the intermediate fixes, otherwise airport-to-airport direct paths look like two hops.
			while (airway != "DCT" && until + 1 < path.Count - 1 && path[until + 1].Airway == airway) until++;
			tokens.Add(airway);
			tokens.Add(airway == "DCT" ? Direct(path[until].Point) : path[until].Point.Ident);
			i = until;
		}
		return tokens.Count > 0 ? string.Join(" ", tokens) : "DCT";
	}
	/// <summary>
	/// Returns airports, and in IFR mode also VORs and airway segments, inside a map box given as
	/// JSON. Requests over 1000 characters, invalid or inverted boxes, zoom outside 6–20 and boxes
	/// larger than 30 by 45 degrees throw, and a missing property throws from GetProperty.
	/// </summary>
	public object MapFeatures(string request)
	{
		// Round-trip formatting keeps full precision in the SQL bounds.
		string F(double v) => v.ToString("R", CultureInfo.InvariantCulture);
		if (request.Length > 1_000) throw new InvalidOperationException("无效导航范围。");
		using var doc = JsonDocument.Parse(request); var q = doc.RootElement;
		double Read(string key) => q.GetProperty(key).GetDouble();
		double s = Read("south"), n = Read("north"), w = Read("west"), e = Read("east"); int zoom = q.GetProperty("zoom").GetInt32(); bool ifr = q.GetProperty("mode").GetString() == "ifr";
		if (!new[] { s, n, w, e }.All(double.IsFinite) || s < -85 || n > 85 || w < -180 || e > 180 || s >= n || w >= e || zoom < 6 || zoom > 20 || n - s > 30 || e - w > 45) throw new InvalidOperationException("请放大到区域地图后查看导航数据。");
		if (!File.Exists(Database)) throw new InvalidOperationException("未连接本机导航数据库；请在飞行计划中选择导航库。");
		using var db = new SqliteRead(Database);
		string Box(string lat, string lon) => $"{lat} BETWEEN {F(s)} AND {F(n)} AND {lon} BETWEEN {F(w)} AND {F(e)}";
		var airports = new List<object>();
		// One row more than the shown limit is requested, so that truncated can be reported.
		foreach (var r in db.Query("SELECT airport_identifier id,airport_name name,airport_ref_latitude lat,airport_ref_longitude lon FROM tbl_pa_airports WHERE " + Box("airport_ref_latitude", "airport_ref_longitude") + " LIMIT 401"))
			airports.Add(new { id = r["id"], name = r["name"], lat = N(r, "lat"), lon = N(r, "lon"), type = "airport" });
		// VORs share the airports list, so the truncation test counts them too.
		if (ifr) foreach (var r in db.Query("SELECT navaid_identifier id,navaid_name name,navaid_latitude lat,navaid_longitude lon,navaid_frequency frequency FROM tbl_d_vhfnavaids WHERE " + Box("navaid_latitude", "navaid_longitude") + " LIMIT 401"))
			airports.Add(new { id = r["id"], name = r["name"], lat = N(r, "lat"), lon = N(r, "lon"), type = "vor", frequency = r["frequency"] });
		var segments = new List<object>();
		// LEAD over each airway partition pairs every fix with the next one. A pair is kept when
		// both ends lie in the box, the sequence gap is 1–10 and the first fix's description code
		// has no E in second place; a pair with a next fix is added only if it is at most 300 NM
		// long.
		if (ifr) foreach (var r in db.Query("SELECT * FROM (SELECT route_identifier id,seqno,waypoint_description_code description,LEAD(seqno) OVER a nextSeq,waypoint_identifier fix,waypoint_latitude lat,waypoint_longitude lon,LEAD(waypoint_identifier) OVER a nextFix,LEAD(waypoint_latitude) OVER a lat2,LEAD(waypoint_longitude) OVER a lon2 FROM tbl_er_enroute_airways WINDOW a AS (PARTITION BY area_code,route_identifier,route_identifier_postfix ORDER BY CAST(seqno AS INTEGER))) WHERE SUBSTR(description,2,1)<>'E' AND CAST(nextSeq AS INTEGER)-CAST(seqno AS INTEGER) BETWEEN 1 AND 10 AND " + Box("lat", "lon") + " AND " + Box("lat2", "lon2") + " LIMIT 2001"))
			if (r["lat2"].Length > 0) { double lat1 = N(r, "lat"), lon1 = N(r, "lon"), lat2 = N(r, "lat2"), lon2 = N(r, "lon2"); if (Distance(new("", "", lat1, lon1, "Intersection", "", ""), new("", "", lat2, lon2, "Intersection", "", "")) <= 300) segments.Add(new { id = r["id"], from = r["fix"], to = r["nextFix"], fromLat = lat1, fromLon = lon1, toLat = lat2, toLon = lon2 }); }
		return new { airac = Cycle, airports, segments, truncated = airports.Count >= 401 || segments.Count >= 2000 };
	}
	/// <summary>
	/// Reads a query property as trimmed upper-case text; a non-object query, including the default
	/// value, gives empty strings.
	/// </summary>
	static string Q(JsonElement q, string key) => q.ValueKind == JsonValueKind.Object && q.TryGetProperty(key, out var value) ? value.ToString().Trim().ToUpperInvariant() : "";
	/// <summary>
	/// Removes RW anywhere in the value; for example, ' rw27r ' becomes '27R'.
	/// </summary>
	static string Rwy(string value) => value.Trim().ToUpperInvariant().Replace("RW", "");
	/// <summary>
	/// Reads a procedure row's position; returns false when coordinates are missing, unparsable or
	/// invalid, or when the ident is empty.
	/// </summary>
	static bool Coordinate(Dictionary<string, string> r, out ProcedurePoint point)
	{
		point = new ProcedurePoint("", 0, 0);
		if (!double.TryParse(r.GetValueOrDefault("waypoint_latitude"), NumberStyles.Float, CultureInfo.InvariantCulture, out double lat) || !double.TryParse(r.GetValueOrDefault("waypoint_longitude"), NumberStyles.Float, CultureInfo.InvariantCulture, out double lon) || !MapPosition.Valid(lat, lon)) return false;
		point = new ProcedurePoint(r.GetValueOrDefault("waypoint_identifier", ""), lat, lon);
		return point.Ident.Length > 0;
	}
	/// <summary>
	/// True when the transition applies to the runway: empty or ALL always match, as does the exact
	/// designator, and a number ending in B matches that runway number with any L, R or C. Example:
	/// RW09B matches 09L and 09R.
	/// </summary>
	static bool RunwayMatch(string transition, string runway)
	{
		string t = Rwy(transition), r = Rwy(runway);
		return (t is "ALL" or "" || t == r || (t.EndsWith('B') && t[..^1] == r.TrimEnd('L', 'R', 'C')));
	}
	/// <summary>
	/// Groups procedure rows by route type and transition. Runway transitions are kept only when a
	/// runway is given and matches, and other transitions only when empty, ALL or equal to the
	/// connection fix. Groups sort by the route-type pairs 1/4, 2/5 and 3/6, then others, and then
	/// by key.
	/// </summary>
	static List<IGrouping<string, Dictionary<string, string>>> ProcedureGroups(List<Dictionary<string, string>> rows, string runway, string connection, bool sid)
		=> rows.GroupBy(r => r.GetValueOrDefault("route_type", "") + "|" + r.GetValueOrDefault("transition_identifier", ""))
			.Where(g => { string t = g.First().GetValueOrDefault("transition_identifier", ""); return t.StartsWith("RW", StringComparison.Ordinal) ? runway.Length > 0 && RunwayMatch(t, runway) : t.Length == 0 || t == "ALL" || t == connection; })
			.OrderBy(g => g.First().GetValueOrDefault("route_type", "") is "1" or "4" ? 0 : g.First().GetValueOrDefault("route_type", "") is "2" or "5" ? 1 : g.First().GetValueOrDefault("route_type", "") is "3" or "6" ? 2 : 3)
			.ThenBy(g => g.Key, StringComparer.Ordinal)
			.ToList();
	/// <summary>
	/// True when the procedure links the runway to the connection fix at the position the query
	/// gives. Both names must be set. If the procedure has runway transitions, one must match. No
	/// selected row may need authorisation. The SID's last point with coordinates, or the STAR's
	/// first, must be the connection fix and lie within 1 NM of connectionLat/connectionLon.
	/// </summary>
	static bool Connects(List<Dictionary<string, string>> rows, string runway, string connection, JsonElement query, bool sid)
	{
		if (runway.Length == 0 || connection.Length == 0) return false;
		var runwayRows = rows.Where(r => r.GetValueOrDefault("transition_identifier", "").StartsWith("RW", StringComparison.Ordinal)).ToArray();
		if (runwayRows.Length > 0 && !runwayRows.Any(r => RunwayMatch(r["transition_identifier"], runway))) return false;
		var groups = ProcedureGroups(rows, runway, connection, sid).SelectMany(g => g.OrderBy(r => double.TryParse(r.GetValueOrDefault("seqno"), out double n) ? n : 0)).ToArray();
		if (groups.Length == 0 || groups.Any(r => r.GetValueOrDefault("authorization_required", "").Trim().Length > 0)) return false;
		var connectionPoints = groups.Select(r => Coordinate(r, out var p) ? p : null).Where(p => p is not null).ToArray();
		if (connectionPoints.Length == 0) return false;
		var point = sid ? connectionPoints[^1] : connectionPoints[0];
		return point!.Ident.Equals(connection, StringComparison.OrdinalIgnoreCase) && double.TryParse(Q(query,"connectionLat"),NumberStyles.Float,CultureInfo.InvariantCulture,out var lat) && double.TryParse(Q(query,"connectionLon"),NumberStyles.Float,CultureInfo.InvariantCulture,out var lon) && MapPosition.Valid(lat, lon) && Distance(new("","",lat,lon,"Intersection","",""), new("","",point.Lat,point.Lon,"Intersection","","")) < 1;
	}
	/// <summary>
	/// Lists an airport's runways (longest first) and its SID and STAR names with recommendations.
	/// The query's runway defaults to the longest, and a procedure is recommended only when that
	/// runway exists and Connects succeeds. An invalid code or a missing database gives empty
	/// lists.
	/// </summary>
	public object ProcedureOptions(string airport, JsonElement query = default)
	{
		airport = airport.Trim().ToUpperInvariant();
		if (!Regex.IsMatch(airport, "^[A-Z0-9]{4}$") || !File.Exists(Database)) return new { runways = Array.Empty<string>(), sid = Array.Empty<string>(), star = Array.Empty<string>(), options = new { runways = Array.Empty<ProcedureChoice>(), sid = Array.Empty<ProcedureChoice>(), star = Array.Empty<ProcedureChoice>() } };
		using var db = new SqliteRead(Database);
		var filter = " WHERE airport_identifier=" + SqliteRead.Value(airport);
		// Unparsable lengths sort as 0.
		var runwaysRaw = db.Query("SELECT * FROM tbl_pg_runways" + filter).OrderByDescending(r => double.TryParse(r.GetValueOrDefault("runway_length"), out var n) ? n : 0).ThenBy(r => r["runway_identifier"]).ToArray();
		string longest = runwaysRaw.FirstOrDefault()?.GetValueOrDefault("runway_identifier") ?? "";
		// Lengths are shown in metres, and only the longest runway is marked recommended.
		var runways = runwaysRaw.Select(r => new ProcedureChoice(r["runway_identifier"], Rwy(r["runway_identifier"]) + " · " + Math.Round(N(r, "runway_length") * .3048).ToString("N0", CultureInfo.InvariantCulture) + " 米", r["runway_identifier"] == longest, r["runway_identifier"] == longest ? "长度优先候选；仍需核对风、ATC、通告与飞机性能。" : "导航库有效跑道；需核对风、ATC与性能。")).ToArray();
		// Region qualifiers are dropped from the connection fix.
		string rwy = Q(query, "runway"), fix = Q(query, "connectionFix").Split('@')[0];
		if (rwy.Length == 0) rwy = longest;
		bool valid = runwaysRaw.Any(r => Rwy(r["runway_identifier"]) == Rwy(rwy));
		ProcedureChoice[] Choices(string table, bool sid)
		{
			// One choice per procedure identifier, with recommended ones first and then in
			// alphabetical order.
			return db.Query("SELECT * FROM " + table + filter + " ORDER BY procedure_identifier,route_type,transition_identifier,CAST(seqno AS INTEGER)").GroupBy(r => r["procedure_identifier"]).Select(g =>
				{
					var all = g.ToList(); bool ok = valid && Connects(all, rwy, fix, query, sid);
					return new ProcedureChoice(g.Key, g.Key, ok, ok ? "匹配跑道 " + Rwy(rwy) + " 与航路点 " + fix + "；需按 ATC 和航图核对约束。" : "可手动选择；尚未确认跑道及航路衔接。");
				}).OrderByDescending(r => r.Recommended).ThenBy(r => r.Value).ToArray();
		}
		var sid = Choices("tbl_pd_sids", true);
		var star = Choices("tbl_pe_stars", false);
		return new { runways = runways.Select(r => r.Value).ToArray(), sid = sid.Select(x => x.Value).ToArray(), star = star.Select(x => x.Value).ToArray(), options = new { runways, sid, star }, note = "推荐基于导航库长度或跑道/航点衔接，并非实时管制许可。" };
	}
	/// <summary>
	/// Returns drawable segments for a runway or a SID/STAR. A runway is drawn from its threshold
	/// to the reciprocal threshold, or to an estimated end. A procedure is split into polylines
	/// wherever the legs cannot be joined. Unknown airports, values, fields or procedures throw.
	/// </summary>
	public object ProcedurePreview(JsonElement query)
	{
		string airport = Q(query, "airport"), field = Q(query, "field"), value = Q(query, "value"), runway = Q(query, "runway"), fix = Q(query, "connectionFix").Split('@')[0];
		if (!Regex.IsMatch(airport, "^[A-Z0-9]{4}$") || !Regex.IsMatch(value, "^[A-Z0-9_-]{1,24}$") || !File.Exists(Database)) throw new InvalidOperationException("请选择当前导航库中的机场和程序。");
		using var db = new SqliteRead(Database);
		var segments = new List<List<ProcedurePoint>>(); var first = new List<ProcedurePoint>(); bool matches = false; int skipped = 0;
		if (field is "RUNWAY" or "ARRIVALRUNWAY")
		{
			var runways = db.Query("SELECT * FROM tbl_pg_runways WHERE airport_identifier=" + SqliteRead.Value(airport));
			var target = runways.FirstOrDefault(r => Rwy(r["runway_identifier"]) == Rwy(value)) ?? throw new InvalidOperationException("跑道不属于当前机场。");
			var threshold = new ProcedurePoint(target["runway_identifier"], N(target, "runway_latitude"), N(target, "runway_longitude"));
			string digit = Rwy(value);
			if (!int.TryParse(new string(digit.TakeWhile(char.IsDigit).ToArray()), out var number)) throw new InvalidOperationException("无效跑道编号。");
			string suffix = new string(digit.SkipWhile(char.IsDigit).ToArray());
			// The reciprocal designator is ((n + 17) % 36) + 1 with L and R swapped: 09L gives
			// 27R, 36 gives 18 and 18 gives 36.
			string opposite = ((number + 17) % 36 + 1).ToString("00") + (suffix == "L" ? "R" : suffix == "R" ? "L" : suffix);
			var reciprocal = runways.FirstOrDefault(r => Rwy(r["runway_identifier"]) == opposite);
			ProcedurePoint end;
			// Without a reciprocal, the end is projected along the true bearing using the
			// feet-to-metre and metres-per-nautical-mile factors and 60 NM per degree of latitude,
			// with longitude scaled by cos(latitude).
			if (reciprocal is not null) end = new(reciprocal["runway_identifier"], N(reciprocal, "runway_latitude"), N(reciprocal, "runway_longitude"));
			else { double lengthNm=N(target,"runway_length")*.3048/1852; double bearing=N(target,"runway_true_bearing")*Math.PI/180; end=new("跑道末端示意",threshold.Lat+lengthNm*Math.Cos(bearing)/60,threshold.Lon+lengthNm*Math.Sin(bearing)/(60*Math.Cos(threshold.Lat*Math.PI/180))); }
			segments.Add([threshold,end]); first.AddRange(segments[0]);
		}
		else
		{
			bool sid = field == "SID"; if (!sid && field != "STAR") throw new InvalidOperationException("不支持的程序类型。");
			string table = sid ? "tbl_pd_sids" : "tbl_pe_stars";
			var allRows = db.Query("SELECT * FROM " + table + " WHERE airport_identifier=" + SqliteRead.Value(airport) + " AND procedure_identifier=" + SqliteRead.Value(value) + " ORDER BY route_type,transition_identifier,CAST(seqno AS INTEGER)");
			if (allRows.Count == 0) throw new InvalidOperationException("程序不属于当前机场或当前导航周期。");
			// matches needs the chosen runway to exist at the airport and Connects to succeed.
			matches = db.Query("SELECT runway_identifier FROM tbl_pg_runways WHERE airport_identifier=" + SqliteRead.Value(airport)).Any(r => Rwy(r["runway_identifier"])==Rwy(runway)) && Connects(allRows,runway,fix,query,sid);
			foreach (var grouped in ProcedureGroups(allRows, runway, fix, sid))
			{
				var rows = grouped.OrderBy(r => double.TryParse(r.GetValueOrDefault("seqno"), out double n) ? n : 0);
				var current = new List<ProcedurePoint>();
				// Ends the current polyline; empty polylines are not added.
				void Close() { if (current.Count > 0) segments.Add(current); current = new(); }
				foreach (var r in rows)
				{
					// A row without usable coordinates breaks the line and counts as skipped.
					if (!Coordinate(r, out var point)) { Close(); skipped++; continue; }
					first.Add(point);
					string track = r.GetValueOrDefault("path_termination", "");
					// IF always starts a new polyline at its point.
					if (track=="IF") { Close(); current.Add(point); }
					else if (track is "TF" or "DF")
					{
						// TF and DF extend the line unless the jump from the previous point
						// exceeds 250 NM.
						if (current.Count > 0 && Distance(new("","",current[^1].Lat,current[^1].Lon,"Intersection","",""),new("","",point.Lat,point.Lon,"Intersection","",""))>250) Close();
						current.Add(point);
					}
					else
					{
						// Other leg types break the line and count as skipped; CF, RF and AF still
						// start the next line at their fix, and every coordinated point is still
						// listed in points.
						Close();
						if (track is "CF" or "RF" or "AF") current.Add(point);
						skipped++;
					}
					// An E as the second character of the description code ends the line after
					// this point.
					if (r.GetValueOrDefault("waypoint_description_code", "").Length > 1 && r.GetValueOrDefault("waypoint_description_code", "")[1] == 'E') Close();
				}
				Close();
			}
		}
		// points lists every coordinated fix; the skipped count only decides whether the note
		// about undrawn legs is added.
		return new { airport, field = field.ToLowerInvariant(), value, segments, points = first, matches, message = field is "RUNWAY" or "ARRIVALRUNWAY" ? "所选跑道位置；请按实际机场航图使用。" : (matches ? "已确认与当前航路点衔接。" : "尚未确认与当前航路点衔接。") + (skipped > 0 ? " 雷达引导、弧线或缺坐标航段未绘制，间断处不连线。" : "") + " 程序示意不替代航图与 ATC 许可。" };
	}
	/// <summary>
	/// Returns the value of the first of the three keys that holds exactly three letters, or an
	/// empty string.
	/// </summary>
	public static string AirportIataCode(IReadOnlyDictionary<string, string> metadata)
	{
		foreach (var key in new[] { "ata_iata_code", "iata_code", "iata_designator" })
		{
			var value = metadata.GetValueOrDefault(key, "").Trim().ToUpperInvariant();
			if (Regex.IsMatch(value, "^[A-Z]{3}$")) return value;
		}
		return "";
	}
	/// <summary>
	/// Builds a SimBrief-style OFP payload from the draft. The draft is completed first and then
	/// validated by a committing Check (an invalid plan throws), and BuildOfpJson supplies
	/// airports, aircraft, weights and fuel. An optional template file contributes its fetch and
	/// params sections. Weather, NOTAM and FIR fields are set empty, and the HTML briefing is
	/// rendered from the payload itself before PayloadConsistency normalises it.
	/// </summary>
	public JsonElement SimBriefPayload(IReadOnlyDictionary<string, string> draft)
	{
		draft = Complete(draft);
		var profile = AircraftProfiles.Resolve(D(draft, "aircraft"), D(draft, "airframeVariant"));
		var check = Check(draft);
		if (!check.Valid) throw new InvalidOperationException(string.Join("\n", check.Errors));
		var ofp = BuildOfpJson(draft);
		string template = Path.Combine(root, "simbrief-template.json");
		JsonObject payload = new();
		if (File.Exists(template))
		{
			var stored = JsonNode.Parse(File.ReadAllText(template))!.AsObject();
			foreach (var key in new[] { "fetch", "params" })
				if (stored[key] is JsonObject section) payload[key] = section.DeepClone();
		}
		// Returns a section object, creating it or replacing a non-object value.
		JsonObject Section(string key) { if (payload[key] is not JsonObject) payload[key] = new JsonObject(); return payload[key]!.AsObject(); }
		// Values are serialised as JSON nodes, so numbers stay numbers and strings stay strings.
		void Set(string section, string key, object? value) => Section(section)[key] = JsonSerializer.SerializeToNode(value);
		double Layer(string key) => double.TryParse(D(draft, key), out var v) ? v : 0;
		long generated = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		// Without departureUtc the departure is 900 seconds after generation.
		long departure = long.TryParse(D(draft, "departureUtc"), out var d) ? d : generated + 900;
		// A positive estimatedEnrouteSeconds overrides the check's estimate of minutes × 60 + 660.
		long enroute = long.TryParse(D(draft, "estimatedEnrouteSeconds"), out var ete) && ete > 0 ? ete : check.Minutes * 60 + 660;
		double topOfDescentFuel = Layer("fuelKg");
		Set("params", "request_id", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString());
		Set("params", "time_generated", generated.ToString());
		Set("params", "units", "kgs");
		Set("params", "sequence_id", Guid.NewGuid().ToString("N"));
		Set("params", "xml_file", RelayXmlUrl);
		// Copies the OFP values as strings; later Set calls overwrite several of them.
		foreach (var prefix in new[] { "origin", "destination" })
			foreach (var item in ofp.GetProperty(prefix).EnumerateObject()) Set(prefix, item.Name, item.Value.ToString());
		foreach (var section in new[] { "aircraft", "weights", "fuel" })
			foreach (var item in ofp.GetProperty(section).EnumerateObject()) Set(section, item.Name, item.Value.ToString());
		Set("weights", "max_zfw", profile.MaxZfwKg);
		Set("weights", "max_tow", profile.MaxTowKg);
		Set("weights", "max_ldw", profile.MaxLdwKg);
		Set("aircraft", "name", profile.Name);
		Set("aircraft", "engines", profile.Engine);
		Set("aircraft", "max_fuel", profile.FuelCapacityKg);
		payload["flightdeck_airframe_variant"] = profile.Id;
		Set("fetch", "status", "Success");
		Set("fetch", "time", "0.001");
		Set("params", "airac", Cycle);
		var origin = check.Legs[0].Point; var destination = check.Legs[^1].Point;
		// The region is taken as the first two characters of the ICAO code.
		Set("origin", "icao_region", origin.Ident[..2]);
		Set("destination", "icao_region", destination.Ident[..2]);
		Set("origin", "plan_rwy", D(draft, "runway")); Set("destination", "plan_rwy", D(draft, "arrivalRunway"));
		Set("origin", "metar", "");
		Set("destination", "metar", "");
		Set("origin", "taf", "");
		Set("destination", "taf", "");
		// @REGION qualifiers are removed from the exported route, so 'ABC@ZB J1' becomes 'ABC J1'.
		string callsign = D(draft, "airline"), flightNo = D(draft, "flightNo"), route = Regex.Replace(D(draft, "route"), @"@[A-Z0-9]{2,3}\b", "");
		Set("general", "icao_airline", callsign); Set("general", "flight_number", flightNo); Set("general", "route", route);
		foreach (var key in new[] { "route_ifps", "route_navigraph" }) Set("general", key, route);
		Set("general", "stepclimb_string", "");
		Set("general", "sid_ident", D(draft, "sid")); Set("general", "star_ident", D(draft, "star"));
		Set("general", "sid_trans", ""); Set("general", "star_trans", "");
		Set("general", "passengers", D(draft, "passengers"));
		Set("general", "cruise_tas", D(draft, "speedKts"));
		Set("aircraft", "icaocode", D(draft, "aircraft"));
		Set("aircraft", "base_type", D(draft, "aircraft"));
		Set("general", "initial_altitude", D(draft, "cruise"));
		Set("general", "air_distance", check.DistanceNm.ToString(CultureInfo.InvariantCulture));
		Set("general", "route_distance", check.DistanceNm.ToString(CultureInfo.InvariantCulture));
		Set("atc", "callsign", callsign + flightNo);
		// The ATC route prefix is N, a four-digit speed, F and a three-digit level: 450 kt at
		// 35000 ft gives 'N0450F350' followed by the route, and speed defaults to 450.
		Set("atc", "route", "N" + ((int)(Layer("speedKts") > 0 ? Layer("speedKts") : 450)).ToString("0000") + "F" + ((int)(Layer("cruise") / 100)).ToString("000") + " " + route);
		Set("atc", "route_ifps", route); Set("atc", "flightplan_text", "");
		Set("atc", "initial_spd", D(draft, "speedKts")); Set("atc", "initial_spd_unit", "N");
		foreach (var key in new[] { "fir_orig", "fir_dest", "fir_altn", "fir_etops", "fir_enroute" }) Set("atc", key, "");
		Set("atc", "initial_alt", ((int)(Layer("cruise") / 100)).ToString()); Set("atc", "initial_alt_unit", "F");
		Set("atc", "flight_rules", "I"); Set("atc", "aircraft", D(draft, "aircraft"));
		Set("api_params", "airline", callsign); Set("api_params", "fltnum", flightNo); Set("api_params", "orig", origin.Ident); Set("api_params", "dest", destination.Ident); Set("api_params", "type", D(draft, "aircraft"));
		foreach (var key in new[] { "sched_out", "est_out" }) Set("times", key, departure.ToString());
		// Times: off = out + 1200, on = off + enroute, in = on + 480.
		foreach (var key in new[] { "sched_in", "est_in" }) Set("times", key, (departure + 1200 + enroute + 480).ToString());
		Set("times", "est_off", (departure + 1200).ToString()); Set("times", "est_on", (departure + 1200 + enroute).ToString()); Set("times", "est_time_enroute", enroute.ToString());
		Set("fuel", "taxi", Layer("estimatedTaxiFuelKg").ToString(CultureInfo.InvariantCulture)); Set("fuel", "enroute_burn", Layer("estimatedTripFuelKg").ToString(CultureInfo.InvariantCulture));
		Set("fuel", "reserve", Layer("estimatedLandingFuelKg")); Set("fuel", "alternate_burn", "0"); Set("fuel", "contingency", "0");
		Set("weights", "payload", (Layer("passengers") * 95 + Layer("cargoKg")).ToString());
		// Operating empty weight is recovered from the OFP zero-fuel weight minus the payload,
		// computed the same way.
		Set("weights", "oew", (ofp.GetProperty("weights").GetProperty("est_zfw").GetDouble() - Layer("passengers") * 95 - Layer("cargoKg")).ToString());
		Set("weights", "pax_weight", "80"); Set("weights", "bag_weight", "15"); Set("weights", "bag_count", D(draft, "passengers"));
		// Takeoff fuel is ramp fuel minus taxi fuel.
		Set("fuel", "plan_takeoff", (topOfDescentFuel - Layer("estimatedTaxiFuelKg")).ToString());
		Set("fuel", "plan_landing", D(draft, "estimatedLandingFuelKg"));
		using var db = new SqliteRead(Database);
		// Fills an airport section from its database row; First throws if the row is missing,
		// which the earlier checks rule out for origin, destination and a found alternate.
		void PopulateAirport(string section, NavPoint point)
		{
			var metadata = db.Query("SELECT * FROM tbl_pa_airports WHERE airport_identifier=" + SqliteRead.Value(point.Ident) + " LIMIT 1").First();
			Set(section, "icao_code", point.Ident); Set(section, "name", point.Name); Set(section, "pos_lat", point.Latitude.ToString(CultureInfo.InvariantCulture)); Set(section, "pos_long", point.Longitude.ToString(CultureInfo.InvariantCulture));
			Set(section, "iata_code", AirportIataCode(metadata)); Set(section, "faa_code", "");
			Set(section, "icao_region", point.Ident[..2]);
			string Field(string key, string fallback = "") => metadata.GetValueOrDefault(key, fallback);
			Set(section, "elevation", Field("airport_ref_elevation", "0"));
			// Timezone is 8 for identifiers starting with Z and 0 otherwise.
			Set(section, "timezone", point.Ident.StartsWith('Z') ? "8" : "0");
			// Transition altitude and level default to 10000 when the row lacks them.
			Set(section, "trans_alt", Field("transition_altitude", "10000")); Set(section, "trans_level", Field("transition_level", "10000"));
			foreach (var key in new[] { "metar", "taf", "metar_time", "taf_time", "metar_category", "metar_visibility", "metar_ceiling" }) Set(section, key, "");
			Section(section)["atis"] = new JsonArray();
			Section(section)["notam"] = new JsonArray();
		}
		PopulateAirport("origin", origin); PopulateAirport("destination", destination);
		var alternate = Airport(db, D(draft, "alternate"));
		// No alternate gives an empty array; otherwise the section is rebuilt as an object and
		// populated, with an empty plan_rwy added if it is absent.
		if (alternate is null) payload["alternate"] = new JsonArray();
		else { var existing = payload["alternate"] as JsonArray; payload["alternate"] = (existing is not null ? existing.FirstOrDefault()?.DeepClone() : payload["alternate"]?.DeepClone()) as JsonObject ?? new JsonObject(); PopulateAirport("alternate", alternate); if (Section("alternate")["plan_rwy"] is null) Set("alternate", "plan_rwy", ""); }
		var fixTemplate = (payload["navlog"] as JsonArray) is { Count: > 0 } oldArray ? oldArray[0] as JsonObject : null;
		// Builds one navlog fix. Performance and weather fields are zeroed strings, stage is CRZ,
		// and all tracks and headings equal the true course. time_leg is distance / speed × 3600
		// with speed at least 1, so 90 NM at 450 kt gives 720 s.
		JsonObject Fix(PlannedLeg leg)
		{
			var f = fixTemplate?.DeepClone().AsObject() ?? new JsonObject();
			foreach (var key in new[] { "frequency", "stage", "track_mag", "heading_true", "heading_mag", "ind_airspeed", "true_airspeed", "mach", "wind_component", "groundspeed", "time_leg", "time_total", "fuel_flow", "fuel_leg", "fuel_totalused", "fuel_min_onboard", "fuel_plan_onboard", "oat", "oat_isa_dev", "wind_dir", "wind_spd", "shear", "tropopause_feet", "ground_height", "fir", "fir_units", "fir_valid_levels", "mora" })
				f[key] = "0";
			f["stage"] = "CRZ"; f["wind_data"] = new JsonArray(); f["fir_crossing"] = new JsonArray();
			void V(string key, object value) => f[key] = JsonSerializer.SerializeToNode(value.ToString());
			V("ident", leg.Point.Ident); V("name", leg.Point.Name); V("pos_lat", leg.Point.Latitude.ToString(CultureInfo.InvariantCulture)); V("pos_long", leg.Point.Longitude.ToString(CultureInfo.InvariantCulture));
			V("via_airway", leg.Point.Airway.Length > 0 ? leg.Point.Airway : "DCT"); V("altitude_feet", D(draft, "cruise")); V("distance", leg.DistanceNm.ToString(CultureInfo.InvariantCulture));
			V("type", leg.Point.Type == "Airport" ? "apt" : leg.Point.Type == "VOR" ? "vor" : leg.Point.Type == "NDB" ? "ndb" : "wpt");
			V("icao_region", leg.Point.Region); V("region_code", leg.Point.Region); V("is_sid_star", "0");
			V("track_true", leg.Course); V("track_mag", leg.Course); V("heading_true", leg.Course); V("heading_mag", leg.Course);
			V("true_airspeed", D(draft, "speedKts")); V("groundspeed", D(draft, "speedKts")); V("time_leg", Math.Round(leg.DistanceNm / Math.Max(1, Layer("speedKts")) * 3600));
			return f;
		}
		// The departure leg is skipped, and the arrival remains as the last fix.
		payload["navlog"] = new JsonArray(check.Legs.Skip(1).Select(Fix).Cast<JsonNode>().ToArray());
		// The briefing reads the payload as built so far, so it must come after every section is
		// set.
		payload["text"] = new JsonObject { ["plan_html"] = LocalOfpDocument(JsonSerializer.SerializeToElement(payload), check, draft) };
		payload["files"] = new JsonObject();
		payload["notams"] = new JsonArray(); payload["sigmets"] = new JsonArray(); payload["flightdeck_local"] = true;
		// Only the normalised plan is returned.
		return PayloadConsistency.Normalize(JsonSerializer.SerializeToElement(payload)).Plan;
	}
	/// <summary>
	/// Converts SimBrief XML to JSON text. Leaf elements become strings, empty leaves become empty
	/// objects, and attributes are ignored. Repeated child names become arrays, and fix is always
	/// an array even with one element: two b children holding 1 and 2 give b as ["1","2"]. A
	/// non-empty xmlFile is written into params.xml_file.
	/// </summary>
	public static string SimBriefJsonV1(string xml, string xmlFile = "")
	{
		JsonNode Convert(XElement node)
		{
			if (!node.HasElements) return node.Value.Length == 0 ? new JsonObject() : JsonValue.Create(node.Value)!;
			JsonObject result = new();
			foreach (var group in node.Elements().GroupBy(x => x.Name.LocalName))
			{
				var values = group.ToArray();
				result[group.Key] = values.Length > 1 || group.Key == "fix" ? new JsonArray(values.Select(Convert).ToArray()) : Convert(values[0]);
			}
			return result;
		}
		JsonNode json = Convert(XDocument.Parse(xml).Root!);
		if (xmlFile.Length > 0)
		{
			if (json["params"] is not JsonObject) json["params"] = new JsonObject();
			json["params"]!["xml_file"] = xmlFile;
		}
		return json.ToJsonString();
	}
	/// <summary>
	/// Converts an OFP JSON object back to XML under an OFP root; the navlog array becomes a navlog
	/// element holding fix elements.
	/// </summary>
	public static string SimBriefXml(JsonElement plan)
	{
		var root = new XElement("OFP");
		foreach (var p in plan.EnumerateObject())
			if (p.Name == "navlog" && p.Value.ValueKind == JsonValueKind.Array) root.Add(new XElement("navlog", ToXmlElements("fix", p.Value)));
			else root.Add(ToXmlElements(p.Name, p.Value));
		return new XDocument(new XDeclaration("1.0", "utf-8", null), root).ToString();
	}
	/// <summary>
	/// An array yields one element per item, all with the same name, recursively; names not valid
	/// in XML are encoded by XmlConvert.EncodeLocalName, null gives an empty element and a scalar
	/// gives its text.
	/// </summary>
	internal static IEnumerable<XElement> ToXmlElements(string key, JsonElement value)
	{
		if (value.ValueKind == JsonValueKind.Array)
		{
			foreach (var item in value.EnumerateArray()) foreach (var child in ToXmlElements(key, item)) yield return child;
			yield break;
		}
		var element = new XElement(System.Xml.XmlConvert.EncodeLocalName(key));
		if (value.ValueKind == JsonValueKind.Object)
		{
			foreach (var property in value.EnumerateObject()) element.Add(ToXmlElements(property.Name, property.Value));
		}
		else if (value.ValueKind != JsonValueKind.Null) element.Value = value.ToString();
		yield return element;
	}
}
