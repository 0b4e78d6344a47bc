using System.Windows;
using System.Windows.Controls;
using DorraTra.Core.Logging;

namespace DorraTra.UI.Controls;

/// <summary>
/// 식별자 한 줄(이름·망부호·설명·상태)이 단추 위에 올라가며 서로 가리지 않게
/// 폭에 맞춰 단추 줄을 다음 줄로 내린다.
///
/// 쓰는 쪽은 <see cref="Attach"/> 를 한 줄 부르면 된다. 좁아지면 이름 칸 왼쪽의 칸을
/// 2행으로 늘리고, 내려간 단추 줄이 그 아래 오른쪽을 차지하게 한다.
/// </summary>
public static class FlowResponsiveRow
{
    /// <summary>
    /// 단추 줄을 붙이는 이름 칸. 지정하면 단추 줄이 처음 올라올 때
    /// <see cref="Attach"/> 가 호출된다.
    /// </summary>
    public static readonly DependencyProperty NameColumnProperty =
        DependencyProperty.RegisterAttached(
            "NameColumn", typeof(int), typeof(FlowResponsiveRow),
            new PropertyMetadata(-1, OnNameColumnChanged));

    /// <summary>두 번 붙지 않도록 표시.</summary>
    private static readonly DependencyProperty AttachedProperty =
        DependencyProperty.RegisterAttached(
            "Attached", typeof(bool), typeof(FlowResponsiveRow),
            new PropertyMetadata(false));

    public static void Attach(Grid grid, FrameworkElement nameRow, FrameworkElement btnRow,
        int nameCol, int btnCol, int narrowRow = 1)
    {
        ArgumentNullException.ThrowIfNull(grid);
        ArgumentNullException.ThrowIfNull(nameRow);
        ArgumentNullException.ThrowIfNull(btnRow);
        ArgumentOutOfRangeException.ThrowIfLessThan(narrowRow, 1);

        // 모자라는 행은 내려간 단추 줄이 들어갈 자리라 여기서 채운다.
        while (grid.RowDefinitions.Count < narrowRow + 1)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        bool? narrow = null;              // 지금 내려가 있는지
        void Apply(double width)
        {
            // Layout passes before arrange report zero width; deciding then would always read as
            // narrow.
            if (width <= 0)
            {
                return;
            }

            // 이름 칸보다 왼쪽에 있는 첫 행 칸들의 폭을 더해 고정 폭을 구한다.
            var measure = new Size(double.PositiveInfinity, double.PositiveInfinity);
            // Infinite measure gives natural widths, independent of the current column sizes.
            nameRow.Measure(measure);
            btnRow.Measure(measure);

            double fixedCols = 0;
            foreach (UIElement ch in grid.Children)
            {
                if (ch is FrameworkElement fe
                    && Grid.GetColumn(fe) < nameCol && Grid.GetRow(fe) == 0)
                {
                    fe.Measure(measure);
                    fixedCols += fe.DesiredSize.Width;
                }
            }

            bool n = IsNarrow(width, fixedCols, nameRow.DesiredSize.Width, btnRow.DesiredSize.Width);
            // Grid changes are made only when the state flips, so repeated size events do not
            // reposition anything.
            if (n == narrow)
            {
                return;
            }

            narrow = n;

            // 좁아지면 왼쪽 칸이 단추 줄 높이까지 같이 뻗는다. 그러지 않으면
            // 그 아래에서 단추가 겹친다.
            foreach (UIElement ch in grid.Children)
            {
                // Only Border children left of the name column stretch; other elements keep one
                // row.
                if (ch is Border bg && Grid.GetColumn(bg) < nameCol && Grid.GetRow(bg) == 0)
                {
                    Grid.SetRowSpan(bg, n ? narrowRow + 1 : 1);
                }
            }

            if (n)
            {
                Grid.SetRow(btnRow, narrowRow);
                Grid.SetColumn(btnRow, nameCol);
                // Example: nameCol=1, btnCol=3 spans 3 columns under the name and description.
                Grid.SetColumnSpan(btnRow, btnCol - nameCol + 1);
                btnRow.HorizontalAlignment = HorizontalAlignment.Left;
                btnRow.Margin = new Thickness(0, 6, 0, 0);
            }
            else
            {
                Grid.SetRow(btnRow, 0);
                Grid.SetColumn(btnRow, btnCol);
                Grid.SetColumnSpan(btnRow, 1);
                btnRow.HorizontalAlignment = HorizontalAlignment.Right;
                btnRow.Margin = new Thickness(0);
            }
        }

        // Attach never unsubscribes; calling it twice on one grid adds duplicate handlers, which
        // Hook prevents with the Attached flag.
        grid.SizeChanged += (_, e) =>
        {
            if (e.WidthChanged)
            {
                Apply(e.NewSize.Width);
            }
        };

        // 안에서 글자·아이콘이 바뀌어 길이가 달라져도 다시 판단한다.
        btnRow.SizeChanged += (_, e) =>
        {
            // Also fires after the buttons move, but the narrow state is unchanged then, so it
            // does not loop.
            if (e.WidthChanged && grid.ActualWidth > 0)
            {
                Apply(grid.ActualWidth);
            }
        };

        // 이미 자리를 잡았으면 여기서 바로 맞춘다.
        if (grid.ActualWidth > 0)
        {
            Apply(grid.ActualWidth);
        }
    }

