/*
 * Builds square app-icon tiles for the tablet interface out of WPF shapes, each drawn on a fixed
 * 100×100 canvas that a Viewbox scales to the requested pixel size. Icon picks one outline path by
 * name, strokes it in a day or night colour, and wraps it in a rounded card. LegacyIcon stacks
 * gradient and highlight layers under a richer per-name glyph and adds a drop shadow. The Path,
 * Line and Dot helpers add shapes to a canvas in the order they are called, so later calls paint
 * over earlier ones. Every colour is given as a hex string and parsed on each use.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace FlightDeck;

static class AviationVisuals
{
    /// <summary>
    /// Parses a "#RRGGBB" or "#AARRGGBB" string with BrushConverter on every call. A string it
    /// cannot parse makes the converter throw, so each colour literal in this class must be well
    /// formed.
    /// </summary>
    static Brush Brush(string color) => (Brush)new BrushConverter().ConvertFromString(color)!;
    /// <summary>
    /// Same parsing as Brush but yields a Color value, which gradient stops and shadow effects need
    /// instead of a Brush.
    /// </summary>
    static Color Color(string color) => (Color)ColorConverter.ConvertFromString(color);
    /// <summary>
    /// Returns a size×size card showing a single stroked outline chosen by name. Any unknown name
    /// falls through to the two-overlapping-squares path. The palette follows TabletUi.Night, which
    /// is read once per call, so an icon built earlier does not change colour when that flag later
    /// flips.
    /// </summary>
    public static Border Icon(string name, double size)
    {
        // Read once so the stroke, background and border colours all come from the same palette.
        var night = TabletUi.Night;
        // All path data below is written in this 100×100 coordinate space. The Viewbox does the
        // scaling to the real size.
        var c = new Canvas { Width = 100, Height = 100 };
        string d = name switch
        {
            "飞行" => "M50,14 L55,40 82,57 82,63 55,55 54,76 65,84 65,88 50,83 35,88 35,84 46,76 45,55 18,63 18,57 45,40 Z",
            "检查单" => "M22,25 L34,25 34,37 22,37 Z M22,47 L34,47 34,59 22,59 Z M22,69 L34,69 34,81 22,81 Z M45,30 L77,30 M45,52 L77,52 M45,74 L69,74 M23,27 L28,32 38,18",
            "飞行便签" => "M57,22 L24,22 24,80 77,80 77,48 M41,59 L43,47 73,17 84,28 54,58 Z M69,22 L79,32",
            "设置" => "M20,29 L80,29 M20,50 L80,50 M20,71 L80,71 M36,20 L36,38 M66,41 L66,59 M44,62 L44,80",
            "诊断中心" => "M18,50 L31,50 39,30 49,72 60,40 68,50 82,50 M22,20 L78,20 M22,82 L78,82",
            "语音广播" => "M19,40 L33,40 51,25 51,75 33,60 19,60 Z M64,37 Q78,50 64,63 M73,26 Q97,50 73,74",
            "多端伴随" => "M15,25 L69,25 69,65 15,65 Z M29,75 L52,75 M42,65 L42,75 M62,40 L85,40 85,79 62,79 Z M70,72 L77,72",
            "插件管理" => "M50,15 L82,33 50,51 18,33 Z M18,45 L50,63 82,45 M18,57 L50,75 82,57 M18,69 L50,87 82,69",
            "着陆分析" => "M18,24 L18,78 83,78 M26,30 L45,49 62,60 79,61 M74,55 L80,61 74,67",
            "五边训练" => "M25,75 L25,29 73,29 73,75 M20,64 L25,75 30,64 M50,47 L50,77 M45,69 L50,77 55,69",
            "跑道提醒" => "M32,20 L68,20 68,81 32,81 Z M45,25 L55,25 M50,33 L50,43 M50,50 L50,60 M50,67 L50,76 M78,35 L87,25 M78,60 L87,70",
            "天气预设" => "M24,60 Q17,40 36,39 Q42,21 60,31 Q68,34 70,45 Q85,46 84,60 Z M28,71 L73,71 M37,81 L66,81",
            "真实天气" => "M28,55 Q18,39 36,37 Q41,18 59,27 Q71,30 73,44 Q88,48 80,60 L33,60 M40,70 L35,80 M55,70 L50,80 M70,70 L65,80",
            "湍流观测" => "M18,57 L31,57 41,37 52,72 61,47 72,57 84,57 M23,26 L80,26 M23,83 L80,83",
            "滑行导航" => "M24,73 L24,35 74,35 74,19 M65,29 L74,19 83,29 M30,74 A6,6 0 1 0 18,74 A6,6 0 1 0 30,74 M49,44 L49,72 76,72",
            "GSX" => "M17,37 L64,37 64,70 17,70 Z M64,46 L75,46 86,58 86,70 64,70 M30,70 A7,7 0 1 0 44,70 M68,70 A7,7 0 1 0 82,70",
            "滑行摄像头" => "M19,34 L35,34 40,26 60,26 65,34 81,34 81,73 19,73 Z M62,54 A12,12 0 1 0 38,54 A12,12 0 1 0 62,54",
            "应用商店" => "M24,33 L76,33 82,81 18,81 Z M36,33 L36,25 Q50,7 64,25 L64,33 M37,56 L63,56 M50,43 L50,69",
            "主页" => "M20,44 L50,19 80,44 M29,39 L29,80 71,80 71,39 M43,80 L43,57 57,57 57,80",
            "全部应用" => "M22,22 L40,22 40,40 22,40 Z M60,22 L78,22 78,40 60,40 Z M22,60 L40,60 40,78 22,78 Z M60,60 L78,60 78,78 60,78 Z",
            "抖音" => "M55,19 L55,66 Q55,84 38,79 Q23,73 34,61 Q42,54 55,61 M55,19 Q64,38 80,37",
            "腾讯视频" => "M34,23 L78,50 34,77 Z",
            "爱奇艺" => "M20,29 L80,29 80,74 20,74 Z M33,43 L33,60 M46,42 L58,42 58,60 46,60 Z M67,43 L67,60",
            "bilibili" => "M19,30 L81,30 81,79 19,79 Z M33,16 L45,30 M68,16 L56,30 M35,46 L35,58 M65,46 L65,58 M42,67 L58,67",
            "4399" => "M27,34 L73,34 Q81,34 84,49 L89,73 Q90,84 78,78 L64,67 36,67 22,78 Q10,84 11,73 L16,49 Q19,34 27,34 Z M29,44 L29,60 M21,52 L37,52 M65,47 L66,47 M75,57 L76,57",
            _ => "M23,27 L66,27 66,70 23,70 Z M35,38 L79,38 79,82 35,82",
        };
        // The stroke is set in canvas units before scaling, so small icons get a thicker pen. At
        // size 32 the margin is 1.92 and the canvas shrinks to about 0.28×, so 4 units draw about
        // 1.1 px. At size 64 the margin is 10.24 and the scale is about 0.44, so 2.6 units also
        // draw about 1.1 px.
        Line(c, d, night ? "#85BCAF" : "#397E78", size < 35 ? 4 : 2.6);
        // Corner radius grows with size: at 50 it is 11.
        var card = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size * .22), Background = Brush(night ? "#18232D" : "#FFFFFF"), BorderBrush = Brush(night ? "#30404C" : "#DCE4E7"), BorderThickness = new Thickness(1) };
        // The margin is 6% of size below 35 and 16% otherwise. Small icons therefore keep more
        // room for the glyph, while large ones get visible padding inside the card.
        card.Child = new Viewbox { Child = c, Margin = new Thickness(size * (size < 35 ? .06 : .16)) };
        return card;
    }
    /// <summary>
    /// Draws a glossy tile. A base tint and a shadow tint are looked up by name, and a
    /// name-specific drawing is built from filled shapes, strokes, dots, nested Icon cards or text.
    /// Names without a case get the fallback tint and the default double-square outline.
    /// </summary>
    static Border LegacyIcon(string name, double size)
    {
        // Each tint must be exactly "#RRGGBB". Below, the leading "#" is cut off and a two-digit
        // alpha is put in front. For example "#315E87" becomes "#B8315E87".
        var (bg, shadow) = name switch
        {
            "4399" => ("#719CC7", "#254561"), "全部应用" => ("#779FB9", "#26465F"), "地图" => ("#71BDB3", "#216F85"), "娱乐" => ("#8695B4", "#3E4C67"), "腾讯视频" => ("#5CCFE6", "#19799A"), "爱奇艺" => ("#61E47B", "#17954B"), "bilibili" => ("#FFACC9", "#E45A8C"), "抖音" => ("#20242B", "#030509"), "飞行" => ("#315E87", "#081A33"), "SIMBRIEF" => ("#638D9F", "#183A50"), "检查单" => ("#5A9999", "#1F454D"), "飞行便签" => ("#365878", "#0F203A"), "诊断中心" => ("#28474D", "#071D2A"), "设置" => ("#C5CCD4", "#617183"), _ => ("#49647C", "#15283F") };
        // Glyph canvas in the same 100-unit space as Icon. It is added to the grid before the
        // switch fills it, which is fine because the grid holds the same instance.
        var c = new Canvas { Width = 100, Height = 100 };
        // Grid children overlap in one cell and paint in insertion order. The layers run base
        // gradient, corner glow, top sheen, inner rim, then glyph.
        var glyph = new Grid();
        glyph.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(size * 0.245),
            Background = new LinearGradientBrush(new GradientStopCollection { new(Color("#B8" + bg[1..]), 0), new(Color("#70" + shadow[1..]), 0.55), new(Color("#AC" + shadow[1..]), 1) }, 115),
            BorderBrush = Brush("#77FFFFFF"),
            BorderThickness = new Thickness(0.8)
        });
        // Soft cyan glow anchored near the bottom-right corner. Like the other overlays it ignores
        // hit testing, so clicks reach the tile rather than a decoration.
        glyph.Children.Add(new Border
        {
            Margin = new Thickness(2),
            CornerRadius = new CornerRadius(size * 0.22),
            Background = new RadialGradientBrush(Color("#55CCF8FF"), Colors.Transparent) { Center = new Point(0.8, 0.95), GradientOrigin = new Point(0.8, 0.95), RadiusX = 0.9, RadiusY = 0.7 },
            IsHitTestVisible = false
        });
        // White sheen that fades out by 60% of the height, giving a lit top edge.
        glyph.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(size * 0.245),
            Background = new LinearGradientBrush(new GradientStopCollection { new(Color("#3FFFFFFF"), 0), new(Color("#08FFFFFF"), 0.48), new(Colors.Transparent, 0.6) }, 90),
            IsHitTestVisible = false
        });
        // The rim fades from light at the top to dark at the bottom. The bottom margin is 2 rather
        // than 1, shifting the rim slightly upward.
        glyph.Children.Add(new Border
        {
            Margin = new Thickness(1, 1, 1, 2),
            CornerRadius = new CornerRadius(size * 0.23),
            BorderBrush = new LinearGradientBrush(Color("#88FFFFFF"), Color("#48000000"), 90),
            BorderThickness = new Thickness(1.2),
            IsHitTestVisible = false
        });
        // The 6% margin here is smaller than Icon's large-size 16%, so the glyph fills more of the
        // tile.
        glyph.Children.Add(new Viewbox { Child = c, Margin = new Thickness(size * .06) });
        // One shadow on the whole canvas shades all glyph shapes together. Shapes that set their
        // own Effect get an extra shadow on top of this one.
        c.Effect = new DropShadowEffect { BlurRadius = 2, ShadowDepth = 1.2, Direction = 270, Opacity = .28 };
        switch (name)
        {
            case "语音广播":
                Line(c, "M17,40 L33,40 53,23 53,77 33,60 17,60 Z M65,37 Q80,50 65,63 M74,25 Q99,50 74,75", "#E4F6F3", 3.5);
                break;
            case "应用商店":
                Line(c, "M22,34 L78,34 84,82 16,82 Z M35,35 L35,25 Q50,8 65,25 L65,35 M35,56 L65,56 M50,43 L50,70", "#ECF9FF", 3.5);
                break;
            case "4399":
                Line(c, "M27,34 Q20,34 17,48 L12,70 Q11,82 23,79 L37,68 64,68 78,79 Q89,83 88,70 L83,48 Q80,34 73,34 Z M28,45 L28,61 M20,53 L36,53", "#DDF9FF", 3.5);
                Dot(c, 68, 48, 4, "#A7F5DF");
                Dot(c, 77, 59, 4, "#F7CBA7");
                break;
            case "全部应用":
                // A 3×3 grid of 16-unit cells centred at 23, 50 and 77 on each axis.
                foreach (double x in new[] { 23.0, 50.0, 77.0 })
                    foreach (double y in new[] { 23.0, 50.0, 77.0 })
                    {
                        var cell = new Border
                        {
                            Width = 16,
                            Height = 16,
                            CornerRadius = new CornerRadius(5),
                            Background = Brush("#DAEAF9FF"),
                            BorderBrush = Brush("#FFFFFFFF"),
                            BorderThickness = new Thickness(.6)
                        };
                        // Subtracting half the cell width centres it. x=23 gives left 15, which
                        // spans 15 to 31.
                        Canvas.SetLeft(cell, x - 8);
                        Canvas.SetTop(cell, y - 8);
                        c.Children.Add(cell);
                    }
                break;
            case "地图":
                Path(c, "M10,19 L36,12 63,21 89,12 89,80 63,89 36,80 10,88 Z", "#D7E6D7");
                Line(c, "M36,13 L36,80 M63,21 L63,88", "#87ACA3", 1.4);
                Line(c, "M13,52 L32,44 46,52 63,43 86,53 M21,25 L29,40 M51,25 L45,44 M72,62 L85,69", "#ABC5A7", 6);
                Line(c, "M21,70 L43,57 61,68 80,39", "#DFB965", 4);
                var pin = Path(c, "M55,24 C41,24 36,33 39,44 C42,55 55,68 55,68 C55,68 70,53 72,43 C75,31 66,24 55,24 Z", "#247EB4");
                pin.Effect = new DropShadowEffect { BlurRadius = 3, ShadowDepth = 2, Opacity = .4 };
                Dot(c, 55, 39, 7, "#F5FDFF");
                break;
            case "娱乐":
                // Lays out four nested Icon cards of 32 px in a 2×2 grid. k%2 picks the column and
                // k/2 the row, so k=3 lands at (54, 54) and ends at 86, inside the 100-unit
                // canvas.
                int k = 0;
                foreach (var x in new[] { "抖音", "腾讯视频", "爱奇艺", "bilibili" })
                {
                    // These nested cards follow the day/night palette, unlike the rest of this
                    // tile.
                    var card = Icon(x, 32);
                    Canvas.SetLeft(card, 14 + (k % 2) * 40);
                    Canvas.SetTop(card, 14 + (k / 2) * 40);
                    c.Children.Add(card);
                    k++;
                }
                break;
            case "腾讯视频":
                // Three filled triangles stack from largest to smallest, each painted over the
                // previous.
                Path(c, "M27,19 Q24,16 24,24 L24,80 Q24,85 30,81 L82,53 Q88,49 81,45 Z", "#F6CF55");
                Path(c, "M29,19 Q26,18 26,26 L26,76 72,49 Z", "#57EFBB");
                Path(c, "M36,30 L36,69 69,49 Z", "#E9FDFF");
                break;
            case "爱奇艺":
                Line(c, "M18,27 Q15,27 15,34 L15,68 Q15,75 22,75 L78,75 Q85,75 85,68 L85,34 Q85,27 78,27 Z", "#EAFFF1", 2.6);
                // Text inside the Viewbox is scaled with the canvas, so the 23-unit font shrinks
                // along with the tile.
                var wordmark = new TextBlock { Text = "iQIYI", FontFamily = new FontFamily("Segoe UI"), FontWeight = FontWeights.Bold, FontSize = 23, Foreground = Brush("#FFFFFF") };
                Canvas.SetLeft(wordmark, 21);
                Canvas.SetTop(wordmark, 34);
                c.Children.Add(wordmark);
                break;
            case "bilibili":
                Line(c, "M24,25 L77,25 Q85,25 85,34 L85,73 Q85,80 77,80 L24,80 Q16,80 16,72 L16,34 Q16,25 24,25 Z M31,13 L42,24 M68,13 L57,24 M32,44 L32,56 M68,44 L68,56 M42,65 Q50,72 58,65", "#FFFFFF", 4);
                break;
            case "抖音":
                // The same outline is painted three times: a cyan copy shifted up-left by (3, 2),
                // a red copy shifted down-right by (3, 2), and an unshifted white copy last so it
                // sits on top. The offsets leave coloured fringes on opposite sides.
                Path(c, "M50,17 L63,17 C64,31 73,37 83,38 L83,51 C75,51 68,48 63,44 L63,69 C63,84 50,92 36,87 C23,83 20,68 28,58 C33,51 42,49 49,52 L49,65 C39,61 33,68 37,74 C41,81 50,76 50,69 Z", "#25F4EE").RenderTransform = new TranslateTransform(-3, -2);
                Path(c, "M50,17 L63,17 C64,31 73,37 83,38 L83,51 C75,51 68,48 63,44 L63,69 C63,84 50,92 36,87 C23,83 20,68 28,58 C33,51 42,49 49,52 L49,65 C39,61 33,68 37,74 C41,81 50,76 50,69 Z", "#FE2C55").RenderTransform = new TranslateTransform(3, 2);
                Path(c, "M50,17 L63,17 C64,31 73,37 83,38 L83,51 C75,51 68,48 63,44 L63,69 C63,84 50,92 36,87 C23,83 20,68 28,58 C33,51 42,49 49,52 L49,65 C39,61 33,68 37,74 C41,81 50,76 50,69 Z", "#FFFFFF");
                break;
            case "飞行":
                Line(c, "M10,83 L90,83 M22,73 L78,73", "#3B718C", 1.1);
                Line(c, "M50,89 L50,77 M50,70 L50,63", "#A2BCCB", 1.3);
                var plane = Path(c, "M50,9 C47,9 46,14 46,18 L45,39 15,58 15,65 45,55 46,76 35,85 35,89 50,85 65,89 65,85 54,76 55,55 85,65 85,58 55,39 54,18 C54,14 53,9 50,9 Z", "#F2F5F8");
                // Turns the plane 24° about the canvas centre (50, 50) so it stays centred after
                // rotation.
                plane.RenderTransform = new RotateTransform(24, 50, 50);
                plane.Effect = new DropShadowEffect { BlurRadius = 4, ShadowDepth = 2, Opacity = .5 };
                break;
            case "SIMBRIEF":
                Line(c, "M15,20 L40,14 64,22 86,15 86,79 64,86 40,78 15,85 Z M40,14 L40,78 M64,22 L64,86", "#C3DCE8", 1.8);
                Line(c, "M20,58 L35,53 49,61 62,44 79,37 M22,33 L36,39 M70,68 L82,64", "#9DB3BF", 1.5);
                Line(c, "M26,70 L48,45 74,29", "#C58A43", 2.5);
                Dot(c, 26, 70, 3, "#A36D2D");
                Dot(c, 74, 29, 3, "#A36D2D");
                break;
            case "检查单":
                // The y values are whole numbers, so they print without a decimal part in the path
                // strings. y=48 gives a box from 48 to 62 and text lines at 52 and 59.
                foreach (double y in new[] { 25.0, 48.0, 71.0 })
                {
                    Line(c, $"M20,{y} L34,{y} 34,{y + 14} 20,{y + 14} Z", "#D4E3EC", 1.8);
                    Line(c, $"M45,{y + 4} L79,{y + 4} M45,{y + 11} L69,{y + 11}", "#D5E8F2", 2);
                }
                // The tick marks cover only the first two boxes. The third, at y=71, is left
                // unchecked.
                Line(c, "M21,29 L26,35 37,20 M21,52 L26,58 37,43", "#7EF4C9", 3);
                break;
            case "飞行便签":
                Line(c, "M24,22 L65,22 Q74,22 74,31 L74,78 Q74,84 67,84 L24,84 Q17,84 17,77 L17,30 Q17,22 24,22 Z M29,70 L55,70", "#D9E4EE", 1.7);
                var pencil = Path(c, "M39,61 L68,20 Q72,15 77,19 L81,22 Q84,25 81,29 L51,69 36,77 Z", "#E7C58E");
                pencil.Effect = new DropShadowEffect { BlurRadius = 3, ShadowDepth = 2, Opacity = .5 };
                Line(c, "M39,61 L51,69 M68,21 L80,29 M37,75 L44,72", "#66523B", 1.8);
                break;
            case "诊断中心":
                Line(c, "M18,23 L82,23 82,72 18,72 Z M38,83 L62,83 M50,72 L50,83", "#BED3DD", 2);
                Line(c, "M23,51 L35,51 42,38 49,61 58,43 63,51 77,51", "#75DFC1", 3);
                Dot(c, 77, 17, 3, "#75DFC1");
                break;
            case "设置":
                // Builds the gear outline from 64 points spaced π/32 (5.625°) apart. Within each
                // run of eight, indices 0, 1, 6 and 7 sit at radius 35 and indices 2 to 5 at
                // radius 42. That gives eight teeth, each four points wide.
                var gear = new StreamGeometry();
                using (var ctx = gear.Open())
                    for (int i = 0; i < 64; i++)
                    {
                        double a = i * Math.PI / 32, r = i % 8 is 0 or 1 or 6 or 7 ? 35 : 42;
                        var p = new Point(50 + Math.Cos(a) * r, 50 + Math.Sin(a) * r);
                        // The first point opens a figure that is filled and closed. The rest join
                        // it with straight stroked segments, and closing draws the last edge back
                        // to the start.
                        if (i == 0) ctx.BeginFigure(p, true, true);
                        else ctx.LineTo(p, true, false);
                    }
                var gearPath = new Path
                {
                    Data = new CombinedGeometry(GeometryCombineMode.Exclude, gear, new EllipseGeometry(new Point(50, 50), 24, 24)),
                    Fill = new LinearGradientBrush(Color("#F6F8FB"), Color("#68798B"), 90),
                    Stroke = Brush("#E2E9F0"),
                    StrokeThickness = .7,
                    Effect = new DropShadowEffect { BlurRadius = 3, ShadowDepth = 2, Opacity = .7 }
                };
                c.Children.Add(gearPath);
                // This 32-unit ellipse has radius 16 and sits at (34, 34), so it is centred at
                // (50, 50). It lies inside the radius-24 cut, leaving an 8-unit transparent ring
                // around the hub.
                var hole = new Ellipse { Width = 32, Height = 32, Stroke = Brush("#DDE5EC"), StrokeThickness = 3, Fill = Brush("#526476") };
                Canvas.SetLeft(hole, 34);
                Canvas.SetTop(hole, 34);
                c.Children.Add(hole);
                break;
            case "主页":
                Line(c, "M22,46 L50,22 78,46 M29,41 L29,77 71,77 71,41 M44,77 L44,56 56,56 56,77", "#F2F6FA", 3);
                break;
            default:
                Line(c, "M23,26 L65,26 65,69 23,69 Z M35,36 L78,36 78,80 35,80 Z", "#E7EDF3", 2.8);
                break;
        }
        // The transparent 1-unit border matches Icon's card thickness without drawing a visible
        // edge.
        var tile = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.245), BorderThickness = new Thickness(1), BorderBrush = Brushes.Transparent, Child = glyph };
        // The shadow scales with the tile. At size 80 the blur is 22.4 and it drops 9.6 px
        // straight down (270°).
        tile.Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = size * 0.28, ShadowDepth = size * 0.12, Direction = 270, Opacity = 0.65 };
        return tile;
    }
    /// <summary>
    /// Adds a filled, unstroked shape and returns it, so callers can attach an Effect or
    /// RenderTransform after it is already on the canvas.
    /// </summary>
    static Path Path(Canvas c, string data, string color)
    {
        var p = new Path { Data = Geometry.Parse(data), Fill = Brush(color) };
        c.Children.Add(p);
        return p;
    }
    /// <summary>
    /// Adds a stroke-only shape with round caps and joins. Closed "Z" figures passed here appear as
    /// outlines, since no fill is set.
    /// </summary>
    static void Line(Canvas c, string data, string color, double width)
    {
        c.Children.Add(new Path
        {
            Data = Geometry.Parse(data),
            Stroke = Brush(color),
            StrokeThickness = width,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        });
    }
    /// <summary>
    /// Takes the centre and radius, not the top-left corner. The canvas position is the centre
    /// minus r, so Dot(c, 68, 48, 4, …) covers 64 to 72 across and 44 to 52 down.
    /// </summary>
    static void Dot(Canvas c, double x, double y, double r, string color)
    {
        var e = new Ellipse { Width = r * 2, Height = r * 2, Fill = Brush(color) };
        Canvas.SetLeft(e, x - r);
        Canvas.SetTop(e, y - r);
        c.Children.Add(e);
    }
}
