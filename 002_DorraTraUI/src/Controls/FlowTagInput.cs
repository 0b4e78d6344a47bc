/*
 * Keeps a list of text tags in the bindable Tags collection and shows each one as a removable
 * FlowChip inside the templated chip host. Typing happens in the template's text box:
 * OnInputKeyDown and loss of focus call TryCommit to add the trimmed text, while Backspace and
 * chip removal take tags out. After each edit the control makes, RenderChips rebuilds the chips
 * and TagsChanged is raised. For an observable Tags list both come from its CollectionChanged
 * subscription, and for any other list from AfterInternalMutation.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorraTra.UI.Controls;

/// <summary>
/// Editable tag list with FlowChip display. Type a value and press Enter, Tab or comma to commit;
/// Escape discards the typed text. Click a chip's × or press Backspace in an empty input to remove.
/// The Tags collection can be bound two-way or populated programmatically.
/// </summary>
public class FlowTagInput : Control
{
    /// <summary>
    /// Template part names looked up in OnApplyTemplate; a missing part, or one of another type,
    /// leaves its field null and that feature inactive.
    /// </summary>
    private const string PartChipHost = "PART_ChipHost";
    private const string PartInput = "PART_Input";
    private const string PartRoot = "PART_Root";

    public static readonly DependencyProperty TagsProperty =
        DependencyProperty.Register(nameof(Tags), typeof(IList), typeof(FlowTagInput),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnTagsListChanged));

    /// <summary>
    /// The default text is read from FlowStrings once, when the property is registered, not per
    /// instance.
    /// </summary>
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(FlowTagInput),
            new PropertyMetadata(FlowStrings.TagInputPlaceholder));

    public static readonly DependencyProperty TagVariantProperty =
        DependencyProperty.Register(nameof(TagVariant), typeof(FlowBadgeVariant), typeof(FlowTagInput),
            new PropertyMetadata(FlowBadgeVariant.Neutral, OnTagsChanged));

    /// <summary>
    /// 0 means no limit; a positive value makes TryCommit refuse new tags once Tags.Count reaches
    /// it.
    /// </summary>
    public static readonly DependencyProperty MaxTagsProperty =
        DependencyProperty.Register(nameof(MaxTags), typeof(int), typeof(FlowTagInput),
            new PropertyMetadata(0));

    /// <summary>Raised after a tag is added, with the tag value.</summary>
    public event System.EventHandler<string>? TagAdded;

    /// <summary>Raised after a tag is removed.</summary>
    public event System.EventHandler<string>? TagRemoved;

    /// <summary>Fires whenever the tag list itself changes (commit or remove), in addition to
    /// any <c>Tags</c> two-way binding update.</summary>
    public event System.EventHandler? TagsChanged;

    private WrapPanel? _chipHost;
    private TextBox? _input;
    private FrameworkElement? _root;

    public FlowTagInput()
    {
        FlowUiStrings.BindDefault(this, PlaceholderProperty, "TypeATagAndPressEnter");
        // Each instance gets its own collection as a local value, which a binding or assignment
        // replaces. The change callback sees no old value here, so it subscribes without raising
        // TagsChanged, and it draws nothing yet because no template is applied.
        SetValue(TagsProperty, new System.Collections.ObjectModel.ObservableCollection<string>());
    }

    static FlowTagInput()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowTagInput),
            new FrameworkPropertyMetadata(typeof(FlowTagInput)));
    }

    private void OnTagsMutated(object? sender, NotifyCollectionChangedEventArgs e)
    {
        RenderChips();
        TagsChanged?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>
    /// Called after we mutate a non-observable backing list ourselves. When Tags IS observable,
    /// CollectionChanged already fires and we'd double-fire if we also raised TagsChanged.
    /// </summary>
    private void AfterInternalMutation()
    {
        if (Tags is INotifyCollectionChanged) return;
        RenderChips();
        TagsChanged?.Invoke(this, System.EventArgs.Empty);
    }

    private static void OnTagsListChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var ti = (FlowTagInput)d;
        // Detaching from the old list keeps a replaced collection from still redrawing this
        // control.
        if (e.OldValue is INotifyCollectionChanged oc) oc.CollectionChanged -= ti.OnTagsMutated;
        if (e.NewValue is INotifyCollectionChanged nc) nc.CollectionChanged += ti.OnTagsMutated;
        ti.RenderChips();
        // Replacing or clearing Tags raises TagsChanged; the first assignment, from null, does
        // not.
        if (e.OldValue is not null) ti.TagsChanged?.Invoke(ti, System.EventArgs.Empty);
    }

    public IList Tags
    {
        get => (IList)GetValue(TagsProperty);
        set => SetValue(TagsProperty, value);
    }

    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    public FlowBadgeVariant TagVariant
    {
        get => (FlowBadgeVariant)GetValue(TagVariantProperty);
        set => SetValue(TagVariantProperty, value);
    }

    public int MaxTags
    {
        get => (int)GetValue(MaxTagsProperty);
        set => SetValue(MaxTagsProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Detaching from the previous template's parts first avoids handling keys and clicks twice
        // after a re-template.
        if (_input is not null)
        {
            _input.PreviewKeyDown -= OnInputKeyDown;
            _input.LostFocus -= OnInputLostFocus;
        }
        if (_root is not null)
            _root.PreviewMouseLeftButtonDown -= OnRootMouseDown;

        _chipHost = GetTemplateChild(PartChipHost) as WrapPanel;
        _input = GetTemplateChild(PartInput) as TextBox;
        _root = GetTemplateChild(PartRoot) as FrameworkElement;

        if (_input is not null)
        {
            _input.PreviewKeyDown += OnInputKeyDown;
            _input.LostFocus += OnInputLostFocus;
            // Enable the themed edit menu on the text input.
            Behaviors.FlowEditMenuBehavior.SetIsEnabled(_input, true);
        }
        if (_root is not null)
            _root.PreviewMouseLeftButtonDown += OnRootMouseDown;

        RenderChips();
    }

    private static void OnTagsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((FlowTagInput)d).RenderChips();

    /// <summary>
    /// Preview mouse-down on the root tunnels before children handle it, so a click anywhere in the
    /// control outside a chip focuses the text box.
    /// </summary>
    private void OnRootMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_input is null) return;
        // Clicks on a chip (its text or ×) shouldn't refocus the input.
        if (e.OriginalSource is FrameworkElement src && IsInsideChip(src))
            return;
        if (!_input.IsKeyboardFocused)
            _input.Focus();
    }

    private static bool IsInsideChip(DependencyObject? src)
    {
        for (DependencyObject? cur = src; cur is not null; cur = System.Windows.Media.VisualTreeHelper.GetParent(cur))
        {
            if (cur is FlowChip) return true;
        }
        return false;
    }

    private void OnInputKeyDown(object sender, KeyEventArgs e)
    {
        if (_input is null) return;
        // Escape discards the text being typed.
        if (e.Key == Key.Escape && !string.IsNullOrEmpty(_input.Text))
        {
            _input.Clear();
            e.Handled = true;
            return;
        }
        // Backspace with text in the box edits it normally; Escape on an empty box passes on
        // unhandled.
        if (e.Key == Key.Back && string.IsNullOrEmpty(_input.Text))
        {
            // Backspace on empty input — remove the last tag
            if (Tags is not null && Tags.Count > 0)
            {
                // A non-string last item is removed without TagRemoved. With an observable list,
                // RemoveAt already redraws and raises TagsChanged before TagRemoved; with other
                // lists TagRemoved comes first.
                var last = Tags[^1] as string;
                Tags.RemoveAt(Tags.Count - 1);
                if (last is not null) TagRemoved?.Invoke(this, last);
                AfterInternalMutation();
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Return || e.Key == Key.OemComma || e.Key == Key.Tab)
        {
            // Handled only when TryCommit succeeds; otherwise the key passes on to the text box. A
            // handled Tab keeps focus in the box.
            if (TryCommit())
            {
                e.Handled = true;
            }
        }
    }

    private void OnInputLostFocus(object sender, RoutedEventArgs e)
    {
        TryCommit();
    }

    private bool TryCommit()
    {
        if (_input is null || Tags is null) return false;
        // Example: "  red " becomes "red"; whitespace-only text commits nothing.
        var raw = _input.Text?.Trim();
        if (string.IsNullOrEmpty(raw)) return false;
        // When the list is full, the typed text stays in the box.
        if (MaxTags > 0 && Tags.Count >= MaxTags) return false;
        // Duplicates match case-insensitively on ToString: with Tags ["Red"], typing "red" clears
        // the box and reports success without adding a tag or raising TagAdded.
        if (Tags.Cast<object?>().Any(t => string.Equals(t?.ToString(), raw, System.StringComparison.OrdinalIgnoreCase)))
        {
            _input.Clear();
            return true;
        }
        Tags.Add(raw);
        TagAdded?.Invoke(this, raw);
        _input.Clear();
        AfterInternalMutation();
        return true;
    }

    private void RenderChips()
    {
        if (_chipHost is null) return;
        // All chips are rebuilt on every call rather than updated one by one.
        _chipHost.Children.Clear();
        if (Tags is null) return;

        foreach (var t in Tags)
        {
            var s = t?.ToString() ?? string.Empty;
            var chip = new FlowChip
            {
                Content = s,
                Variant = TagVariant,
                IsRemovable = true,
                Margin = new Thickness(0, 0, 4, 4),
            };
            // The handler captures the shown string, and IList.Remove drops the first item equal
            // to it.
            chip.RemoveRequested += (_, _) =>
            {
                Tags?.Remove(s);
                TagRemoved?.Invoke(this, s);
                AfterInternalMutation();
            };
            _chipHost.Children.Add(chip);
        }
    }
}
