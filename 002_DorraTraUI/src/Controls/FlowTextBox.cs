using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

/// <summary>
/// Text box with an optional leading icon, clear button, select-all on focus and a password mode in
/// which Text holds a display copy and Password holds the real value.
/// </summary>
public class FlowTextBox : TextBox
{
    /// <summary>
    /// Password mode shows one MaskChar per character of Password, so the masked Text always has
    /// the same length as the real value.
    /// </summary>
    private const char MaskChar = '●';

    static FlowTextBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowTextBox), new FrameworkPropertyMetadata(typeof(FlowTextBox)));

        // Registered once for the class, so clicks from any templated button bubble here without
        // per-instance wiring.
        EventManager.RegisterClassHandler(
            typeof(FlowTextBox),
            ButtonBase.ClickEvent,
            new RoutedEventHandler(OnInnerButtonClick));

        EventManager.RegisterClassHandler(
            typeof(FlowTextBox),
            UIElement.GotKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler(OnGotKeyboardFocusSelectAll));
    }

    public static readonly DependencyProperty SelectAllOnFocusProperty =
        DependencyProperty.Register(nameof(SelectAllOnFocus), typeof(bool), typeof(FlowTextBox),
            new PropertyMetadata(true));

    /// <summary>
    /// 키보드 포커스가 들어올 때(Tab 순회 등) 텍스트를 전체 선택 상태로 만들어, 입력하면 바로 덮어쓰기 되도록 한다.
    /// 암호 모드, 여러 줄 입력(<see cref="AcceptsReturn"/>), 읽기 전용이거나
    /// <see cref="SelectAllOnFocus"/>가 false이면 적용하지 않는다.
    /// </summary>
    private static void OnGotKeyboardFocusSelectAll(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Only FlowTextBox senders are handled, so a subclass instance still gets the behavior,
        // while other element types are ignored.
        if (sender is not FlowTextBox textBox || !ShouldSelectAllOnFocus(textBox, e))
        {
            return;
        }

        textBox.SelectAll();
    }

    internal static bool ShouldSelectAllOnFocus(FlowTextBox textBox, KeyboardFocusChangedEventArgs e)
    {
        // Password, multi-line and read-only boxes keep the caret where focus lands, so no
        // existing text is replaced by accident.
        if (textBox.IsPassword || !textBox.SelectAllOnFocus || textBox.AcceptsReturn || textBox.IsReadOnly)
        {
            return false;
        }

        // GotKeyboardFocus also bubbles from inner elements; only focus landing on the box itself
        // counts.
        if (e.NewFocus != textBox)
        {
            return false;
        }

        // When mouse capture moves focus onto our TextBox, the following MouseUp
        // already manages caret placement and selection. Tab and explicit focus
        // changes still have no active mouse button at this point.
        if (Mouse.LeftButton == MouseButtonState.Pressed)
        {
            return false;
        }

        // 이전 포커스가 없는 시작 포커스는 선택하지 않는다. 이전 포커스가 다른 입력 소스(창)에
        // 붙은 요소였다면 역시 선택하지 않는다.
        if (e.OldFocus == null)
        {
            return false;
        }

        // Focus coming back from another window (a different PresentationSource) keeps the
        // previous selection instead of selecting everything.
        if (e.OldFocus is DependencyObject oldDependency)
        {
            var oldSource = PresentationSource.FromDependencyObject(oldDependency);
            var newSource = PresentationSource.FromVisual(textBox);
            if (oldSource == null || !ReferenceEquals(oldSource, newSource))
            {
                return false;
            }
        }

        return true;
    }

    public bool SelectAllOnFocus
    {
        get => (bool)GetValue(SelectAllOnFocusProperty);
        set => SetValue(SelectAllOnFocusProperty, value);
    }

    /// <summary>
    /// Dispatches clear and password-visibility clicks that bubbled up from the inner templated
    /// buttons. The visual owns the buttons, so we identify which one was clicked by its Tag value
    /// rather than by wiring distinct handlers per button.
    /// </summary>
    private static void OnInnerButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FlowTextBox textBox
            || e.OriginalSource is not FrameworkElement source
            || source.Tag is not string action)
        {
            return;
        }

        switch (action)
        {
            // Tag strings must match the values set in the control template; an unknown tag falls
            // through untouched and stays unhandled.
            case "FlowTextBox.Clear":
                // The click is still marked handled when clearing is refused, so a disabled or
                // read-only box never passes it up as a plain button click.
                if (textBox.IsReadOnly || !textBox.IsEnabled)
                {
                    e.Handled = true;
                    return;
                }

                textBox.Clear();
                // Clicking the button takes focus away; focus is given back so typing can go on
                // right away.
                textBox.Focus();
                e.Handled = true;
                break;

            case "FlowTextBox.PasswordToggle":
                textBox.IsPasswordVisible = !textBox.IsPasswordVisible;
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Placeholder text shown when the textbox has no content.
    /// </summary>
    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(FlowTextBox),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// An optional vector path drawn at the leading edge of the text host (for example a
    /// magnifier in a search box). Supplied as a <see cref="Geometry"/> so no bitmap or icon
    /// resource is required.
    /// </summary>
    public Geometry LeadingIcon
    {
        get => (Geometry)GetValue(LeadingIconProperty);
        set => SetValue(LeadingIconProperty, value);
    }

    public static readonly DependencyProperty LeadingIconProperty =
        DependencyProperty.Register(nameof(LeadingIcon), typeof(Geometry), typeof(FlowTextBox),
            new PropertyMetadata(null));

    /// <summary>
    /// When true, shows a clear button at the trailing edge while text has been entered.
    /// </summary>
    public bool ShowClearButton
    {
        get => (bool)GetValue(ShowClearButtonProperty);
        set => SetValue(ShowClearButtonProperty, value);
    }

    public static readonly DependencyProperty ShowClearButtonProperty =
        DependencyProperty.Register(nameof(ShowClearButton), typeof(bool), typeof(FlowTextBox),
            new PropertyMetadata(false));

    /// <summary>
    /// Marks the value as invalid.
    /// </summary>
    public bool HasError
    {
        get => (bool)GetValue(HasErrorProperty);
        set => SetValue(HasErrorProperty, value);
    }

    public static readonly DependencyProperty HasErrorProperty =
        DependencyProperty.Register(nameof(HasError), typeof(bool), typeof(FlowTextBox),
            new PropertyMetadata(false));

    /// <summary>
    /// Control height tier.
    /// </summary>
    public FlowControlSize Size
    {
        get => (FlowControlSize)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(FlowControlSize), typeof(FlowTextBox),
            new PropertyMetadata(FlowControlSize.Base));

    /// <summary>
    /// Corner radius of the host border. Defaults to 4.
    /// </summary>
    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(FlowTextBox),
            new PropertyMetadata(new CornerRadius(4)));

    // --- Password mode ------------------------------------------------------

    /// <summary>
    /// True when this box acts as a password input. Enables masking.
    /// </summary>
    public bool IsPassword
    {
        get => (bool)GetValue(IsPasswordProperty);
        set => SetValue(IsPasswordProperty, value);
    }

    public static readonly DependencyProperty IsPasswordProperty =
        DependencyProperty.Register(nameof(IsPassword), typeof(bool), typeof(FlowTextBox),
            new PropertyMetadata(false, OnPasswordModeChanged));

    /// <summary>
    /// Whether the password value is shown in clear text (eye toggle).
    /// </summary>
    public bool IsPasswordVisible
    {
        get => (bool)GetValue(IsPasswordVisibleProperty);
        set => SetValue(IsPasswordVisibleProperty, value);
    }

    public static readonly DependencyProperty IsPasswordVisibleProperty =
        DependencyProperty.Register(nameof(IsPasswordVisible), typeof(bool), typeof(FlowTextBox),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnPasswordVisibilityChanged));

    /// <summary>
    /// The actual password value. Bound two-way; <see cref="Text"/> is the masked mirror.
    /// </summary>
    public string Password
    {
        get => (string)GetValue(PasswordProperty);
        set => SetValue(PasswordProperty, value);
    }

    public static readonly DependencyProperty PasswordProperty =
        DependencyProperty.Register(nameof(Password), typeof(string), typeof(FlowTextBox),
            new FrameworkPropertyMetadata(string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnPasswordValueChanged));

    private bool _suppressTextChange;

    /// <summary>
    /// Entering password mode adopts existing Text as the password only when Password is empty, so
    /// a bound value is never overwritten.
    /// </summary>
    private static void OnPasswordModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var tb = (FlowTextBox)d;
        if ((bool)e.NewValue)
        {
            if (string.IsNullOrEmpty(tb.Password) && !string.IsNullOrEmpty(tb.Text))
            {
                tb.Password = tb.Text;
            }

            // Undo is turned off because the undo stack would restore mask characters instead of
            // the real value. IME composition is turned off because it bypasses per-character
            // mirroring.
            tb.IsUndoEnabled = false;
            InputMethod.SetIsInputMethodEnabled(tb, false);
            tb.SyncDisplay();
        }
        else
        {
            // Leaving password mode: show the real value and restore input behavior.
            tb._suppressTextChange = true;
            tb.Text = tb.Password;
            tb._suppressTextChange = false;
            tb.IsUndoEnabled = true;
            // ClearValue rather than setting true, so an inherited or styled IME setting comes
            // back.
            tb.ClearValue(InputMethod.IsInputMethodEnabledProperty);
        }
    }

    private static void OnPasswordVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((FlowTextBox)d).SyncDisplay();
    }

    private static void OnPasswordValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var tb = (FlowTextBox)d;
        if (!tb.IsPassword)
        {
            return;
        }

        tb.SyncDisplay();
    }

    /// <summary>
    /// Rebuilds the masked display text from the real value, preserving the caret position.
    /// </summary>
    private void SyncDisplay()
    {
        if (!IsPassword)
        {
            return;
        }

        // Replacing Text resets the caret, so the caret is captured first and clamped afterwards.
        // Example: caret 5 after a delete leaving 3 characters becomes 3.
        var caret = SelectionStart;
        _suppressTextChange = true;
        Text = IsPasswordVisible
            ? Password
            : new string(MaskChar, Password?.Length ?? 0);
        SelectionStart = Math.Min(caret, Text.Length);
        _suppressTextChange = false;
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        // Writes from SyncDisplay and mode changes are skipped; otherwise the mask characters
        // would be copied back into Password.
        if (!IsPassword || _suppressTextChange)
        {
            return;
        }

        // Mirror the user's edit into the real Password value using the change ranges.
        var value = Password ?? string.Empty;
        // Change offsets refer to Text, and Text is position-aligned with Password, so the same
        // offsets apply to the real value.
        foreach (var change in e.Changes)
        {
            if (change.RemovedLength > 0)
            {
                // Removal is clamped to what is left. Example: value length 4, offset 3, removed 2
                // removes only 1.
                var removeCount = Math.Min(change.RemovedLength, value.Length - change.Offset);
                if (removeCount > 0)
                {
                    value = value.Remove(change.Offset, removeCount);
                }
            }

            if (change.AddedLength > 0)
            {
                // The typed characters are read from Text before it is re-masked, since at this
                // point Text still contains them in clear.
                var inserted = Text.Substring(change.Offset, change.AddedLength);
                value = value.Insert(change.Offset, inserted);
            }
        }

        Password = value;
        // When visible, Text already equals Password, so re-masking is skipped.
        if (!IsPasswordVisible)
        {
            SyncDisplay();
        }
    }
}
