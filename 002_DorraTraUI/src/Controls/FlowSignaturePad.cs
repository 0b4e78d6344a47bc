using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using DorraTra.UI.Services;

namespace DorraTra.UI.Controls;

/// <summary>
/// Drawing surface for electronic signatures — a free-draw <see cref="InkCanvas"/>
/// with a constrained pen and a stroke-presence indicator. Replaces the raw
/// stylus bitmap in ChequeForm and the sticky/drop dialogs. Bind <see cref="HasInk"/>
/// to gate the Accept action.
/// Theme: with no explicit <see cref="PenColor"/>, strokes draw in the live
/// <c>TextPrimaryColor</c> and re-ink when the theme flips.
/// </summary>
public class FlowSignaturePad : Control
{
    /// <summary>
    /// When PenColor stays at this Black default, the pad draws in the theme's TextPrimaryColor
    /// instead; Black only applies if that resource is missing.
    /// </summary>
    public static readonly DependencyProperty PenColorProperty =
        DependencyProperty.Register(nameof(PenColor), typeof(Color), typeof(FlowSignaturePad),
            new PropertyMetadata(Colors.Black, OnPenChanged));
    public static readonly DependencyProperty PenThicknessProperty =
        DependencyProperty.Register(nameof(PenThickness), typeof(double), typeof(FlowSignaturePad),
            new PropertyMetadata(2.0, OnPenChanged));
    /// <summary>
    /// The key stays private to writes through HasInk's private setter, so bindings can only
    /// observe whether ink is present, never force it.
    /// </summary>
    public static readonly DependencyPropertyKey HasInkPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(HasInk), typeof(bool), typeof(FlowSignaturePad),
            new PropertyMetadata(false));
    public static readonly DependencyProperty HasInkProperty = HasInkPropertyKey.DependencyProperty;

    private InkCanvas? _canvas;
    /// <summary>The default ink the theme currently drives, or null when the pen color was
    /// set explicitly. Only this color is re-inked, so a caller's PenColor survives a theme flip.</summary>
    private Color? _appliedThemeInk;

    static FlowSignaturePad()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowSignaturePad),
            new FrameworkPropertyMetadata(typeof(FlowSignaturePad)));
    }

    public Color PenColor { get => (Color)GetValue(PenColorProperty); set => SetValue(PenColorProperty, value); }
    public double PenThickness { get => (double)GetValue(PenThicknessProperty); set => SetValue(PenThicknessProperty, value); }
    public bool HasInk { get => (bool)GetValue(HasInkProperty); private set => SetValue(HasInkPropertyKey, value); }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // A re-templated control must drop its handler from the old canvas, or strokes on a
        // detached canvas would keep updating HasInk.
        if (_canvas != null) _canvas.StrokeCollected -= OnStrokeCollected;
        _canvas = GetTemplateChild("PART_Canvas") as InkCanvas;
        if (_canvas != null)
        {
            _canvas.StrokeCollected += OnStrokeCollected;
            // Pushes the pen into the new canvas, because any earlier ApplyPen call returned early
            // while no canvas existed.
            ApplyPen();
        }
    }

    private void OnStrokeCollected(object sender, InkCanvasStrokeCollectedEventArgs e)
        => HasInk = _canvas?.Strokes.Count > 0;

    private static void OnPenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((FlowSignaturePad)d).ApplyPen();

    public FlowSignaturePad()
    {
        Loaded += (_, _) =>
        {
            // Unsubscribing first keeps a repeated Loaded, such as after re-parenting, from adding
            // a second handler to the static event.
            ThemeManager.ThemeApplied -= OnThemeApplied;
            ThemeManager.ThemeApplied += OnThemeApplied;
            ApplyPen();
        };
        // The static event would otherwise keep an unloaded pad alive and re-inking.
        Unloaded += (_, _) => ThemeManager.ThemeApplied -= OnThemeApplied;
    }

    private void OnThemeApplied(object? sender, AppTheme e) => ApplyPen();

    private Color EffectivePenColor(out bool fromTheme)
    {
        // An explicit PenColor (any non-Default base-value source) wins and
        // is preserved across theme flips; the theme default tracks the theme.
        fromTheme = DependencyPropertyHelper
            .GetValueSource(this, PenColorProperty).BaseValueSource == BaseValueSource.Default;
        // A theme lacking TextPrimaryColor falls back to PenColor, and fromTheme is cleared so
        // nothing is later re-inked to it.
        if (fromTheme && TryFindResource("TextPrimaryColor") is Color theme)
            return theme;
        fromTheme = false;
        return PenColor;
    }

    private void ApplyPen()
    {
        if (_canvas == null) return;
        var c = EffectivePenColor(out var fromTheme);

        // Re-ink only strokes that were drawn in the pen we last applied — never a
        // caller's explicit color, even if it happens to match a theme color.
        if (fromTheme && _appliedThemeInk is { } previous && previous != c)
            foreach (var s in _canvas.Strokes)
                if (s.DrawingAttributes.Color == previous) s.DrawingAttributes.Color = c;

        // Remembering null for an explicit color means the next theme flip recolors nothing drawn
        // in it.
        _appliedThemeInk = fromTheme ? c : null;
        // A fresh DrawingAttributes affects only strokes drawn after this; existing strokes change
        // only through the re-ink loop above.
        _canvas.DefaultDrawingAttributes = new DrawingAttributes
        {
            Color = c,
            Width = PenThickness,
            Height = PenThickness,
            FitToCurve = true,
        };
    }

    public void Clear()
    {
        _canvas?.Strokes.Clear();
        // Set directly because clearing strokes raises no StrokeCollected.
        HasInk = false;
    }
}
