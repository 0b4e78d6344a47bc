using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using DorraTra.Core.IO;
using DorraTra.Core.Logging;
using DorraTra.UI.Controls;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Behaviors;

/// <summary>
/// Inline rename editing within any host. The host keeps its TextBlock displaying the name; an overlay adorner
/// renders a single-line editor with the whole name or the filename stem selected. Validation of the new name is
/// supplied by the caller.
/// </summary>
public static class FlowInlineRename
{
    public static readonly DependencyProperty IsTargetProperty = DependencyProperty.RegisterAttached(
        "IsTarget", typeof(bool), typeof(FlowInlineRename), new PropertyMetadata(false));

    public static bool GetIsTarget(DependencyObject d) => (bool)d.GetValue(IsTargetProperty);
    public static void SetIsTarget(DependencyObject d, bool v) => d.SetValue(IsTargetProperty, v);

    internal static string EmptyNameText => Strings.Rename_EmptyName;

    static Session? _current;

    public static bool IsEditing => _current is not null;

    /// <summary>Begins editing the target. Returns false when there is no adorner layer to host the editor.</summary>
    public static bool Begin(FrameworkElement target, string currentText, Action<string> commit,
        Func<string, string?>? validate = null, FlowInlineRenameOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(commit);
        // Only one session exists at a time: a new Begin first resolves the previous edit as if
        // focus left it, committing a valid changed name or discarding an invalid one.
        _current?.Finish(commitIfValid: true);
        var o = options ?? new FlowInlineRenameOptions();
        // An explicit anchor wins; otherwise the target itself if it is a TextBlock, then a
        // descendant TextBlock marked IsTarget, then any descendant TextBlock, then the target.
        var anchor = o.Anchor ?? FindAnchor(target);
        var layer = AdornerLayer.GetAdornerLayer(anchor);
        // Without an adorner layer nothing is registered, so IsEditing stays as it was and the
        // caller can fall back.
        if (layer is null)
        {
            return false;
        }

        // A null current text is treated as empty, so Decide and StemLength never see null from a
        // session.
        var session = new Session(anchor, currentText ?? string.Empty, commit, validate, o);
        layer.Add(session.Adorner);
        _current = session;
        // Focus is deferred, so _current is set before the editor can take focus and receive keys.
        session.Focus();
        return true;
    }

    /// <summary>Ends any in-progress edit (used when the owning host leaves — tab switch, scope change, detach).</summary>
    public static void End(bool commit) => _current?.Finish(commit);

    /// <summary>
    /// Pure duality decision: unchanged / invalid (message set) / commit. Unchanged short-circuits BEFORE validation
    /// so committing an unchanged name is always a no-op commit, never a validation error.
    /// </summary>
    public static FlowRenameOutcome Decide(string original, string edited, Func<string, string?>? validate, out string? error)
    {
        error = null;
        // Both sides are trimmed before comparing, so "a.txt " against "a.txt" is Unchanged rather
        // than a commit.
        var name = (edited ?? string.Empty).Trim();
        if (string.Equals(name, (original ?? string.Empty).Trim(), StringComparison.Ordinal))
        {
            return FlowRenameOutcome.Unchanged;
        }

        // An all-whitespace edit trims to empty and is rejected here without reaching the caller's
        // validator.
        if (name.Length == 0)
        {
            error = EmptyNameText;
            return FlowRenameOutcome.Invalid;
        }

        // With no validator, any changed non-empty name commits.
        error = validate?.Invoke(name);
        return error is null ? FlowRenameOutcome.Commit : FlowRenameOutcome.Invalid;
    }