    /// <summary>
    /// 이름·설명 칸이 가질 수 있는 폭을 단추가 빼앗는지.
    /// </summary>
    public static bool IsNarrow(double width, double fixedCols, double nameWidth, double buttonsWidth)
    {
        // 12 is the fixed gap kept between name and buttons. Example: 40+200+12+150=402 > 400 is
        // narrow.
        return fixedCols + nameWidth + 12 + buttonsWidth > width;
    }

    /// <summary>이름 칸. -1 이면 붙이지 않는다.</summary>
    public static int GetNameColumn(DependencyObject d) => (int)d.GetValue(NameColumnProperty);
    public static void SetNameColumn(DependencyObject d, int value) => d.SetValue(NameColumnProperty, value);

    private static void OnNameColumnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // A negative value, including the default -1, attaches nothing.
        if (d is not FrameworkElement btnRow || (int)e.NewValue < 0)
        {
            return;
        }

        if (btnRow.IsLoaded)
        {
            Hook(btnRow);
        }
        else
        {
            btnRow.Loaded += OnLoaded;
        }
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        var btnRow = (FrameworkElement)sender;
        // Unsubscribes so reloading the element does not hook again.
        btnRow.Loaded -= OnLoaded;
        Hook(btnRow);
    }

    private static void Hook(FrameworkElement btnRow)
    {
        if ((bool)btnRow.GetValue(AttachedProperty))
        {
            return;
        }

        int nameCol = GetNameColumn(btnRow);
        // The button row must be a direct Grid child, because row and column attached properties
        // are read from it.
        if (btnRow.Parent is not Grid grid)
        {
            DiagLog.Info("FlowResponsiveRow", "단추 줄의 부모가 Grid 가 아니라 붙이지 않음: " + btnRow.GetType().Name);
            return;
        }

        // 이름 칸에 놓인 요소를 찾는다. 없으면 넘어간다.
        FrameworkElement? nameRow = null;
        foreach (UIElement ch in grid.Children)
        {
            // Takes the first row-0 element in the name column other than the button row itself.
            if (ch is FrameworkElement fe
                && !ReferenceEquals(fe, btnRow)
                && Grid.GetRow(fe) == 0
                && Grid.GetColumn(fe) == nameCol)
            {
                nameRow = fe;
                break;
            }
        }

        if (nameRow is null)
        {
            DiagLog.Info("FlowResponsiveRow", $"이름 칸({nameCol})에 요소가 없어 붙이지 않음");
            return;
        }

        // Marked before Attach so a repeat change or load cannot attach twice.
        btnRow.SetValue(AttachedProperty, true);
        Attach(grid, nameRow, btnRow, nameCol, Grid.GetColumn(btnRow));
    }
}
