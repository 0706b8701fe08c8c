namespace FlightDeck;

/// Owns the fixed catalogue mapping from local-preview application names to the update-server
/// product SKUs.
static class PreviewAppProducts
{
    /// Update products keyed by preview application name.
    static readonly Dictionary<string, string> Products = new(StringComparer.Ordinal)
    {
        ["插件管理"] = "quavano.preview.plugin-manager",
        ["着陆分析"] = "quavano.preview.landing-analysis",
        ["五边训练"] = "quavano.preview.approach-training",
        ["跑道提醒"] = "quavano.preview.runway-advisory",
        ["天气预设"] = "quavano.preview.weather-presets",
        ["真实天气"] = "quavano.preview.live-weather",
        ["湍流观测"] = "quavano.preview.turbulence",
        ["滑行导航"] = "quavano.preview.taxi-navigation",
    };

    /// Actions that the flight package serves for a preview tool, keyed to that tool: whichever
    /// app page sends one, it runs only with the tool's SKU in the run grant.
    static readonly Dictionary<string, string> Actions = new(StringComparer.Ordinal)
    {
        ["plugins-scan"] = "插件管理",
        ["plugin-move"] = "插件管理",
        ["weather-preset"] = "天气预设",
        ["approach-start"] = "五边训练",
        ["approach-deviation"] = "五边训练",
    };

    /// The SKU an app action needs, or null for an action that belongs to no preview tool.
    internal static string? ActionSku(string action) => Actions.TryGetValue(action, out var tool) ? Sku(tool) : null;

    /// Exact display name → update SKU.
    internal static string Sku(string name) => Products.GetValueOrDefault(name);

    /// Strict allow-list of known SKUs.
    internal static bool Known(string sku) => Products.ContainsValue(sku);
}