    /// <summary>
    /// Save-time file name rule for the system this app targets: a name cannot contain <c>\ / : * ? " &lt; &gt; |</c>
    /// or control characters, cannot end with <c>.</c> or space, and cannot be a reserved device name
    /// (<c>CON PRN AUX NUL COM1-9 LPT1-9</c>). Reserved applies with or without an extension and in any case, so a
    /// save cannot succeed and then appear to vanish.
    /// </summary>
    public static string? ValidateFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return EmptyNameText;
        }

        // Each offending character is listed once, in first-seen order.
        var bad = name.Where(c => Path.GetInvalidFileNameChars().Contains(c)).Distinct().ToArray();
        if (bad.Length != 0)
        {
            // Control characters are shown as hex escapes, e.g. a tab becomes \x09, because they
            // have no visible glyph.
            return Strings.Rename_InvalidCharsFormat.Replace("{0}", string.Join(" ", bad.Select(c => c < ' '
                    ? "\\x" + ((int)c).ToString("X2", CultureInfo.InvariantCulture)
                    : c.ToString())), StringComparison.Ordinal);
        }

        // The reserved-name check runs on the trimmed name, but the trailing dot and space checks
        // run on the raw name.
        if (FileNames.IsReserved(name.Trim()) || name.EndsWith('.') || name.EndsWith(' '))
        {
            return Strings.Rename_ReservedFormat.Replace("{0}", name, StringComparison.Ordinal);
        }

        return null;
    }

    /// <summary>
    /// The default preselected core for a file name: everything before the LAST dot (so only the
    /// extension stays unselected). A name with no dot, a leading-dot name, or a non-file name selects whole.
    /// </summary>
    public static int StemLength(string name, bool isFileName)
    {
        name ??= string.Empty;
        if (!isFileName)
        {
            return name.Length;
        }

        // LastIndexOf keeps only the final extension out of the selection: "a.tar.gz" gives 5,
        // selecting "a.tar"; ".gitignore" gives dot 0 and selects all 10.
        var dot = name.LastIndexOf('.');
        return dot <= 0 ? name.Length : dot;
    }

    static FrameworkElement FindAnchor(FrameworkElement target)
        => target as TextBlock
           ?? FlowVisualTree.FindDescendant<TextBlock>(target, GetIsTarget)
           ?? FlowVisualTree.FindDescendant<TextBlock>(target)
           ?? target;

    /// <summary>One edit session bound to a host, with its single <see cref="Adorner"/>.</summary>
    private sealed class Session
    {
        private readonly FrameworkElement _anchor;
        private readonly string _original;
        private readonly Action<string> _commit;
        private readonly Func<string, string?>? _validate;
        private readonly FlowInlineRenameOptions _options;
        private readonly FlowTextBox _box;

        // THE ownership gate, consulted by the outer handlers: flipped by every resolution (commit/no-op, cancel)
        // so only the first resolution runs — Escape's own LostKeyboardFocus is then a no-op.
        private bool _done;

        public EditorAdorner Adorner { get; }

        public Session(FrameworkElement anchor, string original, Action<string> commit, Func<string, string?>? validate,
            FlowInlineRenameOptions o)
        {
            _anchor = anchor;
            _original = original;
            _commit = commit;
            _validate = validate;
            _options = o;
            _box = new FlowTextBox { Text = original, MinWidth = o.MinWidth };
            if (anchor is TextBlock tb)
            {
                // Same type size/weight/family as the host shows, so the overlay editor looks like the label being edited.
                _box.FontSize = tb.FontSize;
                _box.FontWeight = tb.FontWeight;
                _box.FontFamily = tb.FontFamily;
            }

            _box.PreviewKeyDown += OnKey;
            // Focus loss commits only when valid; an invalid name closes the editor without a
            // message.
            _box.LostKeyboardFocus += (_, _) => { if (!_done) Finish(commitIfValid: true); };
            _box.TextChanged += (_, _) =>
            {
                // Any edit clears the error state shown by a failed Enter, so the message never
                // describes older text.
                _box.HasError = false;
                _box.ClearValue(FrameworkElement.ToolTipProperty);
            };
            Adorner = new EditorAdorner(anchor, _box);

            // Own the whole session lifecycle: if the owning host unloads mid-edit, resolve and
            // tear down here instead of leaving a stale session that IsEditing still reports.
            _anchor.Unloaded += OnAnchorUnloaded;
        }

        void OnAnchorUnloaded(object sender, RoutedEventArgs e)
        {
            if (!_done)
            {
                Finish(commitIfValid: false);
            }
        }

        public void Focus()
        {
            // Input priority lets the adorner be laid out first; the _done check covers a session
            // that ended before this runs.
            _box.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_done)
                {
                    return;
                }

                _box.Focus();
                _box.Select(0, StemLength(_original, _options.IsFileName));
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        void OnKey(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter keeps the editor open on an invalid name so the message can be read and
                // corrected.
                Finish(commitIfValid: true, keepOpenOnInvalid: true);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                Finish(commitIfValid: false);
                e.Handled = true;
            }
        }

        /// <summary>
        /// <paramref name="keepOpenOnInvalid"/>: the Enter path stays open and shows the message so the user can fix
        /// the name (this view's feedback is only on the editor — nothing else), then Enter again proceeds. Cancel and
        /// focus-loss pass false and just close.
        /// </summary>
        public void Finish(bool commitIfValid, bool keepOpenOnInvalid = false)
        {
            if (_done)
            {
                return;
            }

            if (commitIfValid)
            {
                var outcome = Decide(_original, _box.Text, _validate, out var error);
                if (outcome == FlowRenameOutcome.Invalid)
                {
                    if (keepOpenOnInvalid)
                    {
                        _box.HasError = true;
                        _box.ToolTip = error;
                    }
                    else
                    {
                        Close(committed: false);
                    }

                    return;
                }

                if (outcome == FlowRenameOutcome.Commit)
                {
                    // The committed name is trimmed, matching the text Decide validated.
                    var newName = _box.Text.Trim();
                    // Closing before the commit callback means a callback that starts a new Begin,
                    // or throws, meets no live session.
                    Close(committed: true);
                    try
                    {
                        _commit(newName);
                    }
                    catch (Exception ex)
                    {
                        // Close already ran; the commit handler's failure is only logged here.
                        DiagLog.Warn(nameof(FlowInlineRename), "이름 바꾸기 처리 실패: " + ex.GetType().Name + ": " + ex.Message, ex);
                    }

                    return;
                }
            }

            Close(committed: false);
        }

        void Close(bool committed)
        {
            // Set first so focus-loss raised by removing the adorner or moving focus below cannot
            // re-enter Finish.
            _done = true;
            _anchor.Unloaded -= OnAnchorUnloaded;
            // A newer session may already own _current; only clear it when it is still this one.
            if (ReferenceEquals(_current, this))
            {
                _current = null;
            }

            AdornerLayer.GetAdornerLayer(_anchor)?.Remove(Adorner);

            // Focus is handed to the nearest focusable ancestor only when the editor held it, so a
            // click elsewhere keeps its target.
            if (_box.IsKeyboardFocusWithin)
            {
                FlowVisualTree.FindAncestor<FrameworkElement>(_anchor, static fe => fe.Focusable, true)?.Focus();
            }

            // Ended reports committed only for a real rename; unchanged, invalid and cancelled all
            // report false.
            _options.Ended?.Invoke(committed);
        }
    }

    /// <summary>Draws the live editor over the anchor.</summary>
    private sealed class EditorAdorner : Adorner
    {
        private readonly FlowTextBox _box;

        public EditorAdorner(UIElement adorned, FlowTextBox box) : base(adorned)
        {
            _box = box;
            AddVisualChild(box);
            AddLogicalChild(box);
        }

        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index) => _box;

        protected override Size MeasureOverride(Size constraint)
        {
            // Measured unconstrained so DesiredSize reflects the full text height for the arrange
            // below.
            _box.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Cover the adorned element's FULL render area so the TextBox's own left inset lands the text exactly
            // where the host drew it (WPF TextBox default padding is ~2 vertical / 4-5 horizontal). Height covers
            // the anchor even when the anchor text is shorter than the editor's minimum.
            var width = Math.Max(_box.MinWidth, AdornedElement.RenderSize.Width + 16);
            var height = Math.Max(_box.DesiredSize.Height, AdornedElement.RenderSize.Height);
            // A negative top when the editor is taller than the label centres it vertically over
            // the label.
            var top = (AdornedElement.RenderSize.Height - height) / 2;
            // Offset left by 4 so the TextBox's horizontal padding lines its text up with the
            // label.
            _box.Arrange(new Rect(-4, top, width, height));
            return finalSize;
        }
    }
}
