using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

/// <summary>
/// Vector line icon. Optional layers (tint, solid, accent and the clip geometry around them) are looked
/// up from <see cref="FlowIconLayers"/> by the <see cref="Data"/> geometry. At or below
/// <see cref="SmallFormMaxSize"/>, a registered small twin is drawn in place of the full-size layers.
/// </summary>
public class FlowIcon : Control
{
    /// <summary>
    /// Changing the geometry re-runs the layer lookup, design-grid detection, layer update and
    /// stroke update, so every derived property follows Data.
    /// </summary>
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(Geometry), typeof(FlowIcon),
            new PropertyMetadata(null, OnDataChanged));

    /// <summary>
    /// Read-only and set only from OnDataChanged; 24 is the grid assumed when Data is null, empty
    /// or layered.
    /// </summary>
    private static readonly DependencyPropertyKey DesignGridPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(DesignGrid), typeof(double), typeof(FlowIcon),
            new PropertyMetadata(24.0));
    public static readonly DependencyProperty DesignGridProperty = DesignGridPropertyKey.DependencyProperty;

    /// <summary>
    /// Cached result of FlowIconLayers.Get for the current Data; null means the icon has no
    /// registered layers and draws Data alone.
    /// </summary>
    private FlowIconLayerSet? _layers;
    private static readonly DependencyPropertyKey RenderDataPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(RenderData), typeof(Geometry), typeof(FlowIcon), new());
    public static readonly DependencyProperty RenderDataProperty = RenderDataPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey TintDataPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(TintData), typeof(Geometry), typeof(FlowIcon), new());
    public static readonly DependencyProperty TintDataProperty = TintDataPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey SolidDataPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(SolidData), typeof(Geometry), typeof(FlowIcon), new());
    public static readonly DependencyProperty SolidDataProperty = SolidDataPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey AccentDataPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(AccentData), typeof(Geometry), typeof(FlowIcon), new());
    public static readonly DependencyProperty AccentDataProperty = AccentDataPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey FaceInkDataPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(FaceInkData), typeof(Geometry), typeof(FlowIcon), new());
    public static readonly DependencyProperty FaceInkDataProperty = FaceInkDataPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey FaceSolidDataPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(FaceSolidData), typeof(Geometry), typeof(FlowIcon), new());
    public static readonly DependencyProperty FaceSolidDataProperty = FaceSolidDataPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey InsideClipPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(InsideClip), typeof(Geometry), typeof(FlowIcon), new());
    public static readonly DependencyProperty InsideClipProperty = InsideClipPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey OutsideClipPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(OutsideClip), typeof(Geometry), typeof(FlowIcon), new());
    public static readonly DependencyProperty OutsideClipProperty = OutsideClipPropertyKey.DependencyProperty;

    /// <summary>Brush for the face ink layer. Null means unset.</summary>
    public static readonly DependencyProperty FaceInkProperty =
        DependencyProperty.Register(nameof(FaceInk), typeof(Brush), typeof(FlowIcon));

    /// <summary>
    /// Written only by UpdateLayers; Neutral is the value before any layer update has run.
    /// </summary>
    private static readonly DependencyPropertyKey EffectiveTonePropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(EffectiveTone), typeof(FlowIconTone), typeof(FlowIcon),
            new PropertyMetadata(FlowIconTone.Neutral));
    public static readonly DependencyProperty EffectiveToneProperty =
        EffectiveTonePropertyKey.DependencyProperty;

    /// <summary>
    /// Manual tone override. Defaults to <see cref="FlowIconTone.Auto"/>, which takes the layer set's tone
    /// (or an app-level override) for layered icons and <see cref="FlowIconTone.Neutral"/> otherwise.
    /// </summary>
    public static readonly DependencyProperty ToneProperty =
        DependencyProperty.Register(nameof(Tone), typeof(FlowIconTone), typeof(FlowIcon),
            new PropertyMetadata(FlowIconTone.Auto, (d, _) => ((FlowIcon)d).UpdateLayers()));

    public static readonly DependencyProperty TintProperty =
        DependencyProperty.Register(nameof(Tint), typeof(Brush), typeof(FlowIcon));

    public static readonly DependencyProperty AccentProperty =
        DependencyProperty.Register(nameof(Accent), typeof(Brush), typeof(FlowIcon));

    /// <summary>
    /// Whether the tint layer and its clips are applied. Default true.
    /// </summary>
    public static readonly DependencyProperty ShowTintProperty =
        DependencyProperty.Register(nameof(ShowTint), typeof(bool), typeof(FlowIcon),
            new PropertyMetadata(true, (d, _) => ((FlowIcon)d).UpdateLayers()));

    /// <summary>
    /// Pixel size at or below which the small twin (<see cref="FlowIconLayerSet.Small"/>) is rendered
    /// when the layer set carries one. Inclusive.
    /// </summary>
    public const double SmallFormMaxSize = 16.5;

    /// <summary>
    /// Written only by UpdateEffectiveStroke; 2.0 stands until the first Data, Size or
    /// StrokeThickness change runs it.
    /// </summary>
    private static readonly DependencyPropertyKey EffectiveStrokeThicknessPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(EffectiveStrokeThickness), typeof(double), typeof(FlowIcon),
            new PropertyMetadata(2.0));

    /// <summary>
    /// The stroke weight actually drawn. An explicit <see cref="StrokeThicknessProperty"/> wins
    /// verbatim; otherwise <see cref="FlowStrokeThickness"/> for layered icons and
    /// <see cref="AutoStrokeThickness"/> for the rest.
    /// </summary>
    public static readonly DependencyProperty EffectiveStrokeThicknessProperty =
        EffectiveStrokeThicknessPropertyKey.DependencyProperty;

    /// <summary>
    /// Pixel size of the rendered glyph.
    /// </summary>
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(double), typeof(FlowIcon),
            new PropertyMetadata(16.0, OnStrokeInputChanged));

    /// <summary>
    /// Brush for the main ink; FlowIcon itself never reads it, so the template decides where it
    /// goes.
    /// </summary>
    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(FlowIcon));

    /// <summary>Explicit stroke weight. NaN leaves the flow / auto law in charge.</summary>
    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(FlowIcon),
            new PropertyMetadata(double.NaN, OnStrokeInputChanged));

    /// <summary>
    /// Stored only; no shown code reacts to it, so any effect comes from the template.
    /// </summary>
    public static readonly DependencyProperty IsFilledProperty =
        DependencyProperty.Register(nameof(IsFilled), typeof(bool), typeof(FlowIcon),
            new PropertyMetadata(false));

    static FlowIcon()
    {
        // Points the control at its default style, which supplies the template that draws the
        // read-only geometry properties.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowIcon), new FrameworkPropertyMetadata(typeof(FlowIcon)));
    }

    public Geometry? Data
    {
        get => (Geometry?)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    /// <summary>
    /// Design-grid size of the current <see cref="Data"/>: <b>16</b> when an unlayered geometry fits
    /// within 16.25 units, otherwise <b>24</b>. Consumed by <see cref="AutoStrokeThickness"/>.
    /// </summary>
    public double DesignGrid
    {
        get => (double)GetValue(DesignGridProperty);
        private set => SetValue(DesignGridPropertyKey, value);
    }

    private static void OnDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var icon = (FlowIcon)d;
        // A null or unregistered geometry yields null here, which sends UpdateLayers down its
        // plain path.
        icon._layers = FlowIconLayers.Get(e.NewValue as Geometry);
        // Only unlayered ink is measured; a layered icon always counts as 24. Empty bounds fall to
        // 24, since their coordinates are infinite or undefined.
        icon.DesignGrid = icon._layers == null && e.NewValue is Geometry geometry && !geometry.Bounds.IsEmpty
            && geometry.Bounds.Right <= 16.25 && geometry.Bounds.Bottom <= 16.25
            ? 16.0
            : 24.0;
        // UpdateLayers must run after _layers is replaced, because it reads the cached set rather
        // than Data.
        icon.UpdateLayers();
        icon.UpdateEffectiveStroke();
    }

    public Geometry? RenderData
    {
        get => (Geometry?)GetValue(RenderDataProperty);
        private set => SetValue(RenderDataPropertyKey, value);
    }
    public Geometry? TintData
    {
        get => (Geometry?)GetValue(TintDataProperty);
        private set => SetValue(TintDataPropertyKey, value);
    }
    public Geometry? SolidData
    {
        get => (Geometry?)GetValue(SolidDataProperty);
        private set => SetValue(SolidDataPropertyKey, value);
    }
    public Geometry? AccentData
    {
        get => (Geometry?)GetValue(AccentDataProperty);
        private set => SetValue(AccentDataPropertyKey, value);
    }

    /// <summary>The ink that fills <see cref="InsideClip"/>.</summary>
    public Geometry? FaceInkData
    {
        get => (Geometry?)GetValue(FaceInkDataProperty);
        private set => SetValue(FaceInkDataPropertyKey, value);
    }

    /// <summary>The solid layer that fills <see cref="InsideClip"/> — the backdrop under the face ink.</summary>
    public Geometry? FaceSolidData
    {
        get => (Geometry?)GetValue(FaceSolidDataProperty);
        private set => SetValue(FaceSolidDataPropertyKey, value);
    }

    /// <summary>Clip for the inside of the tint layer. Null when the tint is not applied.</summary>
    public Geometry? InsideClip
    {
        get => (Geometry?)GetValue(InsideClipProperty);
        private set => SetValue(InsideClipPropertyKey, value);
    }

    /// <summary>Clip for the outside of the tint layer. Null when the tint is not applied.</summary>
    public Geometry? OutsideClip
    {
        get => (Geometry?)GetValue(OutsideClipProperty);
        private set => SetValue(OutsideClipPropertyKey, value);
    }

    public Brush? FaceInk
    {
        get => (Brush?)GetValue(FaceInkProperty);
        set => SetValue(FaceInkProperty, value);
    }
    public FlowIconTone EffectiveTone
    {
        get => (FlowIconTone)GetValue(EffectiveToneProperty);
        private set => SetValue(EffectiveTonePropertyKey, value);
    }
    public FlowIconTone Tone
    {
        get => (FlowIconTone)GetValue(ToneProperty);
        set => SetValue(ToneProperty, value);
    }
    public Brush? Tint
    {
        get => (Brush?)GetValue(TintProperty);
        set => SetValue(TintProperty, value);
    }
    public Brush? Accent
    {
        get => (Brush?)GetValue(AccentProperty);
        set => SetValue(AccentProperty, value);
    }
    public bool ShowTint
    {
        get => (bool)GetValue(ShowTintProperty);
        set => SetValue(ShowTintProperty, value);
    }

    /// <summary>True when layer parameters exist for <see cref="Data"/>; then the flow stroke law applies.</summary>
    public bool IsLayered => _layers != null;

    private void UpdateLayers()
    {
        var layers = _layers;
        // Unlayered icons clear every layer output so nothing left from an earlier layered Data
        // stays visible.
        if (layers == null)
        {
            RenderData = Data;
            TintData = null;
            SolidData = null;
            AccentData = null;
            FaceInkData = null;
            FaceSolidData = null;
            InsideClip = null;
            OutsideClip = null;
            // Auto has no registered tone to fall back on here, so it resolves to Neutral.
            EffectiveTone = Tone == FlowIconTone.Auto ? FlowIconTone.Neutral : Tone;
            return;
        }

        // Uses PixelSize, so a positive Width can switch to the small twin even when Size is
        // larger. 16.5 includes 16 px exactly.
        var small = layers.Small is not null && PixelSize <= SmallFormMaxSize;
        // l is the layer source for the rest of the method, so the small form never mixes with
        // full-size tint or clips.
        var l = small ? layers.Small! : layers;

        // The small twin is used whole: ink, clips, tint and solid together.
        RenderData = small ? layers.Small!.Ink! : Data;

        // The tint and its clips are used only as a pair; a tint with no inside clip is dropped,
        // and ShowTint false hides tint and clips together.
        var clipped = ShowTint && l.Tint != null && l.Inside != null;
        TintData = clipped ? l.Tint : null;
        // Solid and accent stay even when the tint is off, because they are set from l without the
        // clipped test.
        SolidData = l.Solid;
        AccentData = l.Accent;
        InsideClip = clipped ? l.Inside : null;
        OutsideClip = clipped ? l.Outside : null;

        // The face layers copy the already-chosen RenderData and solid, so with a clip they follow
        // the small or full form too.
        FaceInkData = clipped ? RenderData : null;
        FaceSolidData = clipped ? l.Solid : null;

        // The app override is looked up on Data, the full-size key, even when the small twin
        // draws; the registered tone comes from the full set.
        EffectiveTone = Tone == FlowIconTone.Auto ? FlowIconLayers.ToneFor(Data!, layers.Tone) : Tone;
    }

    /// <summary>Stroke weight for layered icons: 2.8 at 12 px and below, easing to 2.0 at 24 px and above.</summary>
    public static double FlowStrokeThickness(double size)
    {
        // NaN and anything at or below 12 clamp to the heaviest weight, so the curve never goes
        // above 2.8.
        if (double.IsNaN(size) || size <= 12.0)
        {
            return 2.8;
        }

        static double Lerp(double a, double b, double t) => a + ((b - a) * t);
        // Each 4 px band eases linearly. For example, 14 px gives t = 0.5 and a weight of 2.65; 18
        // px gives 2.375; 22 px gives 2.125.
        var t = (size - 12.0) / 4.0;

        if (size <= 16.0)
        {
            return Lerp(2.8, 2.5, t);
        }

        var u = (size - 16.0) / 4.0;
        if (size <= 20.0)
        {
            return Lerp(2.5, 2.25, u);
        }

        if (size <= 24.0)
        {
            return Lerp(2.25, 2.0, (size - 20.0) / 4.0);
        }

        return 2.0;
    }

    public double EffectiveStrokeThickness
    {
        get => (double)GetValue(EffectiveStrokeThicknessProperty);
        private set => SetValue(EffectiveStrokeThicknessPropertyKey, value);
    }

    public static double AutoStrokeThickness(double size, double designGrid)
    {
        // 16-grid glyphs keep 2.0 at every size. Only 24-grid glyphs thin out, and only above 16
        // px.
        if (designGrid < 20.0 || double.IsNaN(size) || size <= 16.0)
        {
            return 2.0;
        }

        static double Lerp(double start, double end, double t)
            => start + ((end - start) * t);

        // For example, 18 px gives 1.925 and 22 px gives 1.8; the weight stays at 1.75 from 24 px
        // upward.
        if (size <= 20.0)
        {
            var t = (size - 16.0) / 4.0;
            return Lerp(2.0, 1.85, t);
        }

        if (size <= 24.0)
        {
            var t = (size - 20.0) / 4.0;
            return Lerp(1.85, 1.75, t);
        }

        return 1.75;
    }

    private static void OnStrokeInputChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var icon = (FlowIcon)d;
        // Only a Size change can cross SmallFormMaxSize and swap the layer form; StrokeThickness
        // changes affect the weight alone.
        if (e.Property == SizeProperty)
        {
            icon.UpdateLayers();
        }

        icon.UpdateEffectiveStroke();
    }

    private void UpdateEffectiveStroke()
    {
        var explicitThickness = StrokeThickness;
        // Any non-NaN value, zero included, is used as is. Layered icons follow PixelSize, but the
        // auto law reads Size and ignores Width.
        EffectiveStrokeThickness = !double.IsNaN(explicitThickness)
            ? explicitThickness
            : _layers != null ? FlowStrokeThickness(PixelSize) : AutoStrokeThickness(Size, DesignGrid);
    }

    /// <summary>Effective pixel size — a positive Width overrides Size.</summary>
    private double PixelSize => double.IsNaN(Width) || Width <= 0 ? Size : Width;

    /// <summary>
    /// Width feeds PixelSize, so for layered icons it can change both the form and the weight.
    /// Unlayered icons only read Size, so they skip this.
    /// </summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == WidthProperty && _layers != null)
        {
            UpdateLayers();
            UpdateEffectiveStroke();
        }
    }

    /// <summary>Pixel size.</summary>
    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }
    public Brush? Stroke
    {
        get => (Brush?)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }
    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }
    public bool IsFilled
    {
        get => (bool)GetValue(IsFilledProperty);
        set => SetValue(IsFilledProperty, value);
    }
}
