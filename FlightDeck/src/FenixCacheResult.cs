using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.Routing;
using Microsoft.Web.WebView2.Core;
using System.Windows.Interop;
using System.Windows.Controls.Primitives;
using Point = System.Windows.Point;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
namespace FlightDeck;

/// <summary>
/// Outcome of a cache check. HttpStatus is null when no HTTP response was received, and Error is
/// empty unless it is set.
/// </summary>
public sealed record FenixCacheResult(FenixCacheStatus Status, int? HttpStatus = null, bool RelayObserved = false, string Error = "");
