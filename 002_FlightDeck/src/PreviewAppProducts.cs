using System;
using System.Collections.Generic;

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

    /// Exact display name → update SKU.
    internal static string Sku(string name) => Products.GetValueOrDefault(name);

    /// Strict allow-list of known SKUs.
    internal static bool Known(string sku) => Products.ContainsValue(sku);
}
