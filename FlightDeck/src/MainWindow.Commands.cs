/*
 * Routes each {action, …} message a web app posts to the flight, planning, checklist, plugin and
 * announcer services, then answers with a message typed after the action. Command checks the
 * session's grants first, then runs one switch case. A local Reply sends the result and records
 * that an answer went out. The fields draft, ofp, checklist and plugins carry state from one
 * message to the next. For example, plan-import stores an imported plan that plan-apply later
 * edits, and plugins-scan stores the scan that plugin-move searches. Text, Query and Draft read
 * message fields and fall back to empty values when a field is missing or has the wrong type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace FlightDeck;

/// <summary>
/// What a web app posts as {action, …}: each action is routed to the existing flight service and
/// the result goes back as {type: action, requestId, data}, with data null for an action that has no
/// result. Preview apps and the preview tools' actions run only with their SKU in the session's run
/// grant, the flight plan only with the planning SKU, and the simulator pause only with the
/// companion SKU and the user's consent.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Uses web defaults, so property names are camelCase and matched without regard to case, and
    /// enums are read as strings. Only the weather-preset case uses these options, to deserialize
    /// its preset.
    /// </summary>
    static readonly JsonSerializerOptions MessageJson = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
    /// <summary>
    /// The current plan as field name to text. It is replaced by plan-complete, plan-load,
    /// plan-import and plan-apply, and stays in memory only.
    /// </summary>
    Dictionary<string, string> draft = new();
    /// <summary>
    /// The imported or applied plan document. plan-load clears it, plan-apply builds on it when
    /// present, and plan-routes passes it to route generation.
    /// </summary>
    JsonElement? ofp;
    /// <summary>
    /// The pack from the latest checklist-load. Both ChecklistTicks and checklist-tick read it, and
    /// neither has any effect while it is null.
    /// </summary>
    ChecklistPack? checklist;
    /// <summary>
    /// The latest plugins-scan result. Until a scan has run, plugin-move finds no selection and so
    /// never asks about dependents.
    /// </summary>
    PluginScan? plugins;

    JsonElement? CurrentPlan() => ofp;

    /// <summary>
    /// An item counts as ticked when its manual entry is true, or when automatic ticking is on and
    /// sensing reports it checked. For example, with Automatic off, only manual ticks count. Items
    /// that are not checkable are left out, and no pack means an empty map.
    /// </summary>
    IReadOnlyDictionary<string, bool> ChecklistTicks() => checklist is null ? new Dictionary<string, bool>() :
        checklist.Groups.SelectMany(group => group.Items).Where(item => item.IsCheckable).ToDictionary(item => item.Key,
            item => prefs.Checklist.Manual.GetValueOrDefault(ChecklistCatalog.ManualKey(checklist, item)) || prefs.Checklist.Automatic && sensing.Checked(item));

    async Task Command(ModuleView view, AppManifest manifest, string action, JsonElement message)
    {
        // A null session fails every grant check below, because session?.Has(...) != true is then
        // true.
        var session = App.Session;
        // This fails when the app itself has a preview SKU the session lacks, or when the action
        // is a preview tool action whose SKU is missing. Apps and actions without a SKU pass.
        if (PreviewAppProducts.Sku(manifest.Name) is { } sku && session?.Has(sku) != true
            || PreviewAppProducts.ActionSku(action) is { } toolSku && session?.Has(toolSku) != true)
        {
            view.SendMessage(new { type = "error", message = "此预览应用未包含在当前运行许可中。" });
            return;
        }
        if (action.StartsWith("plan-", StringComparison.Ordinal) && session?.Has(PlatformSession.PlanningSku) != true)
        {
            view.SendMessage(new { type = "error", message = "飞行计划功能未包含在当前运行许可中。" });
            return;
        }
        if (action == "sim-pause" && (session?.Has(PlatformSession.CompanionSku) != true || !prefs.Companion.PauseEnabled))
        {
            view.SendMessage(new { type = "error", message = "暂停模拟器需要多端伴随许可，并在设置中允许暂停。" });
            return;
        }
        // requestId is cloned so that it can still be serialized after the message is gone. When
        // the message has no requestId, the reply carries null.
        object? requestId = message.TryGetProperty("requestId", out var id) ? id.Clone() : null;
        var replied = false;
        // Every answer has the shape {type: action, requestId, data}. Setting replied lets the
        // final check tell whether this case has already answered.
        void Reply(object? data) { replied = true; view.SendMessage(new { type = action, requestId, data }); }
        switch (action)
        {
            case "nav-search": Reply(planning.Search(Text(message, "term"))); break;
            case "nav-airports": Reply(planning.AirportIndex()); break;
            case "nav-procedures": Reply(planning.AirportProcedures(Text(message, "ident"), Query(message))); break;
            case "procedure-preview": Reply(planning.ProcedurePreview(Query(message))); break;
            case "map-nav": Reply(planning.MapFeatures(Text(message, "request"))); break;
            case "plan-preview":
                {
                    var plan = Draft(message);
                    Reply(FlightPlanning.LocalOfpDocument(planning.SimBriefPayload(plan), planning.CheckDetached(plan), plan));
                    break;
                }
            // This is the first of several cases that await inside the switch. The reply is sent
            // only when the awaited call completes, and an exception skips the reply entirely.
            case "map-data": Reply(await MapDataSources.Query(Text(message, "request"))); break;
            case "flight-service":
                var query = Query(message);
                // With no query object, Query returns a default element, Text then yields "", and
                // the switch falls through to the unknown-kind throw. The exception leaves Command
                // without any reply.
                Reply(Text(query, "kind") switch
                {
                    "weather" => await FlightServices.Weather(Text(query, "icao"), query.TryGetProperty("force", out var force) && force.ValueKind == JsonValueKind.True),
                    "performance" => await FlightServices.Performance(query),
                    "runway" => planning.RunwayInfo(Text(query, "airport"), Text(query, "runway")),
                    "aircraft" => AircraftProfiles.Catalog(),
                    "waypoint-weather" => await WaypointWeather.Query(query, planning.Database),
                    var kind => throw new InvalidDataException("未知的飞行服务：" + kind)
                });
                break;
            // The log cases send no data. They are still answered with null by the check after the
            // switch.
            case "map-error": App.Log.Write("WARN", "Map", Text(message, "message")); break;
            case "audio-log": App.Log.Write("INFO", "Announcer", Text(message, "message")); break;

            case "plan-database": planning.SelectDatabase(Text(message, "path")); runwaysFor = ""; Reply(planning.Cycle); break;
            case "plan-check": Reply(planning.Check(Draft(message))); break;
            // Completion replaces the stored draft, and the reply is the completed draft.
            case "plan-complete": draft = planning.Complete(Draft(message)); Reply(draft); break;
            case "plan-routes": await planning.GenerateRoutes(Draft(message), ofp); Reply(planning.Candidates); break;
            case "plan-save": Reply(planning.Save(Draft(message))); break;
            // Loading a saved plan discards any imported plan, so a later plan-apply builds a
            // fresh document from the draft.
            case "plan-load": draft = planning.Load(Text(message, "id")); ofp = null; Reply(draft); break;
            case "plan-library": Reply(planning.Library()); break;
            case "plan-export":
                {
                    var document = planning.BuildPlnXml(Draft(message));
                    var dialog = new SaveFileDialog { Filter = "飞行计划 (*.pln)|*.pln", FileName = document.Root?.Element("FlightPlan.FlightPlan")?.Element("Title")?.Value ?? "flightplan" };
                    if (dialog.ShowDialog(this) == true) document.Save(dialog.FileName);
                    Reply(dialog.FileName);
                    break;
                }
            case "plan-simbrief": Reply(planning.SimBriefPayload(Draft(message))); break;
            case "plan-import":
                // The plan is cloned because it is kept in ofp after the message is gone. A
                // missing plan property throws before any state changes.
                ofp = message.GetProperty("plan").Clone();
                draft = ImportedFlightPlan.Draft(ofp.Value);
                Reply(draft);
                break;
            case "plan-apply":
                {
                    var edited = Draft(message);
                    // With an imported plan, the edits are applied onto it, and the lambda
                    // supplies a freshly built payload if Apply asks for one. Without an imported
                    // plan, the built payload becomes ofp.
                    ofp = ofp is { } original ? ImportedFlightPlan.Apply(original, edited, () => planning.SimBriefPayload(edited)) : planning.SimBriefPayload(edited);
                    draft = edited;
                    Reply(ofp);
                    break;
                }

            case "checklist-load":
                {
                    // With preview on, the chosen preview model stands in for the simulator's aircraft.
                    var model = prefs.Checklist.PreviewA32nx && ChecklistSources.Previews.TryGetValue(prefs.Checklist.PreviewSource, out var preview)
                        ? preview : ChecklistAircraftCatalog.Identify(flight.Aircraft);
                    // When the package source returns null, the personal checklist for the
                    // identified model is used instead.
                    checklist = ChecklistSources.Load(model, flight.Aircraft, prefs.Checklist.PackageFolder, prefs.Checklist.PreviewA32nx) ?? ChecklistCatalog.PersonalFor(model);
                    Reply(checklist);
                    break;
                }
            case "checklist-tick":
                // Only a checkable item in the loaded pack is stored. An unknown key, an
                // uncheckable item or no pack at all leaves the preferences unchanged.
                if (checklist?.Groups.SelectMany(group => group.Items).FirstOrDefault(item => item.Key == Text(message, "key")) is { IsCheckable: true } ticked)
                {
                    // Any value other than JSON true, including a missing "checked", stores false.
                    prefs.Checklist.Manual[ChecklistCatalog.ManualKey(checklist, ticked)] = message.TryGetProperty("checked", out var value) && value.ValueKind == JsonValueKind.True;
                    SavePreferences();
                }
                break;

            case "announcer-folder":
                {
                    var dialog = new OpenFolderDialog { Title = "选择语音包文件夹" };
                    // Cancelling the dialog exits the case without changes. The reply is then
                    // null.
                    if (dialog.ShowDialog(this) != true) break;
                    AnnouncerPack.Set(dialog.FolderName);
                    view.MapSounds(AnnouncerPack.Folder);
                    break;
                }
            case "announcer-replace":
                {
                    string? file = null;
                    // With "clear": true no file is chosen, and the tag is replaced with null.
                    // Otherwise a cancelled dialog exits without replacing anything.
                    if (!(message.TryGetProperty("clear", out var clear) && clear.ValueKind == JsonValueKind.True))
                    {
                        var dialog = new OpenFileDialog { Filter = "声音文件 (*.ogg;*.wav;*.mp3)|*.ogg;*.wav;*.mp3" };
                        if (dialog.ShowDialog(this) != true) break;
                        file = dialog.FileName;
                    }
                    AnnouncerPack.Replace(Text(message, "tag"), file);
                    view.SendPack(AnnouncerPack.List());
                    break;
                }
            case "sim-pause":
                // When no pauser exists, the reply is a failed result and the simulator is not
                // touched. A missing or non-boolean "paused" throws.
                Reply(pauser is null ? new CompanionCommandResult("failed", "PAUSE_UNAVAILABLE")
                    : await pauser.SetPaused(message.GetProperty("paused").GetBoolean(), CancellationToken.None));
                break;
            case "weather-preset":
                {
                    // A preset that deserializes to null throws before the save dialog opens.
                    var document = (JsonSerializer.Deserialize<WeatherPreset>(message.GetProperty("preset"), MessageJson)
                        ?? throw new InvalidDataException("天气预设无效。")).ToDocument();
                    var dialog = new SaveFileDialog { Filter = "天气预设 (*.WPR)|*.WPR", FileName = "preset.WPR" };
                    if (dialog.ShowDialog(this) == true) WeatherPreset.Save(document, dialog.FileName);
                    Reply(dialog.FileName);
                    break;
                }
            case "plugins-scan":
                {
                    var selected = Text(message, "folder");
                    // The scan runs on the thread pool, and the result is kept in plugins for
                    // plugin-move. An empty folder is passed as null, which leaves the choice of
                    // folders to Discover.
                    var scan = plugins = await Task.Run(() => PluginInventory.Scan(PluginInventory.Discover(selected.Length > 0 ? selected : null)));
                    Reply(new { scan.Roots, scan.Packages, scan.Conflicts, scan.Notices, scan.LayoutsRead, scan.LayoutsOmitted,
                        Order = PluginInventory.PreviewOrder(scan), Held = PluginPackageState.Held(scan.Roots) });
                    break;
                }
            case "plugin-move":
                {
                    // Holding an add-on that others depend on is answered with those dependents
                    // first; the app asks again with "confirm" to hold it anyway.
                    var (community, folder) = (Text(message, "community"), Text(message, "folder"));
                    var enable = message.GetProperty("enable").GetBoolean();
                    // The selection is found by comparing the combined community and folder path
                    // with each scanned package path, ignoring case.
                    var selection = plugins?.Packages.FirstOrDefault(p => string.Equals(p.Path, Path.Combine(community, folder), StringComparison.OrdinalIgnoreCase));
                    // Enabling never computes dependents, so it always moves. Holding computes
                    // dependents only when a scan exists and the package was found in it.
                    IReadOnlyList<CommunityPlugin> dependents = enable || plugins is null || selection is null ? [] : PluginInventory.PreviewDependents(plugins, selection);
                    var moving = dependents.Count == 0 || message.TryGetProperty("confirm", out var confirm) && confirm.ValueKind == JsonValueKind.True;
                    if (moving) PluginPackageState.Move(community, folder, enable);
                    Reply(new { Moved = moving, Dependents = dependents, Held = PluginPackageState.Held([community]) });
                    break;
                }
            case "approach-start":
            case "approach-deviation":
                {
                    // The runway is looked up by its number in runways, and a miss throws instead
                    // of replying.
                    var runway = runways.FirstOrDefault(r => r.Number == Text(message, "runway"))
                        ?? throw new InvalidDataException("未找到该跑道，请先在飞行计划中设置到达机场。");
                    // The slope defaults to 3 when the message gives none.
                    var slope = message.TryGetProperty("slope", out var s) ? s.GetDouble() : 3;
                    Reply(action == "approach-start"
                        ? ApproachGeometry.Start(runway, message.GetProperty("distance").GetDouble(), slope)
                        : flight.Latitude is { } lat && flight.Longitude is { } lon ? ApproachGeometry.Deviation(runway, lat, lon, flight.Altitude, slope) : null);
                    break;
                }
            default:
                App.Log.Write("WARN", "AppBridge", $"Unknown app action: {manifest.Id}/{action}");
                break;
        }
        // Every action that returns normally gets exactly one reply, with null data if its case
        // sent none. Gated actions, which return early with an error message, are the exception.
        if (!replied) Reply(null);
    }

    /// <summary>
    /// The result is "" when the message is not an object or the property is missing or not a
    /// string. For example, {"term": 5} gives "".
    /// </summary>
    static string Text(JsonElement message, string name) =>
        message.ValueKind == JsonValueKind.Object && message.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    /// <summary>The message's "query" object, cloned since the message is disposed after the call.</summary>
    static JsonElement Query(JsonElement message) => message.TryGetProperty("query", out var query) ? query.Clone() : default;

    /// <summary>
    /// String values are copied as they are, and other values keep their raw JSON. For example,
    /// {"alt": 35000, "x": null} becomes alt = "35000" and x = "null". A missing or non-object
    /// draft gives an empty map.
    /// </summary>
    static Dictionary<string, string> Draft(JsonElement message) =>
        message.TryGetProperty("draft", out var value) && value.ValueKind == JsonValueKind.Object
            ? value.EnumerateObject().ToDictionary(x => x.Name, x => x.Value.ValueKind == JsonValueKind.String ? x.Value.GetString() ?? "" : x.Value.GetRawText())
            : new();
}
