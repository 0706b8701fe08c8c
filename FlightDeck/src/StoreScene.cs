using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace FlightDeck;

/// <summary>
/// The pre-rendered backdrop of the store page that the lenses sample, at three blur levels. All
/// bitmaps are 96 DPI, so one pixel is one DIP and scene coordinates are page coordinates.
/// </summary>
internal sealed class StoreScene
{
    internal readonly record struct LensCrop(BitmapSource Texture, Rect Bounds, Size Pixels);

    readonly byte[] pixels;
    readonly int stride;
    public BitmapSource Sharp { get; }
    public BitmapSource Soft { get; }
    public BitmapSource Frosted { get; }
    public int Generation { get; }
    public Size Size { get; }

    StoreScene(BitmapSource sharp, int generation)
    {
        Sharp = sharp; Generation = generation;
        Size = new Size(sharp.PixelWidth, sharp.PixelHeight);
        Soft = Blur(sharp, 12);
        Frosted = Blur(sharp, 32);
        stride = sharp.PixelWidth * 4;
        pixels = new byte[stride * sharp.PixelHeight];
        sharp.CopyPixels(pixels, stride, 0);
    }

    /// <summary>
    /// Renders the store page's own visual at the given size, or the bundled wallpaper when no page
    /// is given.
    /// </summary>
    public static StoreScene Render(Visual? page, Size size, int generation)
    {
        int width = Math.Max(1, (int)Math.Ceiling(size.Width)), height = Math.Max(1, (int)Math.Ceiling(size.Height));
        var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        if (page is not null) target.Render(page);
        else
        {
            var wallpaper = new BitmapImage(new Uri("pack://application:,,,/FlightDeck;component/Assets/aviation-night-v1.png"));
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen()) dc.DrawImage(wallpaper, new Rect(0, 0, width, height));
            target.Render(visual);
        }
        target.Freeze();
        return new StoreScene(target, generation);
    }

    static BitmapSource Blur(BitmapSource source, double radius)
    {
        var visual = new DrawingVisual { Effect = new BlurEffect { Radius = radius, KernelType = KernelType.Gaussian, RenderingBias = RenderingBias.Performance } };
        using (var dc = visual.RenderOpen()) dc.DrawImage(source, new Rect(0, 0, source.PixelWidth, source.PixelHeight));
        var target = new RenderTargetBitmap(source.PixelWidth, source.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }

    /// <summary>
    /// Mean relative luminance (sRGB, 0..1) of the sharp scene behind a rectangle; sampled on a
    /// grid of at most 32×32 points. Outside the scene it is 0.1, the value the callers assume.
    /// </summary>
    public double Luminance(Rect bounds)
    {
        bounds.Intersect(new Rect(Size));
        if (bounds.IsEmpty || bounds.Width < 1 || bounds.Height < 1) return 0.1;
        double total = 0; int count = 0;
        double stepX = Math.Max(1, bounds.Width / 32), stepY = Math.Max(1, bounds.Height / 32);
        for (double y = bounds.Top; y < bounds.Bottom; y += stepY)
            for (double x = bounds.Left; x < bounds.Right; x += stepX)
            {
                int i = (int)y * stride + (int)x * 4;
                total += 0.0722 * Linear(pixels[i]) + 0.7152 * Linear(pixels[i + 1]) + 0.2126 * Linear(pixels[i + 2]);
                count++;
            }
        return total / count;
        static double Linear(byte value) { double c = value / 255.0; return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4); }
    }

    /// <summary>The sharp scene around a lens, widened by margin on every side and kept inside the scene.</summary>
    public LensCrop Crop(Rect bounds, double margin)
    {
        bounds.Inflate(margin, margin);
        bounds.Intersect(new Rect(Size));
        var area = bounds.IsEmpty ? new Int32Rect(0, 0, 1, 1) : new Int32Rect((int)bounds.X, (int)bounds.Y,
            Math.Max(1, (int)Math.Ceiling(bounds.Width)), Math.Max(1, (int)Math.Ceiling(bounds.Height)));
        area.Width = Math.Min(area.Width, Sharp.PixelWidth - area.X);
        area.Height = Math.Min(area.Height, Sharp.PixelHeight - area.Y);
        var texture = new CroppedBitmap(Sharp, area);
        texture.Freeze();
        return new LensCrop(texture, new Rect(area.X, area.Y, area.Width, area.Height), new Size(area.Width, area.Height));
    }

    public static Brush Full(BitmapSource texture)
    {
        var brush = new ImageBrush(texture) { Stretch = Stretch.Fill };
        brush.Freeze();
        return brush;
    }

    /// <summary>The part of a scene bitmap behind an element: its bounds in the scene as the viewbox.</summary>
    public static Brush Sample(BitmapSource source, Size size, Rect bounds)
    {
        var brush = new ImageBrush(source) { Stretch = Stretch.Fill, ViewboxUnits = BrushMappingMode.Absolute, Viewbox = bounds };
        brush.Freeze();
        return brush;
    }
}

