/*
 * Draws glass-like button backgrounds and picks readable text colors over a shared background
 * scene. A StoreLensContext holds weak references to lens plates, labels and controls, and each
 * Invalidate queues one background-priority pass (or Flush runs it at once). That pass renders
 * every visible plate, gives the refraction shader only to plates that fit a count and pixel-area
 * budget, and sets label and control foregrounds from scene luminance. Each StoreLensButton puts a
 * StoreLensPlate behind its content, registers it with the shared context and animates a press
 * scale. StoreGlass supplies the frozen brushes, cached rim gradients and button templates, with
 * high-contrast and solid fallbacks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace FlightDeck;

internal static class StoreGlass
{
    /// <summary>
    /// True under high contrast, under software-only rendering, or when the render tier is below 2;
    /// the tier level is kept in the high word of RenderCapability.Tier, hence the shift by 16.
    /// </summary>
    internal static bool SolidMode =>
        SystemParameters.HighContrast ||
        RenderCapability.Tier >> 0x10 < 2 ||
        RenderOptions.ProcessRenderMode == RenderMode.SoftwareOnly;

    internal static SolidColorBrush ColorBrush(string value)
    {
        // The cast throws if the string is not a solid color. Each call builds a new brush, and
        // freezing it makes it immutable so it can be shared freely.
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(value)!;
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Under high contrast every helper here returns a system brush, so colors follow the user's
    /// theme.
    /// </summary>
    internal static Brush Ink(bool night) =>
        SystemParameters.HighContrast ? SystemColors.WindowTextBrush : Brushes.White;

    internal static Brush Muted(bool night) =>
        SystemParameters.HighContrast ? SystemColors.WindowTextBrush : ColorBrush("#DAF2F7FC");

    internal static Brush Accent(bool night) =>
        SystemParameters.HighContrast ? SystemColors.HighlightBrush : Brushes.White;

    internal static Brush Surface(bool night, bool quiet = false) =>
        SystemParameters.HighContrast ? SystemColors.WindowBrush : ColorBrush(night ? "#18172332" : "#14FFFFFF");

    internal static Brush Line(bool night) =>
        SystemParameters.HighContrast ? SystemColors.WindowTextBrush : ColorBrush("#5CFFFFFF");

    /// <summary>
    /// Rim brushes built once per hot state and reused, since they are frozen.
    /// </summary>
    private static LinearGradientBrush? normalRim;
    private static LinearGradientBrush? hotRim;

    /// <summary>
    /// Returns the cached brush when one exists. Otherwise it builds a four-stop diagonal gradient
    /// from near the top-left to the bottom-right; the hot variant only brightens the two end
    /// stops.
    /// </summary>
    internal static LinearGradientBrush Rim(bool hot = false)
    {
        if (hot && hotRim != null) return hotRim;
        if (!hot && normalRim != null) return normalRim;
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(.1, 0),
            EndPoint = new Point(.85, 1)
        };
        foreach (var item in new[]
        {
            ((hot ? "#DCFFFFFF" : "#9FFFFFFF"), 0.0),
            ("#20FFFFFF", .3),
            ("#12D8ECFF", .62),
            ((hot ? "#C9E7FFFF" : "#98D1EDFF"), 1.0)
        })
        brush.GradientStops.Add(new GradientStop(
            (Color)ColorConverter.ConvertFromString(item.Item1)!, item.Item2));
        brush.Freeze();
        if (hot) hotRim = brush; else normalRim = brush;
        return brush;
    }

    /// <summary>
    /// Parsed once when the type initializes. StoreLensButton.OnApplyTemplate looks up the Grid
    /// named "Root" and inserts its plate there, so that name must stay. The focus border is drawn
    /// only on keyboard focus, and a disabled button drops to .45 opacity.
    /// </summary>
    internal static readonly ControlTemplate LensTemplate =
        (ControlTemplate)XamlReader.Parse(
        "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"Button\">\n  <Grid x:Name=\"Root\" Background=\"Transparent\" SnapsToDevicePixels=\"True\"><ContentPresenter Margin=\"{TemplateBinding Padding}\" HorizontalAlignment=\"{TemplateBinding HorizontalContentAlignment}\" VerticalAlignment=\"Center\" RecognizesAccessKey=\"True\"/><Border x:Name=\"focus\" BorderBrush=\"{DynamicResource {x:Static SystemColors.HighlightBrushKey}}\" BorderThickness=\"2\" CornerRadius=\"16\" Margin=\"-4\" Opacity=\"0\" IsHitTestVisible=\"False\"/></Grid>\n  <ControlTemplate.Triggers><Trigger Property=\"IsKeyboardFocused\" Value=\"True\"><Setter TargetName=\"focus\" Property=\"Opacity\" Value=\"1\"/></Trigger><Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\".45\"/></Trigger></ControlTemplate.Triggers>\n</ControlTemplate>");

    /// <summary>
    /// Template without a lens plate: keyboard focus switches the foreground to the highlight
    /// color, and hover dims to .85.
    /// </summary>
    internal static readonly ControlTemplate PlainTemplate =
        (ControlTemplate)XamlReader.Parse(
        "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"Button\"><Border Background=\"Transparent\" CornerRadius=\"8\" Padding=\"{TemplateBinding Padding}\"><ContentPresenter HorizontalAlignment=\"{TemplateBinding HorizontalContentAlignment}\" VerticalAlignment=\"Center\"/></Border><ControlTemplate.Triggers><Trigger Property=\"IsKeyboardFocused\" Value=\"True\"><Setter Property=\"Foreground\" Value=\"{DynamicResource {x:Static SystemColors.HighlightBrushKey}}\"/></Trigger><Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter Property=\"Opacity\" Value=\".85\"/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
}

/// <summary>
/// Shared per root element. It coalesces change notifications into one update pass and hands out
/// the shader budget in tracking order, so lenses tracked earlier claim shaders first.
/// </summary>
internal sealed class StoreLensContext
{
    /// <summary>
    /// Weak references keep tracking from holding elements alive; each UpdateVisible prunes dead or
    /// detached entries.
    /// </summary>
    private readonly List<WeakReference<StoreLensPlate>> lenses = new();
    private readonly List<(WeakReference<TextBlock> Control, bool Secondary)> labels = new();
    private readonly List<WeakReference<Control>> controls = new();
    /// <summary>
    /// Recounted from zero on every UpdateVisible and reported through Diagnostics.
    /// </summary>
    private int visibleCount;
    private int shaderCount;
    private double shaderArea;
    /// <summary>
    /// The queued update pass, held so that repeated Invalidate calls queue only one.
    /// </summary>
    private System.Windows.Threading.DispatcherOperation? pending;
    internal FrameworkElement? Root { get; set; }
    internal StoreScene? Scene { get; private set; }
    internal string Material { get; private set; } = "liquid";
    internal bool Night { get; private set; }
    internal bool Reduced { get; private set; }
    internal bool Native { get; private set; }
    internal bool Dirty { get; private set; } = true;
    /// <summary>
    /// The budget figures repeat the literals 16 and 250000 used in UpdateVisible. Each read builds
    /// a new snapshot.
    /// </summary>
    internal object Diagnostics => new
    {
        lenses = lenses.Count,
        visible = visibleCount,
        shader = shaderCount,
        shaderBudget = 16,
        shaderArea,
        shaderPixelBudget = 250000
    };

    internal void Configure(StoreScene scene, string material, bool night, bool reduced, bool native)
    {
        Scene = scene;
        Material = material;
        Night = night;
        Reduced = reduced;
        Native = native;
        Invalidate();
    }

    internal void Track(StoreLensPlate lens)
    {
        // Both Attach and OnLoaded call this, so the check stops a plate from being listed twice.
        if (!lenses.Any(x => x.TryGetTarget(out var item) && item == lens))
            lenses.Add(new WeakReference<StoreLensPlate>(lens));
        Invalidate();
    }

    internal void Untrack(StoreLensPlate lens)
    {
        // The shader is cleared before removal so a plate that left the tree holds no effect or
        // crop texture. The same sweep drops dead references.
        lens.ClearShader();
        lenses.RemoveAll(x => !x.TryGetTarget(out var item) || item == lens);
        Invalidate();
    }

    internal void TrackLabel(TextBlock text, bool secondary = false)
    {
        // No duplicate check here: text tracked twice gets two entries, and both are set on every
        // pass.
        labels.Add((new WeakReference<TextBlock>(text), secondary));
        Invalidate();
    }

    internal void TrackControl(Control control)
    {
        controls.Add(new WeakReference<Control>(control));
        Invalidate();
    }

    internal void Invalidate()
    {
        Dirty = true;
        // Nothing is queued until Root is set, and nothing new is queued while an earlier
        // operation is still pending. Background priority runs after layout, so bounds read in the
        // pass are current.
        if (Root?.Dispatcher is { } dispatcher && pending?.Status != System.Windows.Threading.DispatcherOperationStatus.Pending)
            pending = dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
            {
                pending = null;
                // If Root is not loaded yet, Dirty stays true and a later Invalidate or Flush
                // performs the work.
                if (Dirty && Root?.IsLoaded == true) UpdateVisible();
            });
    }

    internal void Flush()
    {
        if (Dirty) UpdateVisible();
    }

    /// <summary>
    /// Maps the element's own box into Root coordinates, render transforms included. A 120x40
    /// button at (10,20) that is scaled to .97 about its center gives (11.8,20.6,116.4,38.8).
    /// Returns null without a root, for anything under 1 px on either side, for non-descendants, or
    /// when the transform cannot be computed.
    /// </summary>
    internal Rect? Bounds(FrameworkElement element)
    {
        if (Root is null || element.ActualWidth < 1 || element.ActualHeight < 1 ||
            !Root.IsAncestorOf(element)) return null;
        try { return element.TransformToAncestor(Root).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight)); }
        catch (System.InvalidOperationException) { return null; }
    }

    /// <summary>
    /// An element counts as visible if any part of it overlaps Root and every ancestor up to Root
    /// is Visible. Any enclosing ScrollViewer must also overlap it, so partly clipped elements
    /// still count.
    /// </summary>
    private bool Visible(FrameworkElement element, Rect bounds)
    {
        if (Root is null || element.Visibility != Visibility.Visible ||
            !bounds.IntersectsWith(new Rect(0, 0, Root.ActualWidth, Root.ActualHeight))) return false;
        for (var parent = System.Windows.Media.VisualTreeHelper.GetParent(element); parent is not null && parent != Root;
             parent = System.Windows.Media.VisualTreeHelper.GetParent(parent))
        {
            if (parent is FrameworkElement framework && framework.Visibility != Visibility.Visible) return false;
            if (parent is ScrollViewer scroll && Bounds(scroll) is { } viewport && !bounds.IntersectsWith(viewport)) return false;
        }
        return true;
    }

    /// <summary>
    /// Compares a contrast ratio for white text with one for dark ink against the scene luminance
    /// under the bounds. At L=0.1, white scores 1.05/0.15=7 and dark scores 0.15/0.0594≈2.5, so the
    /// text is white. At L=0.4, white scores 2.33 and dark scores 7.6, so the text is dark. The
    /// switch happens near L≈0.2. Native mode and a missing scene assume 0.1.
    /// </summary>
    internal Brush Foreground(Rect bounds, bool secondary = false)
    {
        if (SystemParameters.HighContrast) return SystemColors.WindowTextBrush;
        if (StoreGlass.SolidMode) return StoreGlass.ColorBrush(Night ? "#F1F6FB" : "#102637");
        var luminance = Native ? 0.1 : (Scene?.Luminance(bounds) ?? 0.1);
        var whiteContrast = 1.05 / (luminance + 0.05);
        return StoreGlass.ColorBrush((luminance + 0.05) / 0.0594 >= whiteContrast ? "#071A28"
            : secondary ? "#F0F7FC" : "#FFFFFF");
    }

    /// <summary>
    /// Prunes, then renders lenses, then recolors labels and controls, all from fresh bounds.
    /// </summary>
    internal void UpdateVisible()
    {
        Dirty = false;
        visibleCount = shaderCount = 0;
        shaderArea = 0;
        lenses.RemoveAll(x => !x.TryGetTarget(out var lens) || Root?.IsAncestorOf(lens) != true);
        foreach (var item in lenses)
        {
            if (!item.TryGetTarget(out var lens)) continue;
            if (Bounds(lens) is not { } box || !Visible(lens, box))
            {
                lens.ClearShader();
                continue;
            }
            visibleCount++;
            var area = box.Width * box.Height;
            // A shader is allowed only for Optical lenses while fewer than 16 are active and the
            // total area stays within 250000 px². For example, with three 400x200 lenses (80000
            // each) the total reaches 240000, so a fourth is refused and gets the non-shader path.
            lens.Render(this, box, lens.Optical && shaderCount < 16 && shaderArea + area <= 250000);
            // Counted from the result, because Render can still skip the shader when it was
            // allowed.
            if (lens.ShaderActive)
            {
                shaderCount++;
                shaderArea += area;
            }
        }
        labels.RemoveAll(x => !x.Control.TryGetTarget(out var text) || Root?.IsAncestorOf(text) != true);
        // Labels and controls skip the visibility test. Those with no bounds keep their previous
        // foreground.
        foreach (var item in labels)
            if (item.Control.TryGetTarget(out var text) && Bounds(text) is { } box)
                text.Foreground = Foreground(box, item.Secondary);
        controls.RemoveAll(x => !x.TryGetTarget(out var item) || Root?.IsAncestorOf(item) != true);
        foreach (var item in controls)
            if (item.TryGetTarget(out var control) && Bounds(control) is { } box)
                control.Foreground = Foreground(box);
    }

    /// <summary>
    /// Stops the queued pass and drops all shaders but keeps tracking. Setting Dirty means the next
    /// Flush or Invalidate renders everything again.
    /// </summary>
    internal void Release()
    {
        pending?.Abort(); pending = null;
        foreach (var item in lenses) if (item.TryGetTarget(out var lens)) lens.ClearShader();
        shaderCount = 0;
        Dirty = true;
    }
}

/// <summary>
/// A non-hit-testable Grid of five stacked borders that sits behind a button's content. It paints
/// itself from the context's scene in three ways: a solid fill, a sampled scene brush, or a
/// refraction effect over a cropped scene texture.
/// </summary>
internal sealed class StoreLensPlate : Grid
{
    private readonly Border shadow, sample, tint, rim, inside;
    /// <summary>
    /// The cache key for the crop: scene instance, scene generation and bounds. The crop is rebuilt
    /// when any of them changes.
    /// </summary>
    private StoreScene? cropScene;
    private int cropGeneration;
    private Rect cropBounds;
    private StoreScene.LensCrop? localCrop;
    private Brush? cropBrush;
    /// <summary>
    /// One effect kept across renders. Later renders reconfigure it and swap its input instead of
    /// creating a new one.
    /// </summary>
    private StoreRefractionEffect? optics;
    /// <summary>
    /// Null until Attach, so the Loaded, Unloaded and SizeChanged handlers do nothing before that.
    /// </summary>
    internal StoreLensContext? Context { get; private set; }
    internal double Radius { get; set; }
    internal bool Optical { get; set; }
    internal bool Group { get; set; }
    internal bool Selected { get; set; }
    internal bool PreferWhite { get; set; }
    /// <summary>
    /// Receives the ink brush chosen on every Render; StoreLensButton uses it as its Foreground.
    /// </summary>
    internal Action<Brush>? InkChanged { get; set; }

    internal bool ShaderActive => sample.Effect is StoreRefractionEffect;

    internal StoreLensPlate()
    {
        // Mouse input passes through to the button, which drives Hover from its own MouseMove.
        IsHitTestVisible = false;
        shadow = new Border();
        sample = new Border();
        tint = new Border();
        rim = new Border { BorderThickness = new Thickness(1) };
        inside = new Border { BorderThickness = new Thickness(1), Margin = new Thickness(1) };
        // Bottom to top: the shadow, the sampled scene, the tint, then the rim and its inner line.
        foreach (var border in new[] { shadow, sample, tint, rim, inside }) Children.Add(border);
        // An Unloaded plate is untracked and a Loaded one is tracked again, so a plate that leaves
        // and rejoins the tree comes back. A size change queues a re-render because the bounds
        // change.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        SizeChanged += OnSizeChanged;
    }

    /// <summary>
    /// The pointer over the lens, or null when it leaves: a brighter rim while it is over. Nothing
    /// changes in solid mode or with reduced motion.
    /// </summary>
    internal void Hover(Point? point)
    {
        if (StoreGlass.SolidMode || Context?.Reduced == true) return;
        // Only whether a point is given matters. The next Render sets the normal rim again.
        rim.BorderBrush = StoreGlass.Rim(point is not null);
    }

    internal void Attach(StoreLensContext context)
    {
        Context = context;
        context.Track(this);
    }

    /// <summary>
    /// Also drops the crop cache, so the next shader render crops again.
    /// </summary>
    internal void ClearShader()
    {
        sample.Effect = null;
        optics = null;
        localCrop = null;
        cropBrush = null;
        cropScene = null;
    }

    internal void Render(StoreLensContext context, Rect bounds, bool useShader)
    {
        // Clamped to half the shorter side: Radius 18 on a 120x28 box gives 14, which makes
        // pill-shaped ends.
        var radius = Math.Min(Radius, Math.Min(bounds.Width, bounds.Height) / 2);
        foreach (var border in new[] { shadow, sample, tint, rim, inside })
            border.CornerRadius = new CornerRadius(radius);
        // The inner line sits 1 px inside, so a radius 1 smaller keeps the curves concentric. It
        // never goes below zero.
        inside.CornerRadius = new CornerRadius(Math.Max(0, radius - 1));
        var luminance = context.Native ? 0.1 : context.Scene?.Luminance(bounds) ?? 0.1;
        // PreferWhite plates over a dark scene (below 0.27) force white ink and a stronger tint
        // further down.
        var achromatic = PreferWhite && !StoreGlass.SolidMode && luminance < 0.27;
        // The ink is chosen before the solid branch, so it updates in both paths.
        InkChanged?.Invoke(achromatic ? Brushes.White : context.Foreground(bounds));
        // Solid mode gives an opaque fill and a single-line rim, with no shadow or shader, and
        // returns early.
        if (StoreGlass.SolidMode)
        {
            ClearShader();
            sample.Background = SystemParameters.HighContrast ? SystemColors.WindowBrush
                : StoreGlass.ColorBrush(context.Night ? "#263746" : "#E9F1F8");
            tint.Background = Brushes.Transparent;
            shadow.Effect = null;
            shadow.Background = Brushes.Transparent;
            rim.BorderBrush = SystemParameters.HighContrast ? SystemColors.WindowTextBrush : StoreGlass.Line(context.Night);
            inside.BorderBrush = Brushes.Transparent;
            return;
        }
        shadow.Background = StoreGlass.ColorBrush("#14030B13");
        // The shadow is created once, so Group is read only on the first render that needs it.
        if (shadow.Effect is null)
        {
            var dropShadow = new DropShadowEffect
            {
                BlurRadius = Group ? 20 : 14,
                ShadowDepth = 4,
                Direction = 270,
                Opacity = .17,
                Color = Colors.Black,
                RenderingBias = RenderingBias.Performance
            };
            dropShadow.Freeze();
            shadow.Effect = dropShadow;
        }
        // Cleared so no stale brush survives. Without a full scene, and in native mode, only the
        // tint shows.
        sample.Background = null;
        var scene = context.Scene;
        var liquid = false;
        if (!context.Native && scene?.Sharp != null && scene.Soft != null && scene.Frosted != null)
        {
            // The shader needs the "liquid" material, a budget grant and no reason from
            // UnavailableReason.
            if (context.Material == "liquid" && useShader &&
                StoreRefractionEffect.UnavailableReason(context.Reduced).Length == 0)
            {
                // Recrops only when the cache is empty or the scene instance, generation or bounds
                // differ from the last crop.
                if (localCrop is null || cropScene != scene || cropGeneration != scene.Generation || cropBounds != bounds)
                {
                    localCrop = scene.Crop(bounds, 10);
                    cropBrush = StoreScene.Full(localCrop.Value.Texture);
                    cropScene = scene;
                    cropGeneration = scene.Generation;
                    cropBounds = bounds;
                }
                var crop = localCrop.Value;
                if (optics is null)
                    optics = StoreRefractionEffect.CreateLocal(cropBrush!, scene.Size, bounds, crop.Bounds,
                        crop.Pixels, radius, context.Night, context.Reduced);
                else
                {
                    // The input is replaced only when a new crop brush was made.
                    if (!ReferenceEquals(optics.Input, cropBrush)) optics.Input = cropBrush!;
                    optics.ConfigureLocal(scene.Size, bounds, crop.Bounds, crop.Pixels, radius, context.Night, .045);
                }
                if (optics is not null)
                {
                    // Plates taller than 70 px get the thicker edge, and grouped plates get more
                    // frost.
                    optics.EdgeThickness = bounds.Height > 70 ? 6 : 3.4;
                    optics.TintOpacity = 0.025;
                    optics.RimStrength = 1;
                    optics.Frost = Group ? 1.2 : 0.3;
                    sample.Background = optics.Input;
                    sample.Effect = optics;
                    liquid = true;
                }
            }
            // Fallback: a static sample of the scene. The Frosted layer is used for "react" or
            // reduced motion, the Soft layer otherwise.
            if (!liquid)
                sample.Background = StoreScene.Sample(context.Material == "react" || context.Reduced
                    ? scene.Frosted! : scene.Soft!, scene.Size, bounds);
        }
        if (!liquid)
            ClearShader();
        var tintLuminance = context.Native ? .12 : luminance;
        // Fill opacity for the tint. Native uses .22 and Group uses .15. Achromatic plates over
        // luminance above .16 use .18, luminance in (.16,.22] uses .12, and everything else uses
        // .025. At L=.19 the fill is .12, giving alpha round(30.6)=31 on the dark color.
        var fill = context.Native ? .22
            : Group ? .15 : achromatic && tintLuminance > .16 ? .18
            : tintLuminance > .16 && tintLuminance <= .22 ? .12 : .025;
        if (Selected) fill = Math.Max(fill, .12);
        // Light tint only when the luminance is above .2 and the plate is neither achromatic nor
        // native; otherwise the tint is dark.
        var color = !achromatic && !context.Native && tintLuminance > .2
            ? Color.FromRgb(235, 247, 255) : Color.FromRgb(5, 18, 31);
        color.A = (byte)Math.Round(fill * 255);
        var background = new SolidColorBrush(color);
        background.Freeze();
        tint.Background = background;
        // Resets any hover brightening until the pointer moves again.
        rim.BorderBrush = StoreGlass.Rim();
        inside.BorderBrush = StoreGlass.ColorBrush("#2793DDFF");
    }

    private void OnLoaded(object? sender, RoutedEventArgs e) => Context?.Track(this);
    private void OnUnloaded(object? sender, RoutedEventArgs e) => Context?.Untrack(this);
    private void OnSizeChanged(object? sender, SizeChangedEventArgs e) => Context?.Invalidate();
}

/// <summary>
/// A button whose template root hosts a lens plate tracked by the shared context. It scales down
/// slightly on press and back up on release.
/// </summary>
internal sealed class StoreLensButton : Button
{
    private readonly StoreLensContext context;
    private StoreLensPlate? plate;
    private readonly ScaleTransform scale = new(1, 1);
    internal double LensRadius { get; set; } = 18;
    internal bool Optical { get; set; }
    internal bool PreferWhite { get; set; }
    internal bool Selected { get; set; }

    internal StoreLensButton(StoreLensContext context)
    {
        this.context = context;
        Template = StoreGlass.LensTemplate;
        Cursor = System.Windows.Input.Cursors.Hand;
        Foreground = Brushes.White;
        Background = Brushes.Transparent;
        BorderThickness = new Thickness(0);
        HorizontalContentAlignment = HorizontalAlignment.Center;
        VerticalContentAlignment = VerticalAlignment.Center;
        RenderTransformOrigin = new Point(.5, .5);
        RenderTransform = scale;
        // The template draws its own keyboard focus border.
        FocusVisualStyle = null;
        // Pressing eases to .97 in 70 ms, and releasing eases back over 160 ms. Losing capture,
        // focus or the pointer also restores full size.
        PreviewMouseLeftButtonDown += (_, _) => Press(.97, 70);
        PreviewMouseLeftButtonUp += (_, _) => Press(1, 160);
        LostMouseCapture += (_, _) => Press(1, 120);
        LostKeyboardFocus += (_, _) => Press(1, 80);
        MouseLeave += (_, _) => { plate?.Hover(null); Press(1, 120); };
        MouseMove += (_, e) => plate?.Hover(e.GetPosition(this));
        PreviewKeyDown += (_, e) => { if (e.Key is System.Windows.Input.Key.Enter or System.Windows.Input.Key.Space) Press(.97, 70); };
        PreviewKeyUp += (_, e) => { if (e.Key is System.Windows.Input.Key.Enter or System.Windows.Input.Key.Space) Press(1, 160); };
        // The plate's own Unloaded handler untracks it; this call also resets the scale at once.
        Unloaded += (_, _) => { plate?.ClearShader(); Reset(); };
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // A template applied again replaces the plate, so the old one is untracked first.
        if (plate is not null) context.Untrack(plate);
        if (Template.FindName("Root", this) is Grid root)
        {
            // Properties are copied only here, so later changes to LensRadius, Optical or
            // PreferWhite reach the plate only when the template is applied again. Selected goes
            // through UpdateSelected instead.
            plate = new StoreLensPlate
            {
                Radius = LensRadius, Optical = Optical,
                Selected = Selected, PreferWhite = PreferWhite,
                InkChanged = brush => Foreground = brush
            };
            // Index 0 puts the plate behind the content and the focus border.
            root.Children.Insert(0, plate);
            plate.Attach(context);
        }
    }

    internal void UpdateSelected(bool selected)
    {
        Selected = selected;
        if (plate is not null) plate.Selected = selected;
        // Queues a re-render so the tint picks up the selected minimum.
        context.Invalidate();
    }

    private void Reset()
    {
        // Removing the animations makes the local value of 1 take effect.
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        scale.ScaleX = scale.ScaleY = 1;
    }

    /// <summary>
    /// With reduced motion or solid mode the scale snaps to 1. Otherwise each animation starts from
    /// the current animated value, so quick press and release sequences stay smooth.
    /// </summary>
    private void Press(double target, int duration)
    {
        if (context.Reduced || StoreGlass.SolidMode) { Reset(); return; }
        foreach (var property in new[] { ScaleTransform.ScaleXProperty, ScaleTransform.ScaleYProperty })
            scale.BeginAnimation(property, new DoubleAnimation(target, TimeSpan.FromMilliseconds(duration))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }
}
