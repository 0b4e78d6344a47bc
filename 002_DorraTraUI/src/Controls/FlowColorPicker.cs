/*
 * Keeps one color in three synchronized forms as dependency properties: SelectedColor, the R/G/B
 * bytes and the Hue/Saturation/Value doubles, plus a read-only hex string, and mirrors them into
 * named template parts. A change to any of them reaches a property-changed callback that funnels
 * into ApplyColor or OnSelectedColorChanged. These rewrite the other forms under the _updating
 * guard so the callbacks they trigger return early, then call SyncAllPartsFromState and raise
 * ColorChanged once. Mouse drags on the saturation/value surface and the hue bar write HSV and
 * convert it to RGB, while hex and decimal text entries parse to RGB and convert it to HSV.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DorraTra.UI.Controls;

/// <summary>
/// Inline color picker: saturation/value surface, hue bar, hex + RGB entry.
/// </summary>
public class FlowColorPicker : Control
{
    /// <summary>
    /// HookTemplateParts looks these names up; a part that is missing or of another type leaves its
    /// field null, and the features that use it do nothing. The two cursors are moved through
    /// Canvas.Left/Top, which only take effect when their parent is a Canvas.
    /// </summary>
    public const string PartSVPanel = "PART_SVPanel";
    public const string PartSVCursor = "PART_SVCursor";
    public const string PartHueBar = "PART_HueBar";
    public const string PartHueCursor = "PART_HueCursor";
    public const string PartHexInput = "PART_HexInput";
    public const string PartRInput = "PART_RInput";
    public const string PartGInput = "PART_GInput";
    public const string PartBInput = "PART_BInput";
    public const string PartPreview = "PART_Preview";
    public const string PartSVBackground = "PART_SVBackground";

    /// <summary>
    /// Defaults to Gray, matching the #808080 hex default and the 0x80 channel defaults. The alpha
    /// of an assigned color is not carried into R, G, B or the hex string, and colors written back
    /// by ApplyColor are always opaque.
    /// </summary>
    public static readonly DependencyProperty SelectedColorProperty =
        DependencyProperty.Register(
            nameof(SelectedColor),
            typeof(Color),
            typeof(FlowColorPicker),
            new FrameworkPropertyMetadata(
                Colors.Gray,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectedColorChanged));

    /// <summary>
    /// Writable only through this key, via the private HexString setter. It is recomputed from the
    /// channels on each color change and never parsed back; hex entry goes through TryParseHex
    /// instead.
    /// </summary>
    private static readonly DependencyPropertyKey HexStringPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(HexString),
            typeof(string),
            typeof(FlowColorPicker),
            new PropertyMetadata("#808080"));

    public static readonly DependencyProperty HexStringProperty = HexStringPropertyKey.DependencyProperty;

    /// <summary>
    /// An outside set of any channel runs OnRgbComponentChanged, which reads all three current
    /// channels and recomputes HSV, hex and SelectedColor from them.
    /// </summary>
    public static readonly DependencyProperty RProperty =
        DependencyProperty.Register(
            nameof(R),
            typeof(byte),
            typeof(FlowColorPicker),
            new FrameworkPropertyMetadata((byte)0x80, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnRgbComponentChanged));

    public static readonly DependencyProperty GProperty =
        DependencyProperty.Register(
            nameof(G),
            typeof(byte),
            typeof(FlowColorPicker),
            new FrameworkPropertyMetadata((byte)0x80, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnRgbComponentChanged));

    public static readonly DependencyProperty BProperty =
        DependencyProperty.Register(
            nameof(B),
            typeof(byte),
            typeof(FlowColorPicker),
            new FrameworkPropertyMetadata((byte)0x80, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnRgbComponentChanged));

    /// <summary>
    /// Hue is in degrees, and the hue bar stores values from 0 to 360. HsvToRgb treats anything at
    /// or above 360, or below 0, as 0. Saturation and Value are fractions that HsvToRgb clamps to
    /// 0..1 but that are stored as given.
    /// </summary>
    public static readonly DependencyProperty HueProperty =
        DependencyProperty.Register(
            nameof(Hue),
            typeof(double),
            typeof(FlowColorPicker),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnHsvComponentChanged));

    public static readonly DependencyProperty SaturationProperty =
        DependencyProperty.Register(
            nameof(Saturation),
            typeof(double),
            typeof(FlowColorPicker),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnHsvComponentChanged));

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(
            nameof(Value),
            typeof(double),
            typeof(FlowColorPicker),
            new FrameworkPropertyMetadata(0.5, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnHsvComponentChanged));

    /// <summary>
    /// Points the default style key at this type so the theme style that supplies the PART_
    /// template is found.
    /// </summary>
    static FlowColorPicker()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(FlowColorPicker),
            new FrameworkPropertyMetadata(typeof(FlowColorPicker)));
    }

    private Panel? _svPanel;
    private FrameworkElement? _svCursor;
    private Rectangle? _svBackground;
    private FrameworkElement? _hueBar;
    private FrameworkElement? _hueCursor;
    /// <summary>
    /// Set only by a mouse-down on the hue bar, so moves and releases that did not start there are
    /// ignored.
    /// </summary>
    private bool _hueDragging;
    private TextBox? _hexInput;
    private TextBox? _rInput;
    private TextBox? _gInput;
    private TextBox? _bInput;
    private Border? _preview;

    /// <summary>
    /// Created lazily on the first sync and then mutated in place, so each color change updates one
    /// brush instead of allocating a new one.
    /// </summary>
    private LinearGradientBrush? _svBrush;
    private SolidColorBrush? _previewBrush;

    /// Guards property-changed callbacks against re-entry during internal HSV/RGB updates.
    private bool _updating;

    /// True once the template parts have been hooked. False until `OnApplyTemplate` or `Loaded`
    /// has hooked them, or after `OnUnloaded`, so incremental updates skip silently instead of
    /// dereferencing null template fields.
    private bool _templateApplied;

    public Color SelectedColor
    {
        get => (Color)GetValue(SelectedColorProperty);
        set => SetValue(SelectedColorProperty, value);
    }

    /// <summary>
    /// Public read, private write through HexStringPropertyKey.
    /// </summary>
    public string HexString
    {
        get => (string)GetValue(HexStringProperty);
        private set => SetValue(HexStringPropertyKey, value);
    }

    public byte R
    {
        get => (byte)GetValue(RProperty);
        set => SetValue(RProperty, value);
    }

    public byte G
    {
        get => (byte)GetValue(GProperty);
        set => SetValue(GProperty, value);
    }

    public byte B
    {
        get => (byte)GetValue(BProperty);
        set => SetValue(BProperty, value);
    }

    public double Hue
    {
        get => (double)GetValue(HueProperty);
        set => SetValue(HueProperty, value);
    }

    public double Saturation
    {
        get => (double)GetValue(SaturationProperty);
        set => SetValue(SaturationProperty, value);
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <summary>Fires when the color changes, from the picker UI, RGB/hex entry or an external <see cref="SelectedColor"/> set.</summary>
    public event EventHandler<ColorChangedEventArgs>? ColorChanged;

    /// <summary>
    /// Seeds HSV, RGB and hex from the default SelectedColor. The default metadata alone would
    /// leave Value at 0.5, while Gray gives 128/255 ≈ 0.502.
    /// </summary>
    public FlowColorPicker()
    {
        var c = SelectedColor;
        RgbToHsv(c.R, c.G, c.B, out double h, out double s, out double v);
        // The guard stops the channel and HSV callbacks from running ApplyColor for each of the
        // six assignments. Saving and restoring the previous flag, instead of clearing it, keeps
        // an outer guard intact; the same pattern is repeated throughout.
        bool savedUpdate = _updating;
        _updating = true;
        try
        {
            SetCurrentValue(HueProperty, h);
            SetCurrentValue(SaturationProperty, s);
            SetCurrentValue(ValueProperty, v);
            SetCurrentValue(RProperty, c.R);
            SetCurrentValue(GProperty, c.G);
            SetCurrentValue(BProperty, c.B);
            HexString = FormatHex(c.R, c.G, c.B);
        }
        finally
        {
            _updating = savedUpdate;
        }

        // OnUnloaded clears every part, and a reload that keeps the same template does not run
        // OnApplyTemplate again, so Loaded hooks the parts anew. The detach at the start of
        // HookTemplateParts keeps the first Loaded, which follows OnApplyTemplate, from
        // subscribing twice.
        Loaded += (_, _) => HookTemplateParts();
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Unhooks the handlers and drops every part and brush reference. Clearing _templateApplied
    /// makes later syncs return early until the parts are hooked again.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        DetachTemplateHandlers();
        _svPanel = null;
        _svCursor = null;
        _svBackground = null;
        _hueBar = null;
        _hueCursor = null;
        _hexInput = null;
        _rInput = null;
        _gInput = null;
        _bInput = null;
        _preview = null;
        _svBrush = null;
        _previewBrush = null;
        _templateApplied = false;
    }

    /// <summary>
    /// Unsubscribes from whatever parts the fields currently hold. Removing a handler that was
    /// never added has no effect, so this can run before the first hook.
    /// </summary>
    private void DetachTemplateHandlers()
    {
        if (_svPanel is not null)
        {
            _svPanel.MouseLeftButtonDown -= SvPanel_MouseDown;
            _svPanel.MouseMove -= SvPanel_MouseMove;
            _svPanel.MouseLeftButtonUp -= SvPanel_MouseUp;
            _svPanel.SizeChanged -= OnSvPanelSizeChanged;
        }

        if (_hueBar is not null)
        {
            _hueBar.MouseLeftButtonDown -= HueBar_MouseDown;
            _hueBar.MouseMove -= HueBar_MouseMove;
            _hueBar.MouseLeftButtonUp -= HueBar_MouseUp;
            _hueBar.SizeChanged -= OnHueBarSizeChanged;
        }

        if (_hexInput is not null)
        {
            _hexInput.LostFocus -= HexInput_LostFocus;
            _hexInput.KeyDown -= HexInput_KeyDown;
        }

        if (_rInput is not null)
        {
            _rInput.LostFocus -= RgbInput_LostFocus;
            _rInput.KeyDown -= RgbInput_KeyDown;
            _rInput.PreviewTextInput -= RgbInput_PreviewTextInput;
            DataObject.RemovePastingHandler(_rInput, RgbInput_Pasting);
        }

        if (_gInput is not null)
        {
            _gInput.LostFocus -= RgbInput_LostFocus;
            _gInput.KeyDown -= RgbInput_KeyDown;
            _gInput.PreviewTextInput -= RgbInput_PreviewTextInput;
            DataObject.RemovePastingHandler(_gInput, RgbInput_Pasting);
        }

        if (_bInput is not null)
        {
            _bInput.LostFocus -= RgbInput_LostFocus;
            _bInput.KeyDown -= RgbInput_KeyDown;
            _bInput.PreviewTextInput -= RgbInput_PreviewTextInput;
            DataObject.RemovePastingHandler(_bInput, RgbInput_Pasting);
        }
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        HookTemplateParts();
    }

    /// <summary>
    /// Order matters here. Handlers come off the old parts before the fields are overwritten, or
    /// those parts would keep calling into this control. Brushes are reset, then the flag is set,
    /// because SyncAllPartsFromState returns early while the flag is false.
    /// </summary>
    private void HookTemplateParts()
    {
        DetachTemplateHandlers();

        _svPanel = GetTemplateChild(PartSVPanel) as Panel;
        _svCursor = GetTemplateChild(PartSVCursor) as FrameworkElement;
        _svBackground = GetTemplateChild(PartSVBackground) as Rectangle;
        _hueBar = GetTemplateChild(PartHueBar) as FrameworkElement;
        _hueCursor = GetTemplateChild(PartHueCursor) as FrameworkElement;
        _hexInput = GetTemplateChild(PartHexInput) as TextBox;
        _rInput = GetTemplateChild(PartRInput) as TextBox;
        _gInput = GetTemplateChild(PartGInput) as TextBox;
        _bInput = GetTemplateChild(PartBInput) as TextBox;
        _preview = GetTemplateChild(PartPreview) as Border;

        if (_svPanel is not null)
        {
            _svPanel.MouseLeftButtonDown += SvPanel_MouseDown;
            _svPanel.MouseMove += SvPanel_MouseMove;
            _svPanel.MouseLeftButtonUp += SvPanel_MouseUp;
            _svPanel.SizeChanged += OnSvPanelSizeChanged;
        }

        if (_hueBar is not null)
        {
            _hueBar.MouseLeftButtonDown += HueBar_MouseDown;
            _hueBar.MouseMove += HueBar_MouseMove;
            _hueBar.MouseLeftButtonUp += HueBar_MouseUp;
            _hueBar.SizeChanged += OnHueBarSizeChanged;
            SyncHueCursorPosition();
        }

        if (_hexInput is not null)
        {
            _hexInput.LostFocus += HexInput_LostFocus;
            _hexInput.KeyDown += HexInput_KeyDown;
        }

        if (_rInput is not null)
        {
            _rInput.LostFocus += RgbInput_LostFocus;
            _rInput.KeyDown += RgbInput_KeyDown;
            _rInput.PreviewTextInput += RgbInput_PreviewTextInput;
            DataObject.AddPastingHandler(_rInput, RgbInput_Pasting);
        }

        if (_gInput is not null)
        {
            _gInput.LostFocus += RgbInput_LostFocus;
            _gInput.KeyDown += RgbInput_KeyDown;
            _gInput.PreviewTextInput += RgbInput_PreviewTextInput;
            DataObject.AddPastingHandler(_gInput, RgbInput_Pasting);
        }

        if (_bInput is not null)
        {
            _bInput.LostFocus += RgbInput_LostFocus;
            _bInput.KeyDown += RgbInput_KeyDown;
            _bInput.PreviewTextInput += RgbInput_PreviewTextInput;
            DataObject.AddPastingHandler(_bInput, RgbInput_Pasting);
        }

        // Drop brushes from a previous tree so UpdateSvBackground / preview do not keep references
        // to detached or removed shapes after template reapply.
        _svBrush = null;
        _previewBrush = null;
        _templateApplied = true;
        // Pushes the current color into the new parts, creating fresh brushes for the preview and
        // the surface.
        SyncAllPartsFromState();
    }

    private void OnSvPanelSizeChanged(object sender, SizeChangedEventArgs e) =>
        UpdateSvCursorPosition();

    /// <summary>
    /// Handles a SelectedColor set from outside, for example through a binding. ApplyColor writes
    /// SelectedColor under _updating, so that write stops at the guard; this path raises
    /// ColorChanged for outside changes and ApplyColor raises it for internal ones.
    /// </summary>
    private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FlowColorPicker picker || picker._updating) return;
        var c = (Color)e.NewValue;
        bool savedUpdate = picker._updating;
        picker._updating = true;
        try
        {
            // A gray input comes out with hue 0, so setting a gray from outside resets Hue to 0.
            RgbToHsv(c.R, c.G, c.B, out double nh, out double ns, out double nv);
            picker.SetCurrentValue(HueProperty, nh);
            picker.SetCurrentValue(SaturationProperty, ns);
            picker.SetCurrentValue(ValueProperty, nv);
            picker.SetCurrentValue(RProperty, c.R);
            picker.SetCurrentValue(GProperty, c.G);
            picker.SetCurrentValue(BProperty, c.B);
            picker.HexString = FormatHex(c.R, c.G, c.B);
        }
        finally
        {
            picker._updating = savedUpdate;
        }

        // Runs after the guard is restored; SyncAllPartsFromState sets its own guard.
        picker.SyncAllPartsFromState();
        picker.RaiseColorChanged(c);
    }

    private static void OnRgbComponentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FlowColorPicker picker || picker._updating) return;
        picker.ApplyFromRgb(picker.R, picker.G, picker.B);
    }

    private static void OnHsvComponentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FlowColorPicker picker || picker._updating) return;
        picker.ApplyFromHsv();
    }

    /// <summary>
    /// Central write path for mouse and text edits. It fills in the properties that do not yet hold
    /// the new color, updates hex and SelectedColor, then syncs the parts and raises ColorChanged
    /// once.
    /// </summary>
    private void ApplyColor(byte r, byte g, byte b, bool fromHsv)
    {
        bool savedUpdate = _updating;
        _updating = true;
        try
        {
            // A change that came from HSV keeps the user's HSV rather than deriving it again,
            // because the RGB round trip loses hue for grays. Dragging to saturation 0 at hue 200
            // gives equal channels, which RgbToHsv turns into hue 0, jumping the hue cursor.
            if (!fromHsv)
            {
                RgbToHsv(r, g, b, out double h, out double s, out double v);
                SetCurrentValue(HueProperty, h);
                SetCurrentValue(SaturationProperty, s);
                SetCurrentValue(ValueProperty, v);
            }

            SetCurrentValue(RProperty, r);
            SetCurrentValue(GProperty, g);
            SetCurrentValue(BProperty, b);
            HexString = FormatHex(r, g, b);
            SetCurrentValue(SelectedColorProperty, Color.FromRgb(r, g, b));
        }
        finally
        {
            _updating = savedUpdate;
        }

        SyncAllPartsFromState();

        RaiseColorChanged(Color.FromRgb(r, g, b));
    }

    private void ApplyFromRgb(byte r, byte g, byte b) => ApplyColor(r, g, b, fromHsv: false);

    /// <summary>
    /// Reads the stored HSV, which the mouse handlers write under the guard just before calling
    /// here.
    /// </summary>
    private void ApplyFromHsv()
    {
        HsvToRgb(Hue, Saturation, Value, out byte r, out byte g, out byte b);
        ApplyColor(r, g, b, fromHsv: true);
    }

    private void RaiseColorChanged(Color c) =>
        ColorChanged?.Invoke(this, new ColorChangedEventArgs(c));

    /// <summary>
    /// Copies the current state into every hooked part. A text box with keyboard focus is skipped
    /// so text being typed into it is not replaced mid-edit; losing focus then commits it.
    /// </summary>
    private void SyncAllPartsFromState()
    {
        if (!_templateApplied) return;

        bool savedUpdate = _updating;
        _updating = true;
        try
        {
            SyncHueCursorPosition();

            if (_hexInput is not null && !_hexInput.IsKeyboardFocused)
                _hexInput.Text = HexString;
            if (_rInput is not null && !_rInput.IsKeyboardFocused)
                _rInput.Text = R.ToString(CultureInfo.InvariantCulture);
            if (_gInput is not null && !_gInput.IsKeyboardFocused)
                _gInput.Text = G.ToString(CultureInfo.InvariantCulture);
            if (_bInput is not null && !_bInput.IsKeyboardFocused)
                _bInput.Text = B.ToString(CultureInfo.InvariantCulture);

            if (_preview is not null)
            {
                var previewColor = Color.FromRgb(R, G, B);
                // The preview brush is created once. If the template's Background was replaced by
                // something else, the reused brush is assigned back.
                if (_previewBrush is null)
                {
                    _previewBrush = new SolidColorBrush(previewColor);
                    _preview.Background = _previewBrush;
                }
                else
                {
                    _previewBrush.Color = previewColor;
                    if (!ReferenceEquals(_preview.Background, _previewBrush))
                        _preview.Background = _previewBrush;
                }
            }

            UpdateSvBackground();
            UpdateSvCursorPosition();
        }
        finally
        {
            _updating = savedUpdate;
        }
    }

    /// <summary>
    /// Fills the surface with a left-to-right gradient from white to the pure hue at full
    /// saturation and value. For Hue 120, HsvToRgb(120, 1, 1) yields (0, 255, 0), so the right edge
    /// is green.
    /// </summary>
    private void UpdateSvBackground()
    {
        if (_svBackground is null) return;
        HsvToRgb(Hue, 1, 1, out var pr, out var pg, out var pb);
        var endColor = Color.FromRgb(pr, pg, pb);
        if (_svBrush is null)
        {
            _svBrush = new LinearGradientBrush(Colors.White, endColor, 0);
            _svBackground.Fill = _svBrush;
        }
        else
        {
            // Stop 1 is the end stop created by the two-color constructor, so only the hue side
            // changes.
            _svBrush.GradientStops[1].Color = endColor;
            if (!ReferenceEquals(_svBackground.Fill, _svBrush))
                _svBackground.Fill = _svBrush;
        }
    }

    /// <summary>
    /// Centers the cursor on (Saturation × width, (1 − Value) × height) and clamps it inside the
    /// panel. For a 200×100 panel, S 0.25, V 0.8 and a 10×10 cursor, the center is (50, 20), so
    /// Left and Top become 45 and 15.
    /// </summary>
    private void UpdateSvCursorPosition()
    {
        if (_svPanel is null || _svCursor is null) return;
        double w = _svPanel.ActualWidth;
        double h = _svPanel.ActualHeight;
        // A panel of zero size leaves the cursor where it is; OnSvPanelSizeChanged repositions it
        // once the panel has a size.
        if (w <= 0 || h <= 0) return;
        double cx = Saturation * w;
        double cy = (1.0 - Value) * h;
        // Before layout ActualWidth is 0, so the declared size is used, and when that is unset
        // (NaN) a 10-pixel fallback applies.
        double cw = _svCursor.ActualWidth > 0 ? _svCursor.ActualWidth : _svCursor.Width;
        double ch = _svCursor.ActualHeight > 0 ? _svCursor.ActualHeight : _svCursor.Height;
        if (double.IsNaN(cw) || cw <= 0) cw = 10;
        if (double.IsNaN(ch) || ch <= 0) ch = 10;
        Canvas.SetLeft(_svCursor, Math.Clamp(cx - cw / 2, 0, Math.Max(0, w - cw)));
        Canvas.SetTop(_svCursor, Math.Clamp(cy - ch / 2, 0, Math.Max(0, h - ch)));
    }

    /// <summary>
    /// Capturing the mouse keeps move events arriving when the drag leaves the panel, and PickSv
    /// clamps those points to the edges.
    /// </summary>
    private void SvPanel_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_svPanel is null) return;
        _svPanel.CaptureMouse();
        var p = e.GetPosition(_svPanel);
        PickSv(p);
    }

    private void SvPanel_MouseMove(object sender, MouseEventArgs e)
    {
        if (_svPanel is null) return;
        // Moves without the left button held are only hover and change nothing.
        if (e.LeftButton != MouseButtonState.Pressed) return;
        var p = e.GetPosition(_svPanel);
        PickSv(p);
    }

    private void SvPanel_MouseUp(object sender, MouseButtonEventArgs e) =>
        _svPanel?.ReleaseMouseCapture();

    /// <summary>
    /// Converts a panel point to saturation (0 at left to 1 at right) and value (0 at bottom to 1
    /// at top); x 150 and y 25 on a 200×100 panel give S 0.75 and V 0.75. Both are written under
    /// the guard, so only the single ApplyFromHsv below recomputes RGB instead of one callback per
    /// property.
    /// </summary>
    private void PickSv(Point pos)
    {
        if (_svPanel is null) return;
        double w = _svPanel.ActualWidth;
        double h = _svPanel.ActualHeight;
        if (w <= 0 || h <= 0) return;
        bool savedUpdate = _updating;
        _updating = true;
        try
        {
            SetCurrentValue(SaturationProperty, Math.Max(0, Math.Min(1, pos.X / w)));
            SetCurrentValue(ValueProperty, Math.Max(0, Math.Min(1, 1.0 - pos.Y / h)));
        }
        finally
        {
            _updating = savedUpdate;
        }
        ApplyFromHsv();
    }

    /// <summary>
    /// Marks the event handled so the mouse-down does not bubble to ancestors.
    /// </summary>
    private void HueBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement bar) return;
        _hueDragging = true;
        bar.CaptureMouse();
        UpdateHueFromBarPosition(e.GetPosition(bar).Y);
        e.Handled = true;
    }

    private void HueBar_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_hueDragging || sender is not FrameworkElement bar) return;
        UpdateHueFromBarPosition(e.GetPosition(bar).Y);
    }

    private void HueBar_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_hueDragging || sender is not FrameworkElement bar) return;
        bar.ReleaseMouseCapture();
        _hueDragging = false;
        e.Handled = true;
    }

    private void OnHueBarSizeChanged(object sender, SizeChangedEventArgs e) =>
        SyncHueCursorPosition();

    /// <summary>
    /// Maps a y position to hue, with the top of the bar at 360 and the bottom at 0; the cursor's
    /// center travels from ch/2 to barH − ch/2. With barH 210, ch 10 and y 55, travel is 200, norm
    /// is (55 − 5)/200 = 0.25 and hue is 270. A click at the very top stores 360, which HsvToRgb
    /// renders as red, like 0.
    /// </summary>
    private void UpdateHueFromBarPosition(double y)
    {
        if (_hueBar is null || _hueCursor is null) return;
        double ch = _hueCursor.ActualHeight;
        double barH = _hueBar.ActualHeight;
        // A bar no taller than the cursor, including one not yet measured, has no travel and would
        // divide by zero.
        if (barH <= ch) return;
        double travel = barH - ch;
        double norm = Math.Clamp(y - ch / 2, 0, travel) / travel;
        double h = 360.0 * (1.0 - norm);
        bool savedUpdate = _updating;
        _updating = true;
        try
        {
            SetCurrentValue(HueProperty, h);
        }
        finally
        {
            _updating = savedUpdate;
        }
        ApplyFromHsv();
    }

    /// <summary>
    /// Inverse of UpdateHueFromBarPosition: Top = (360 − Hue)/360 × travel. With a travel of 200,
    /// hue 270 puts the cursor at 50 and hue 0 at the bottom.
    /// </summary>
    private void SyncHueCursorPosition()
    {
        if (_hueBar is null || _hueCursor is null) return;
        double ch = _hueCursor.ActualHeight;
        double barH = _hueBar.ActualHeight;
        if (barH <= ch) return;
        double travel = barH - ch;
        double norm = (360.0 - Hue) / 360.0;
        Canvas.SetTop(_hueCursor, norm * travel);
    }

    /// <summary>
    /// Enter commits without leaving the box; LostFocus commits as well.
    /// </summary>
    private void HexInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        ParseHexFromInput();
        e.Handled = true;
    }

    private void HexInput_LostFocus(object sender, RoutedEventArgs e) =>
        ParseHexFromInput();

    /// <summary>
    /// On a parse failure the last good hex text is put back instead of keeping the invalid entry.
    /// On success ApplyFromRgb skips the focused box, so after Enter shorthand such as "f80" stays
    /// as typed until focus leaves.
    /// </summary>
    private void ParseHexFromInput()
    {
        if (_hexInput is null) return;
        string raw = (_hexInput.Text ?? string.Empty).Trim();
        if (TryParseHex(raw, out var c))
        {
            ApplyFromRgb(c.R, c.G, c.B);
        }
        else
        {
            _hexInput.Text = HexString;
        }
    }

    private void RgbInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (sender is TextBox tb)
        {
            CommitRgbInput(tb);
            e.Handled = true;
        }
    }

    private void RgbInput_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb)
            CommitRgbInput(tb);
    }

    /// <summary>
    /// Accepts only ASCII 0–9 and rejects empty text, so typed or pasted signs, spaces and
    /// non-ASCII digits are blocked.
    /// </summary>
    private static bool IsAllDigits(string? s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        foreach (char ch in s)
        {
            if (ch < '0' || ch > '9') return false;
        }

        return true;
    }

    private void RgbInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (!IsAllDigits(e.Text))
            e.Handled = true;
    }

    /// <summary>
    /// A paste is cancelled unless it carries Unicode text made entirely of digits.
    /// </summary>
    private void RgbInput_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true) ||
            !IsAllDigits(e.SourceDataObject.GetData(DataFormats.UnicodeText, true) as string))
            e.CancelCommand();
    }

    /// <summary>
    /// Out-of-range numbers are clamped rather than rejected: "300" fails byte parsing, parses as
    /// an int and becomes 255. Text that is not an integer at all, including empty text, is
    /// replaced by the channel's current value, and nothing is applied.
    /// </summary>
    private void CommitRgbInput(TextBox tb)
    {
        string raw = (tb.Text ?? string.Empty).Trim();
        if (!byte.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out byte v))
        {
            if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
                v = (byte)Math.Max(0, Math.Min(255, i));
            else
            {
                tb.Text = GetCurrentForInput(tb).ToString(CultureInfo.InvariantCulture);
                return;
            }
        }

        // Only the channel belonging to this box changes; the other two keep their current values.
        byte nr = R, ng = G, nb = B;
        if (ReferenceEquals(tb, _rInput)) nr = v;
        else if (ReferenceEquals(tb, _gInput)) ng = v;
        else if (ReferenceEquals(tb, _bInput)) nb = v;
        ApplyFromRgb(nr, ng, nb);
    }

    /// <summary>
    /// Returns 0 for a box that is not one of the three channel inputs.
    /// </summary>
    private byte GetCurrentForInput(TextBox tb)
    {
        if (ReferenceEquals(tb, _rInput)) return R;
        if (ReferenceEquals(tb, _gInput)) return G;
        if (ReferenceEquals(tb, _bInput)) return B;
        return 0;
    }

    /// <summary>
    /// Uppercase, two digits per channel and no alpha, so (255, 128, 0) gives "#FF8000".
    /// </summary>
    private static string FormatHex(byte r, byte g, byte b) =>
        $"#{r:X2}{g:X2}{b:X2}";

    /// <summary>
    /// Accepts an optional leading '#' and three lengths of hex digits; any other input returns
    /// false and leaves color Black. Each parsed result is opaque.
    /// </summary>
    internal static bool TryParseHex(string text, out Color color)
    {
        color = Colors.Black;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim();
        if (t.StartsWith('#')) t = t[1..];

        // Shorthand form: each digit is doubled, so "F80" becomes FF, 88, 00.
        if (t.Length == 3)
        {
            if (byte.TryParse(new string(t[0], 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte r) &&
                byte.TryParse(new string(t[1], 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte g) &&
                byte.TryParse(new string(t[2], 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte b))
            {
                color = Color.FromRgb(r, g, b);
                return true;
            }

            return false;
        }

        if (t.Length == 6)
        {
            if (byte.TryParse(t.AsSpan(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte r) &&
                byte.TryParse(t.AsSpan(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte g) &&
                byte.TryParse(t.AsSpan(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte b))
            {
                color = Color.FromRgb(r, g, b);
                return true;
            }

            return false;
        }

        // Eight digits: the first pair is skipped and the other three pairs are read as red, green
        // and blue, so "80FF8000" gives (255, 128, 0).
        if (t.Length == 8)
        {
            if (byte.TryParse(t.AsSpan(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte r) &&
                byte.TryParse(t.AsSpan(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte g) &&
                byte.TryParse(t.AsSpan(6, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte b))
            {
                color = Color.FromRgb(r, g, b);
                return true;
            }

            return false;
        }

        return false;
    }

    /// <summary>
    /// V is the largest channel and S is (max − min)/max, and the hue formula depends on which
    /// channel is largest. For (255, 128, 0), max is 1 and min is 0, so V is 1 and S is 1; red is
    /// largest, so H = 60 × (0.502 mod 6) ≈ 30.1.
    /// </summary>
    public static void RgbToHsv(byte r, byte g, byte b, out double h, out double s, out double v)
    {
        double rf = r / 255.0, gf = g / 255.0, bf = b / 255.0;
        double max = Math.Max(rf, Math.Max(gf, bf));
        double min = Math.Min(rf, Math.Min(gf, bf));
        double d = max - min;
        v = max;
        s = max <= 0 ? 0 : d / max;
        // Grays, which have equal channels, have no hue, and 0 is returned; this is why the HSV
        // path avoids a round trip.
        if (d == 0)
        {
            h = 0;
            return;
        }

        if (max == rf)
            h = 60.0 * (((gf - bf) / d) % 6.0);
        else if (max == gf)
            h = 60.0 * (((bf - rf) / d) + 2.0);
        else
            h = 60.0 * (((rf - gf) / d) + 4.0);

        // C#'s % keeps the sign of the dividend, so the red branch can go negative: (255, 0, 128)
        // gives 60 × −0.502 ≈ −30.1, shifted to 329.9.
        if (h < 0) h += 360;
    }

    /// <summary>
    /// Chroma conversion: c = V·S, x is the middle component for the hue's 60-degree sector, and m
    /// = V − c lifts every channel. For H 30, S 1 and V 1, c is 1, x is 0.5 and m is 0, giving
    /// (255, 127.5, 0) before rounding.
    /// </summary>
    public static void HsvToRgb(double h, double s, double v, out byte r, out byte g, out byte b)
    {
        // Hue is not wrapped: 360 and above, and negatives, become 0, so 370 renders red rather
        // than hue 10.
        if (h >= 360) h = 0;
        if (h < 0) h = 0;
        s = Math.Max(0, Math.Min(1, s));
        v = Math.Max(0, Math.Min(1, v));
        double c = v * s;
        double x = c * (1 - Math.Abs((h / 60.0) % 2 - 1));
        double m = v - c;
        double r1, g1, b1;
        if (h < 60) { r1 = c; g1 = x; b1 = 0; }
        else if (h < 120) { r1 = x; g1 = c; b1 = 0; }
        else if (h < 180) { r1 = 0; g1 = c; b1 = x; }
        else if (h < 240) { r1 = 0; g1 = x; b1 = c; }
        else if (h < 300) { r1 = x; g1 = 0; b1 = c; }
        else { r1 = c; g1 = 0; b1 = x; }
        // Math.Round rounds halves to even, so 127.5 becomes 128. Clamping s and v keeps each sum
        // within 0..1, so the byte casts stay in range.
        r = (byte)Math.Round((r1 + m) * 255);
        g = (byte)Math.Round((g1 + m) * 255);
        b = (byte)Math.Round((b1 + m) * 255);
    }
}
