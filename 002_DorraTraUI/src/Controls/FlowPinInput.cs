/*
 * Shows a row of single-character TextBoxes inside the template's PART_Host StackPanel and keeps
 * them in step with the string Value, which is coerced to accepted characters and at most Length
 * long. Typing, pasting and multi-character composition flow from the boxes into Value through
 * UpdateValueFromBoxes or FillFromPaste. Changes made to Value from outside flow back to the boxes
 * through OnValueChanged and SyncBoxesFromValue. The _syncingFromValue and _syncingToValue flags
 * break the loop between these two directions. No boxes exist until OnApplyTemplate finds the
 * host, and IsComplete and the once-per-fill Completed event both follow whether Value has reached
 * Length.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorraTra.UI.Controls
{
    public class FlowPinInput : Control
    {
        /// <summary>
        /// The template must supply a StackPanel with this name; a missing part or another element
        /// type leaves the control without boxes.
        /// </summary>
        public const string PartHost = "PART_Host";

        /// <summary>
        /// Resource key resolved dynamically on each box, so a style defined higher up, or swapped
        /// later, still applies.
        /// </summary>
        private const string PinBoxStyleKey = "Flow.PinBox";

        /// <summary>
        /// Defaults to 4 boxes; ValidateLength rejects anything outside 1 to 32, and the setter
        /// then throws before any callback runs.
        /// </summary>
        public static readonly DependencyProperty LengthProperty = DependencyProperty.Register(
            nameof(Length),
            typeof(int),
            typeof(FlowPinInput),
            new PropertyMetadata(4, OnLengthChanged), ValidateLength);

        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
            nameof(CornerRadius),
            typeof(CornerRadius),
            typeof(FlowPinInput),
            new PropertyMetadata(new CornerRadius(0)));

        /// <summary>
        /// Two-way by default so a plain binding pushes typed characters back to its source;
        /// CoerceValue filters every incoming string.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value),
            typeof(string),
            typeof(FlowPinInput),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnValueChanged,
                CoerceValue));

        public static readonly DependencyProperty AllowLettersProperty = DependencyProperty.Register(
            nameof(AllowLetters),
            typeof(bool),
            typeof(FlowPinInput),
            new PropertyMetadata(false, OnAllowLettersChanged));

        private static readonly DependencyPropertyKey IsCompletePropertyKey = DependencyProperty.RegisterReadOnly(
            nameof(IsComplete),
            typeof(bool),
            typeof(FlowPinInput),
            new PropertyMetadata(false));

        public static readonly DependencyProperty IsCompleteProperty = IsCompletePropertyKey.DependencyProperty;

        static FlowPinInput()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(FlowPinInput),
                new FrameworkPropertyMetadata(typeof(FlowPinInput)));
            // The control itself takes no focus, so keyboard focus lands on the inner boxes.
            FocusableProperty.OverrideMetadata(
                typeof(FlowPinInput),
                new FrameworkPropertyMetadata(false));
        }

        /// <summary>
        /// Null until OnApplyTemplate finds the host part; BuildBoxes does nothing while it is
        /// null.
        /// </summary>
        private StackPanel? _host;
        /// <summary>
        /// Boxes in display order, where box i shows character i of Value; empty until the template
        /// is applied, which the methods below check before indexing.
        /// </summary>
        private TextBox[] _boxes = [];
        /// <summary>
        /// Set while SyncBoxesFromValue writes box text, so the resulting TextChanged events are
        /// not read back into Value.
        /// </summary>
        private bool _syncingFromValue;
        /// <summary>
        /// Set while UpdateValueFromBoxes writes Value, so OnValueChanged does not rewrite the
        /// boxes the user is typing in.
        /// </summary>
        private bool _syncingToValue;
        /// <summary>
        /// Holds Completed to one raise until Value drops below Length again.
        /// </summary>
        private bool _completedRaisedForCurrentFill;

        public FlowPinInput() { }

        public int Length
        {
            get => (int)GetValue(LengthProperty);
            set => SetValue(LengthProperty, value);
        }

        public CornerRadius CornerRadius
        {
            get => (CornerRadius)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        private static bool ValidateLength(object value)
        {
            return value is int n && n is > 0 and <= 32;
        }

        /// <summary>
        /// Rebuilds the boxes for the new count, then re-coerces Value so a smaller Length
        /// truncates it, e.g. Value "123456" with Length set to 4 becomes "1234".
        /// </summary>
        private static void OnLengthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FlowPinInput self) return;
            self.BuildBoxes();
            self.CoerceValue(ValueProperty);
            self.UpdateIsComplete();
        }

        public string Value
        {
            get => (string)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        /// <summary>
        /// Keeps only characters IsAcceptable allows, upper-casing letters when they are allowed,
        /// then cuts to Length; null becomes empty. E.g. Length 4, digits only: "12-3 45" filters
        /// to "12345" and is cut to "1234".
        /// </summary>
        private static object CoerceValue(DependencyObject d, object baseValue)
        {
            if (d is not FlowPinInput self) return baseValue ?? string.Empty;

            var raw = baseValue as string ?? string.Empty;
            var sb = new StringBuilder(raw.Length);
            foreach (var ch in raw)
            {
                if (IsAcceptable(ch, self.AllowLetters))
                    sb.Append(self.AllowLetters ? char.ToUpperInvariant(ch) : ch);
            }

            if (sb.Length > self.Length)
                sb.Length = self.Length;

            return sb.ToString();
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FlowPinInput self) return;
            // Changes that came from the boxes already show there, and UpdateValueFromBoxes
            // updates IsComplete and Completed itself.
            if (self._syncingToValue) return;
            self.SyncBoxesFromValue();
            self.UpdateIsComplete();
            self.MaybeRaiseCompleted();
        }

        public bool AllowLetters
        {
            get => (bool)GetValue(AllowLettersProperty);
            set => SetValue(AllowLettersProperty, value);
        }

        private static void OnAllowLettersChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FlowPinInput self)
            {
                // Re-coercing drops letters once they are disallowed, e.g. "A1B2" becomes "12",
                // and OnValueChanged then rewrites the boxes.
                self.CoerceValue(ValueProperty);
            }
        }

        public bool IsComplete => (bool)GetValue(IsCompleteProperty);

        private void UpdateIsComplete()
        {
            // Value never exceeds Length after coercion, so equality means every box is filled;
            // null counts as empty.
            bool complete = (Value?.Length ?? 0) == Length;
            SetValue(IsCompletePropertyKey, complete);
        }

        public event EventHandler? Completed;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _host = GetTemplateChild(PartHost) as StackPanel;
            // Boxes are built here, or when Length changes later, and then filled from any Value
            // set before the template existed.
            BuildBoxes();
            SyncBoxesFromValue();
            UpdateIsComplete();
        }

        public void Clear()
        {
            // SetCurrentValue changes the value without replacing a binding on Value;
            // OnValueChanged then empties the boxes.
            SetCurrentValue(ValueProperty, string.Empty);
            if (_boxes.Length > 0)
                _boxes[0].Focus();
        }

        public void FocusFirstEmpty()
        {
            if (_boxes.Length == 0) return;
            // Index of the first empty box, clamped to the last box when full: Length 4 with Value
            // "12" focuses box 2, with "1234" box 3.
            int firstEmpty = Math.Min((Value ?? string.Empty).Length, _boxes.Length - 1);
            _boxes[firstEmpty].Focus();
            _boxes[firstEmpty].SelectAll();
        }

        private void BuildBoxes()
        {
            if (_host == null) return;

            // Detach handlers and clear host *before* creating new boxes so we
            // never hold a mix of old/new handlers if Length changes after init.
            foreach (var tb in _boxes)
                DetachBox(tb);
            _host.Children.Clear();

            var newBoxes = new TextBox[Length];
            int created = 0;
            try
            {
                for (int i = 0; i < Length; i++)
                {
                    // MaxLength 1 keeps one character per box; OnBoxGotFocus selects it so a typed
                    // character replaces it.
                    var tb = new TextBox
                    {
                        MaxLength = 1,
                        Tag = i,
                    };
                    // Marking the opening event handled keeps the box's context menu from showing.
                    tb.ContextMenuOpening += (_, e) => e.Handled = true;
                    tb.SetResourceReference(StyleProperty, PinBoxStyleKey);
                    _host.Children.Add(tb);
                    AttachBox(tb);
                    newBoxes[i] = tb;
                    created++;
                }
                _boxes = newBoxes;
            }
            catch
            {
                // On failure, detaches and removes the boxes recorded so far, then rethrows.
                for (int cleanup = 0; cleanup < created; cleanup++)
                {
                    var tb = newBoxes[cleanup];
                    if (tb != null)
                    {
                        DetachBox(tb);
                        if (_host.Children.Contains(tb))
                            _host.Children.Remove(tb);
                    }
                }
                throw;
            }

            SyncBoxesFromValue();
        }

        /// <summary>
        /// Every handler added here has a matching removal in DetachBox, which BuildBoxes calls on
        /// each box it discards.
        /// </summary>
        private void AttachBox(TextBox tb)
        {
            tb.PreviewTextInput += OnBoxPreviewTextInput;
            tb.TextChanged += OnBoxTextChanged;
            tb.PreviewKeyDown += OnBoxPreviewKeyDown;
            DataObject.AddPastingHandler(tb, OnBoxPaste);
            tb.GotKeyboardFocus += OnBoxGotFocus;
        }

        private void DetachBox(TextBox tb)
        {
            tb.PreviewTextInput -= OnBoxPreviewTextInput;
            tb.TextChanged -= OnBoxTextChanged;
            tb.PreviewKeyDown -= OnBoxPreviewKeyDown;
            DataObject.RemovePastingHandler(tb, OnBoxPaste);
            tb.GotKeyboardFocus -= OnBoxGotFocus;
        }

        private void OnBoxGotFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Selecting the existing character lets a typed one replace it despite MaxLength 1.
            if (sender is TextBox tb) tb.SelectAll();
        }

        private void OnBoxPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Text)) return;

            // Multi-character composition (e.g. IME input) is funneled through
            // the paste logic so it behaves like a clipboard paste, filling
            // boxes starting at the focused index. Input with non-ASCII
            // characters is ignored.
            if (e.Text.Length > 1)
            {
                if (sender is TextBox tb)
                {
                    e.Handled = true;
                    if (IsAsciiOnly(e.Text))
                        FillFromPaste(e.Text, IndexOf(tb));
                }
                return;
            }

            // A single character that IsAcceptable rejects is swallowed; an accepted one reaches
            // the box and OnBoxTextChanged.
            if (!IsAcceptable(e.Text[0], AllowLetters))
                e.Handled = true;
        }

        /// <summary>
        /// True when every char code is at most 127; an empty string counts as ASCII.
        /// </summary>
        private static bool IsAsciiOnly(string s)
        {
            foreach (var ch in s)
            {
                if (ch > 127) return false;
            }
            return true;
        }

        private void OnBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_syncingFromValue) return;
            if (sender is not TextBox tb) return;

            // Writing the upper-case text raises TextChanged again, and that nested call updates
            // Value and moves focus, so this call returns early; the caret is put back around the
            // write.
            if (AllowLetters && tb.Text.Length == 1)
            {
                var upper = tb.Text.ToUpperInvariant();
                if (upper != tb.Text)
                {
                    int caret = tb.CaretIndex;
                    tb.Text = upper;
                    tb.CaretIndex = caret;
                    return;
                }
            }

            UpdateValueFromBoxes();

            // A filled box moves focus to the next one; the last box keeps focus, and emptying a
            // box does not move it.
            if (tb.Text.Length == 1)
            {
                int idx = IndexOf(tb);
                if (idx >= 0 && idx < _boxes.Length - 1)
                    _boxes[idx + 1].Focus();
            }
        }

        private void OnBoxPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox tb) return;
            int idx = IndexOf(tb);
            if (idx < 0) return;

            // Backspace in an empty box moves to and selects the previous box without deleting its
            // character; in a filled box the normal delete runs and focus stays.
            if (e.Key == Key.Back)
            {
                if (tb.Text.Length == 0 && idx > 0)
                {
                    var prev = _boxes[idx - 1];
                    prev.Focus();
                    prev.SelectAll();
                    e.Handled = true;
                }
                return;
            }

            // Left and Right leave a box only when the caret is already at its edge.
            if (e.Key == Key.Left && idx > 0 && tb.CaretIndex == 0)
            {
                _boxes[idx - 1].Focus();
                _boxes[idx - 1].SelectAll();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Right && idx < _boxes.Length - 1 && tb.CaretIndex >= tb.Text.Length)
            {
                _boxes[idx + 1].Focus();
                _boxes[idx + 1].SelectAll();
                e.Handled = true;
                return;
            }

            // Space in an empty box moves on without changing Value; the skipped box stays empty.
            if (e.Key == Key.Space && tb.Text.Length == 0 && idx < _boxes.Length - 1)
            {
                _boxes[idx + 1].Focus();
                e.Handled = true;
            }
        }

        private void OnBoxPaste(object sender, DataObjectPastingEventArgs e)
        {
            // Only Unicode text pastes are taken over; other formats fall through to the TextBox's
            // own paste.
            if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true)) return;
            if (e.SourceDataObject.GetData(DataFormats.UnicodeText) is not string raw || raw.Length == 0)
                return;

            // Cancelling the default paste keeps the raw text out of the single-character box; a
            // sender not in _boxes starts at box 0.
            e.CancelCommand();
            int startIndex = sender is TextBox tb ? IndexOf(tb) : 0;
            FillFromPaste(raw, Math.Max(0, startIndex));
        }

        /// <summary>
        /// Replaces Value from startIndex on with the accepted pasted characters and drops the rest
        /// of the old Value; if startIndex lies past its end, the paste is appended. E.g. Length 6:
        /// Value "1234" with "99" pasted at 1 gives "199"; Value "12" with "345" pasted at 4 gives
        /// "12345".
        /// </summary>
        private void FillFromPaste(string text, int startIndex)
        {
            if (_boxes.Length == 0) return;

            var filtered = new StringBuilder(Length);
            foreach (var ch in text)
            {
                if (!IsAcceptable(ch, AllowLetters)) continue;
                filtered.Append(AllowLetters ? char.ToUpperInvariant(ch) : ch);
                // Stops at the room left from where the paste lands (startIndex, or the end of a
                // shorter Value), e.g. Length 6, start 2: at most 4 characters.
                if (filtered.Length >= Length - Math.Min(startIndex, (Value ?? string.Empty).Length)) break;
            }
            if (filtered.Length == 0) return;

            string current = Value ?? string.Empty;
            string prefix = current.Length >= startIndex ? current[..startIndex] : current;
            string combined = prefix + filtered.ToString();
            // The room check runs after each append, so one character always gets in; this cut
            // keeps the result within Length.
            if (combined.Length > Length)
                combined = combined[..Length];

            // SetCurrentValue goes through CoerceValue and OnValueChanged, which
            // syncs the boxes. Then focus the box after the last filled position.
            SetCurrentValue(ValueProperty, combined);

            // E.g. a result of "199" focuses box 3, and a full Value clamps to the last box.
            int focusIdx = Math.Min(combined.Length, _boxes.Length - 1);
            _boxes[focusIdx].Focus();
            _boxes[focusIdx].SelectAll();
        }

        /// <summary>
        /// Reads boxes left to right and stops at the first empty one, so Value is always a
        /// gap-free prefix, e.g. boxes "1", "", "3" give "1".
        /// </summary>
        private void UpdateValueFromBoxes()
        {
            if (_syncingFromValue) return;
            var sb = new StringBuilder(_boxes.Length);
            foreach (var tb in _boxes)
            {
                if (tb.Text.Length == 0) break;
                sb.Append(tb.Text[0]);
            }
            var newValue = sb.ToString();
            // An unchanged result returns before setting Value or checking IsComplete and
            // Completed.
            if (newValue == (Value ?? string.Empty)) return;

            // The flag keeps OnValueChanged from writing the boxes while their TextChanged handler
            // is still running; finally clears it even if a Value callback throws.
            _syncingToValue = true;
            try
            {
                SetCurrentValue(ValueProperty, newValue);
            }
            finally
            {
                _syncingToValue = false;
            }
            UpdateIsComplete();
            MaybeRaiseCompleted();
        }

        private void SyncBoxesFromValue()
        {
            if (_boxes.Length == 0) return;
            _syncingFromValue = true;
            try
            {
                string v = Value ?? string.Empty;
                for (int i = 0; i < _boxes.Length; i++)
                {
                    string ch = i < v.Length ? v[i].ToString() : string.Empty;
                    // Boxes past the end of Value are emptied, and only boxes whose text differs
                    // are written.
                    if (_boxes[i].Text != ch) _boxes[i].Text = ch;
                }
            }
            finally
            {
                _syncingFromValue = false;
            }

            // A Value shorter than Length re-arms Completed for the next fill.
            if ((Value?.Length ?? 0) < Length)
                _completedRaisedForCurrentFill = false;
        }

        /// <summary>
        /// E.g. typing four digits with Length 4 raises Completed once; Backspace then retyping the
        /// last digit raises it again.
        /// </summary>
        private void MaybeRaiseCompleted()
        {
            if ((Value?.Length ?? 0) != Length)
            {
                _completedRaisedForCurrentFill = false;
                return;
            }
            if (_completedRaisedForCurrentFill) return;
            _completedRaisedForCurrentFill = true;
            Completed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Matches by reference; -1 means the box is not in the current set.
        /// </summary>
        private int IndexOf(TextBox tb)
        {
            for (int i = 0; i < _boxes.Length; i++)
                if (ReferenceEquals(_boxes[i], tb)) return i;
            return -1;
        }

        /// <summary>
        /// Accepts only ASCII digits, plus ASCII letters of either case when allowLetters is true;
        /// digits and letters of other scripts are rejected.
        /// </summary>
        private static bool IsAcceptable(char ch, bool allowLetters)
        {
            if (ch is >= '0' and <= '9') return true;
            if (allowLetters && ch is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z')) return true;
            return false;
        }
    }
}
