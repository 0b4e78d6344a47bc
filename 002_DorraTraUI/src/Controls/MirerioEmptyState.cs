using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DorraTra.Icons;

namespace DorraTra.UI.Controls;

/// <summary>
/// 빈 상태 안내 — 카드 + 선택적 선형 아이콘 + 제목(TextPrimary, 600) + 보조(TextSecondary, 12, max-width 520).
/// </summary>
public static class MirerioEmptyState
{
    /// <summary>기존 본문 TextBlock(안내 문장과 다음 연결이 합쳐진 것)을 카드 형태로 감싼다. Visibility 바인딩·Grid/Dock attached property는 원본에서 복사한다.
    /// 본문 문장의 첫 " — " 앞을 제목, 뒤를 다음 연결로 나눈다("무엇이 왜 비었나 — 다음 연결" 패턴).
    /// 원본이 세로 가운데 정렬이면 카드를 위쪽 여백을 둔 가운데 카드로 놓는다.</summary>
    public static FrameworkElement Wrap(TextBlock source, MirerioIconData? icon = null)
    {
        // 본문이 나중에 바뀌어도 제목·보조가 따라가도록 나눠 둔다.
        var title = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Resource references instead of fixed brushes let the card follow theme switches at
        // runtime.
        title.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");

        var next = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 0),
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 520
        };
        next.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");

        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        if (icon is not null)
        {
            var glyph = new Path
            {
                Data = icon.StrokeGeometry,
                Width = 24,
                Height = 24,
                Stretch = Stretch.Uniform,
                StrokeThickness = 1.6,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Margin = new Thickness(0, 0, 0, 8),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            glyph.SetResourceReference(Shape.StrokeProperty, "TextTertiaryBrush");
            stack.Children.Add(glyph);
        }
        stack.Children.Add(title);
        stack.Children.Add(next);

        // Copies the source margin and hit testing so the card takes the text block's place
        // without shifting the layout.
        var wrapped = new Border
        {
            Child = stack,
            Padding = new Thickness(16, 14, 16, 14),
            Margin = source.Margin,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            // 원본이 세로 가운데 정렬이면 카드도 가운데, 아니면 위에 붙인다.
            VerticalAlignment = source.VerticalAlignment == VerticalAlignment.Center ? VerticalAlignment.Center : VerticalAlignment.Top,
            IsHitTestVisible = source.IsHitTestVisible
        };
        wrapped.SetResourceReference(Border.BackgroundProperty, "SurfaceSubtleBrush");
        wrapped.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");

        // This overrides the alignment and margin set above; a centred source becomes a
        // horizontally centred card pinned to the top with a 40 margin above it.
        if (source.VerticalAlignment == VerticalAlignment.Center)
        {
            // 가운데 정렬 원본은 가로 가운데·위쪽 여백을 둔 카드로 읽히게 한다.
            wrapped.HorizontalAlignment = HorizontalAlignment.Center;
            wrapped.VerticalAlignment = VerticalAlignment.Top;
            wrapped.Margin = new Thickness(8, 40, 8, 8);
        }

        void Refresh()
        {
            var (t, n) = Split(source.Text ?? "");
            title.Text = t;
            next.Text = n;
            // With no " — " part the hint is collapsed, so its 4-unit top margin leaves no gap
            // under the title.
            next.Visibility = n.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        Refresh();
        // Re-splits on every Text change, so the source block stays the one place code writes to.
        // The handler is attached while the card is loaded and removed when it unloads.
        var textDescriptor = DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));
        EventHandler onTextChanged = (_, _) => Refresh();
        wrapped.Loaded += (_, _) =>
        {
            textDescriptor.RemoveValueChanged(source, onTextChanged);
            textDescriptor.AddValueChanged(source, onTextChanged);
            Refresh();
        };
        wrapped.Unloaded += (_, _) => textDescriptor.RemoveValueChanged(source, onTextChanged);

        // The card shows and hides with the source, which must stay in the tree (usually
        // collapsed) for this binding and the text tracking to matter.
        wrapped.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding(nameof(source.Visibility)) { Source = source });

        // Grid and DockPanel placement is copied once; later changes to the source's attached
        // values are not followed.
        Grid.SetRow(wrapped, Grid.GetRow(source));
        Grid.SetColumn(wrapped, Grid.GetColumn(source));
        Grid.SetRowSpan(wrapped, Grid.GetRowSpan(source));
        Grid.SetColumnSpan(wrapped, Grid.GetColumnSpan(source));
        DockPanel.SetDock(wrapped, DockPanel.GetDock(source));
        return wrapped;
    }

    /// <summary>"무엇이 왜 비었나 — 다음 연결" → (앞, 뒤).</summary>
    public static (string Title, string Next) Split(string s)
    {
        var i = s.IndexOf(" — ", StringComparison.Ordinal);
        // i > 0 means a separator at position 0 is not a split, so " — x" becomes the title "— x"
        // with no hint. Example: "No runs — Add one" gives ("No runs", "Add one").
        return i > 0 ? (s[..i].Trim(), s[(i + " — ".Length)..].Trim()) : (s.Trim(), "");
    }
}