/// <summary>
/// The liquid lens's refraction. Its pixel shader is loaded from the resource StoreRefraction.ps;
/// when that is absent the effect is unavailable and lenses take their plain sampled path.
/// </summary>
internal sealed class StoreRefractionEffect : ShaderEffect
{
    static readonly Lazy<PixelShader?> shader = new(() =>
    {
        try
        {
            var stream = Application.GetResourceStream(new Uri("pack://application:,,,/FlightDeck;component/StoreRefraction.ps"))?.Stream;
            if (stream is null) return null;
            var pixel = new PixelShader();
            pixel.SetStreamSource(stream);
            pixel.Freeze();
            return pixel;
        }
        catch (IOException) { return null; }
    });

    public static readonly DependencyProperty InputProperty = RegisterPixelShaderSamplerProperty(nameof(Input), typeof(StoreRefractionEffect), 0);
    public static readonly DependencyProperty EdgeThicknessProperty = Constant(nameof(EdgeThickness), 0);
    public static readonly DependencyProperty TintOpacityProperty = Constant(nameof(TintOpacity), 1);
    public static readonly DependencyProperty RimStrengthProperty = Constant(nameof(RimStrength), 2);
    public static readonly DependencyProperty FrostProperty = Constant(nameof(Frost), 3);
    public static readonly DependencyProperty RadiusProperty = Constant(nameof(Radius), 4);
    public static readonly DependencyProperty NightProperty = Constant(nameof(Night), 5);
    public static readonly DependencyProperty StrengthProperty = Constant(nameof(Strength), 6);
    public static readonly DependencyProperty LensProperty = DependencyProperty.Register(nameof(Lens), typeof(Point4D), typeof(StoreRefractionEffect), new UIPropertyMetadata(new Point4D(0, 0, 1, 1), PixelShaderConstantCallback(7)));
    public static readonly DependencyProperty TexelProperty = DependencyProperty.Register(nameof(Texel), typeof(Size), typeof(StoreRefractionEffect), new UIPropertyMetadata(new Size(1, 1), PixelShaderConstantCallback(8)));

    static DependencyProperty Constant(string name, int register) =>
        DependencyProperty.Register(name, typeof(double), typeof(StoreRefractionEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(register)));

    public Brush Input { get => (Brush)GetValue(InputProperty); set => SetValue(InputProperty, value); }
    public double EdgeThickness { get => (double)GetValue(EdgeThicknessProperty); set => SetValue(EdgeThicknessProperty, value); }
    public double TintOpacity { get => (double)GetValue(TintOpacityProperty); set => SetValue(TintOpacityProperty, value); }
    public double RimStrength { get => (double)GetValue(RimStrengthProperty); set => SetValue(RimStrengthProperty, value); }
    public double Frost { get => (double)GetValue(FrostProperty); set => SetValue(FrostProperty, value); }
    double Radius { get => (double)GetValue(RadiusProperty); set => SetValue(RadiusProperty, value); }
    double Night { get => (double)GetValue(NightProperty); set => SetValue(NightProperty, value); }
    double Strength { get => (double)GetValue(StrengthProperty); set => SetValue(StrengthProperty, value); }
    /// <summary>The lens inside its crop texture: left, top, width and height as fractions of the crop.</summary>
    Point4D Lens { get => (Point4D)GetValue(LensProperty); set => SetValue(LensProperty, value); }
    Size Texel { get => (Size)GetValue(TexelProperty); set => SetValue(TexelProperty, value); }

    StoreRefractionEffect(PixelShader pixel)
    {
        PixelShader = pixel;
        foreach (var property in new[] { InputProperty, EdgeThicknessProperty, TintOpacityProperty, RimStrengthProperty, FrostProperty,
                     RadiusProperty, NightProperty, StrengthProperty, LensProperty, TexelProperty })
            UpdateShaderValue(property);
    }

    /// <summary>"" when the effect can be used; otherwise why not.</summary>
    public static string UnavailableReason(bool reduced) =>
        reduced ? "已开启减弱动态效果。"
        : StoreGlass.SolidMode ? "当前显示模式不支持折射效果。"
        : shader.Value is null ? "折射着色器未随程序提供。" : "";

    public static StoreRefractionEffect? CreateLocal(Brush input, Size scene, Rect bounds, Rect crop, Size pixels,
        double radius, bool night, bool reduced)
    {
        if (UnavailableReason(reduced).Length > 0 || shader.Value is not { } pixel) return null;
        var effect = new StoreRefractionEffect(pixel) { Input = input };
        effect.ConfigureLocal(scene, bounds, crop, pixels, radius, night, .045);
        return effect;
    }

    public void ConfigureLocal(Size scene, Rect bounds, Rect crop, Size pixels, double radius, bool night, double strength)
    {
        double width = Math.Max(1, crop.Width), height = Math.Max(1, crop.Height);
        Lens = new Point4D((bounds.X - crop.X) / width, (bounds.Y - crop.Y) / height, bounds.Width / width, bounds.Height / height);
        Texel = new Size(1 / Math.Max(1, pixels.Width), 1 / Math.Max(1, pixels.Height));
        Radius = radius / Math.Max(1, Math.Min(bounds.Width, bounds.Height));
        Night = night ? 1 : 0;
        Strength = strength;
    }
}
