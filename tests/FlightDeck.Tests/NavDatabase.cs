/*
 * Builds a throwaway SQLite navigation database whose table and column names follow the layout the
 * reader queries, filled with a minimal but consistent route network. Tests ask Path_ for the
 * file; the Lazy field makes the first access create and fill it and later accesses reuse the same
 * path. Every row goes through one parameterised helper, so values are bound rather than spliced
 * into the SQL text.
 */
using Microsoft.Data.Sqlite;

namespace FlightDeck.Tests;

/// <summary>
/// A small Fenix DFD navigation database: Shanghai Pudong (ZSPD) to Beijing Capital (ZBAA) over
/// airway A1 (AAA–BBB–CCC), with runways, one SID and one STAR, and Tianjin (ZBTJ) as the nearby
/// alternate. Written once per test run with Microsoft.Data.Sqlite; the program reads it through
/// SqliteRead.
/// </summary>
static class NavDatabase
{
    /// <summary>
    /// Lazy&lt;T&gt; defaults to thread-safe initialisation, so parallel tests touching Path_
    /// together still create the database once.
    /// </summary>
    static readonly Lazy<string> file = new(Create);
    public static string Path_ => file.Value;

    static string Create()
    {
        var path = Path.Combine(TestSupport.TempFolder(), "navdata.db3");
        // Pooling is off so disposing the connection at the end of Create closes the file before
        // the reader opens it.
        using var connection = new SqliteConnection("Data Source=" + path + ";Pooling=False");
        connection.Open();
        // Binds values positionally as $0, $1, …, pairing with Slots, which writes the matching
        // placeholder list; Slots(3) gives $0,$1,$2.
        void Run(string sql, params object[] values)
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue("$" + i, values[i]);
            command.ExecuteNonQuery();
        }
        string Slots(int count) => string.Join(",", Enumerable.Range(0, count).Select(i => "$" + i));
        // SIDs and STARs share one column list.
        const string procedure = "area_code,airport_identifier,procedure_identifier,route_type,transition_identifier,seqno,waypoint_identifier,waypoint_latitude,waypoint_longitude,waypoint_description_code,path_termination,authorization_required";
        // Tables are created from name-plus-column lists with no declared types; SQLite accepts
        // untyped columns, so values keep the types they are bound with.
        foreach (var table in new[]
        {
            "tbl_hdr_header(cycle)",
            "tbl_pa_airports(area_code,icao_code,airport_identifier,airport_name,airport_ref_latitude,airport_ref_longitude,elevation,longest_runway_surface_code,ata_iata_code,city,country)",
            "tbl_ea_enroute_waypoints(area_code,icao_code,waypoint_identifier,waypoint_name,waypoint_latitude,waypoint_longitude)",
            "tbl_pc_terminal_waypoints(area_code,icao_code,waypoint_identifier,waypoint_name,waypoint_latitude,waypoint_longitude)",
            "tbl_d_vhfnavaids(area_code,icao_code,navaid_identifier,navaid_name,navaid_frequency,navaid_latitude,navaid_longitude)",
            "tbl_db_enroute_ndbnavaids(area_code,icao_code,navaid_identifier,navaid_name,navaid_frequency,navaid_latitude,navaid_longitude)",
            "tbl_er_enroute_airways(area_code,route_identifier,route_identifier_postfix,seqno,icao_code,waypoint_identifier,waypoint_latitude,waypoint_longitude,waypoint_description_code,waypoint_ref_table,direction_restriction)",
            $"tbl_pd_sids({procedure})", $"tbl_pe_stars({procedure})",
            "tbl_pg_runways(area_code,icao_code,airport_identifier,runway_identifier,runway_latitude,runway_longitude,runway_true_bearing,runway_magnetic_bearing,landing_threshold_elevation,threshold_crossing_height,runway_length,runway_width,displaced_threshold_distance)",
        })
            Run("CREATE TABLE " + table);
        Run("INSERT INTO tbl_hdr_header VALUES($0)", "2501");
        // Three airports, the departure, the destination and the nearby alternate, eleven values
        // each to match the airport columns.
        foreach (var row in new object[][]
        {
            ["EEU", "ZS", "ZSPD", "SHANGHAI PUDONG", 31.1434, 121.8052, 13, "H", "PVG", "SHANGHAI", "CN"],
            ["EEU", "ZB", "ZBAA", "BEIJING CAPITAL", 40.0801, 116.5846, 116, "H", "PEK", "BEIJING", "CN"],
            ["EEU", "ZB", "ZBTJ", "TIANJIN BINHAI", 39.1244, 117.3464, 10, "H", "TSN", "TIANJIN", "CN"],
        })
            Run($"INSERT INTO tbl_pa_airports VALUES({Slots(11)})", row);
        foreach (var (ident, lat, lon) in new[] { ("AAA", 32.5, 120.6), ("BBB", 35.5, 118.8), ("CCC", 38.5, 117.2) })
            Run($"INSERT INTO tbl_ea_enroute_waypoints VALUES({Slots(6)})", "EEU", "ZS", ident, ident, lat, lon);
        // The airway repeats the enroute waypoints' coordinates with sequence numbers 10, 20, 30;
        // only the last row gets a different description code.
        foreach (var (seq, ident, lat, lon) in new[] { (10, "AAA", 32.5, 120.6), (20, "BBB", 35.5, 118.8), (30, "CCC", 38.5, 117.2) })
            Run($"INSERT INTO tbl_er_enroute_airways VALUES({Slots(11)})", "EEU", "A1", "", seq, "ZS", ident, lat, lon, seq == 30 ? "EE  " : "E   ", "EA", "");
        // The SID leaves departure runway 17L for AAA, the airway's first point, and the STAR runs
        // from CCC, its last, to destination runway 36R, so a plan can be chained departure,
        // airway, arrival.
        Run($"INSERT INTO tbl_pd_sids VALUES({Slots(12)})", "EEU", "ZSPD", "AAA1A", "5", "RW17L", 10, "AAA", 32.5, 120.6, "E   ", "TF", "");
        Run($"INSERT INTO tbl_pe_stars VALUES({Slots(12)})", "EEU", "ZBAA", "CCC1A", "5", "RW36R", 10, "CCC", 38.5, 117.2, "E   ", "IF", "");
        // Departure and destination each get a runway pair with reciprocal true bearings (170/350,
        // 0.5/180.5); the alternate gets a single runway.
        foreach (var row in new object[][]
        {
            ["EEU", "ZS", "ZSPD", "RW17L", 31.1630, 121.8050, 170.0, 174.0, 13, 50, 12467, 197, 0],
            ["EEU", "ZS", "ZSPD", "RW35R", 31.1320, 121.8080, 350.0, 354.0, 13, 50, 12467, 197, 0],
            ["EEU", "ZB", "ZBAA", "RW36R", 40.0600, 116.5800, 0.5, 5.0, 116, 50, 12467, 164, 0],
            ["EEU", "ZB", "ZBAA", "RW18L", 40.1000, 116.5800, 180.5, 185.0, 116, 50, 12467, 164, 0],
            ["EEU", "ZB", "ZBTJ", "RW16", 39.1400, 117.3400, 160.0, 165.0, 10, 50, 11811, 164, 0],
        })
            Run($"INSERT INTO tbl_pg_runways VALUES({Slots(13)})", row);
        return path;
    }
}
