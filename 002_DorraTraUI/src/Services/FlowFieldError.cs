using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace DorraTra.UI.Services;

/// <summary>
/// One place that turns a field-level error into the same pattern: the status line turns red
/// and states the cause, and the offending fields get an error mark with the cause as their
/// tooltip. Typing into a marked text field lifts the report again.
///
/// <para><b>Fields are listed at the <see cref="Show"/> call site</b> — the one place that
/// knows which field each verifier result belongs to.</para>
///
/// <para><b>The tooltip</b> carries the cause; the field's previous tooltip is saved and put
/// back on <see cref="Clear"/>.</para>
/// </summary>
public sealed class FlowFieldError
{
    /// <summary>
    /// Keyed weakly, so one instance per status line lives only as long as that TextBlock does.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBlock, FlowFieldError> ByLine = new();

    private readonly List<(Control Field, object? OldToolTip)> _fields = new();
    private readonly TextBlock _line;
    private readonly object? _lineOldForeground;
    private string _lineOldText = "";
    private Visibility _lineOldVisibility;
    private bool _showing;

    public FlowFieldError(TextBlock statusLine)
    {
        _line = statusLine ?? throw new ArgumentNullException(nameof(statusLine));
        // The local value is read rather than Foreground, so a style- or inherited color is
        // restored by clearing instead of being pinned.
        _lineOldForeground = statusLine.ReadLocalValue(TextBlock.ForegroundProperty);
    }

    /// <summary>Per-line instance for a given status line.</summary>
    public static FlowFieldError For(TextBlock statusLine) =>
        ByLine.GetValue(statusLine, static l => new FlowFieldError(l));

    public bool IsShowing => _showing;

    /// <summary>
    /// Reports an error on the line and the listed fields (re-<see cref="Clear"/>ed first).
    /// The first field is focused.
    /// </summary>
    public void Show(string message, params Control[] fields)
    {
        // Clearing first puts back the previous report's tooltips and text, so the saved line
        // state below is the line's own, not an earlier error.
        Clear();

        // The line is saved whole so Clear() can put it back.
        _lineOldText = _line.Text;
        _lineOldVisibility = _line.Visibility;

        _line.Text = message;
        // A resource reference follows theme changes while the error stays shown.
        _line.SetResourceReference(TextBlock.ForegroundProperty, "StatusErrorBrush");
        _line.Visibility = Visibility.Visible;
        _showing = true;

        Control? first = null;
        // A null params array and null entries are skipped; the first non-null field gets focus.
        foreach (Control? field in fields ?? System.Array.Empty<Control>())
        {
            if (field is null) continue;
            first ??= field;

            // The tooltip carries the cause; the old tooltip is saved whole for Clear() to put back.
            _fields.Add((field, field.ToolTip));
            field.ToolTip = message;
            if (field is Controls.FlowTextBox flowField)
                flowField.HasError = true;
            // Every marked text field lifts the whole report on its first edit, including the
            // other fields' marks.
            if (field is TextBox entryField)
                entryField.TextChanged += OnFieldTextChanged;
        }

        // A text field gets its content selected for correction; any other field is just focused.
        TextBox? lead = first as TextBox;
        if (lead != null)
        {
            lead.Focus();
            // Selecting all lets the next keystroke replace the bad value, and that keystroke also
            // fires TextChanged and clears the report.
            lead.SelectAll();
        }
        else
        {
            first?.Focus();
        }
    }

    /// <summary>
    /// Lifts the report: the status line goes back to its own text and color, and the marked
    /// fields lose their error mark and their cause-as-tooltip.
    /// </summary>
    public void Clear()
    {
        // Field marks are undone even when nothing is showing, so the handlers never outlive a
        // report.
        foreach ((Control Field, object? OldToolTip) cleared in _fields)
        {
            if (cleared.Field is TextBox entryField)
                entryField.TextChanged -= OnFieldTextChanged;

            if (cleared.Field is Controls.FlowTextBox flowField)
                flowField.HasError = false;
            cleared.Field.ToolTip = cleared.OldToolTip;
        }

        _fields.Clear();

        // Without this guard a second Clear would overwrite the line with the already-restored
        // text.
        if (!_showing) return;
        _showing = false;

        _line.Text = _lineOldText;
        _line.Visibility = _lineOldVisibility;
        if (_lineOldForeground is System.Windows.Media.Brush oldBrush)
        {
            _line.Foreground = oldBrush;
        }
        else if (_lineOldForeground is Expression oldExpression)
        {
            // A saved binding or resource expression may refuse to be set again; then the local
            // value is cleared instead.
            try { _line.SetValue(TextBlock.ForegroundProperty, oldExpression); }
            catch (InvalidOperationException) { _line.ClearValue(TextBlock.ForegroundProperty); }
        }
        else
        {
            _line.ClearValue(TextBlock.ForegroundProperty);
        }
    }

    private void OnFieldTextChanged(object sender, TextChangedEventArgs e)
    {
        Clear();
    }
}
