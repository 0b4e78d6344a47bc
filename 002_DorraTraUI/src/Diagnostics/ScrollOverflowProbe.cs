using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DorraTra.UI.Diagnostics;

/// <summary>
/// 스크롤이 붙어 있어서 겉으로는 드러나지 않는 세로 넘침을 찾는다.
///
/// 정해진 크기 하나만 보지 않고 상태(탭·같은 칸에 겹친 짝의 표시/숨김)를 바꿔 가며 각각 배치하고
/// 측정한 다음, 탭과 표시 상태를 원래대로 되돌린다.
/// </summary>
public static class ScrollOverflowProbe
{
    /// <summary>
    /// 검사에 쓰는 창 크기. 제품이 실제로 여는 크기여야 한다.
    /// </summary>
    public static readonly Size[] PageSizes =
    {
        new(900, 610), new(700, 510),
    };

    /// <summary>minOverflow보다 넘친 것만 센다. 반올림·서브픽셀 잡음과 구분하기 위해 6px.</summary>
    public const double DefaultMinOverflow = 6;

    /// <summary>
    /// 이 높이보다 낮게 눌린 스크롤 뷰어는, 스크롤할 내용이 남아 있으면 그 자체를 넘침으로 센다.
    /// </summary>
    public const double SqueezedScrollHeight = 48;

    /// <summary>한 번 배치하고 측정을 고정한다. Measure/Arrange 한 번으로는 안 끝나는 경우가 있어 세 번 돌린다.</summary>
    public static void Layout(UIElement root, Size size)
    {
        ArgumentNullException.ThrowIfNull(root);
        // Each pass measures and arranges at the same fixed size; one pass can leave sizes that a
        // second measure still changes, so three passes let them settle before anything is read.
        for (int i = 0; i < 3; i++)
        {
            root.Measure(size);
            root.Arrange(new Rect(size));
            root.UpdateLayout();
        }
    }

    /// <summary>
    /// 어느 자식이 넘치는가. 레이아웃 슬롯보다 렌더 높이가 큰 요소와,
    /// 너무 낮게 눌려 내용이 남는 스크롤 뷰어를 찾는다.
    /// </summary>
    public static IReadOnlyList<ScrollOverflow> Find(DependencyObject root, double minOverflow = DefaultMinOverflow, string context = "")
    {
        ArgumentNullException.ThrowIfNull(root);
        List<ScrollOverflow> found = new();
        // The root is passed as both the walk start and the anchor, so it is never itself reported
        // and paths in Describe stop just below it.
        Walk(root, root, inScroll: false, minOverflow, context, found);
        return found;
    }

    /// <summary>시각 트리 순회 — 시각 요소만 내려간다.</summary>
    private static void Walk(DependencyObject root, DependencyObject node, bool inScroll,
                             double min, string ctx, List<ScrollOverflow> found)
    {
        // 숨겨진 요소와 그 아래는 측정값이 0이라 보지 않는다.
        if (node is UIElement visible && visible.Visibility != Visibility.Visible) return;

        // 스크롤바·잉크 층·템플릿 안 캔버스는 제품의 레이아웃과 관계없어 건너뛴다.
        if (node is ScrollBar || node is InkCanvas || node is Canvas { TemplatedParent: not null }) return;

        // 잘린 요소 아래는 더 내려가지 않는다.
        if (node != root && node is FrameworkElement fe && IsClipped(fe, min, out double need, out double have))
        {
            // The last argument is false because this is a clipped element, not a squeezed scroll
            // viewer.
            found.Add(new ScrollOverflow(ctx, Describe(root, fe), need, have, inScroll, false));
            return;
        }

        // 세로 스크롤을 쓰는 뷰어가 기준 높이보다 낮게 눌려 있고 내용이 남으면 그 자체를 센다.
        if (node is ScrollViewer { VerticalScrollBarVisibility: not ScrollBarVisibility.Disabled } sv)
        {
            // From here down every report carries inScroll = true, since the flag is passed by
            // value into the recursive calls.
            inScroll = true;
            // Both tests are needed: a short viewer with nothing left to scroll is just small
            // content, and one taller than 48px with content left can still scroll usefully.
            if (node != root && sv.ActualHeight < SqueezedScrollHeight && sv.ScrollableHeight > min)
            {
                // need is the full extent and have the visible height, so a 200px extent in a 30px
                // viewer reports 200 against 30.
                found.Add(new ScrollOverflow(ctx, Describe(root, sv), sv.ExtentHeight, sv.ActualHeight, true, true));
                return;
            }
        }

        // GetChildrenCount accepts only Visual or Visual3D; other nodes such as content elements
        // count as leaves.
        int n = node is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetChildrenCount(node) : 0;
        for (int i = 0; i < n; i++) Walk(root, VisualTreeHelper.GetChild(node, i), inScroll, min, ctx, found);
    }

    /// <summary>
    /// 레이아웃이 준 몫(Slot)이 렌더 높이(위아래 여백 포함)보다 minOverflow 넘게 작으면 잘린 것이다.
    /// </summary>
    public static bool IsClipped(FrameworkElement fe, double minOverflow, out double need, out double have)
    {
        ArgumentNullException.ThrowIfNull(fe);
        need = have = 0;
        // An element with no visual parent has no layout slot from a parent, so it is never
        // counted as clipped.
        if (VisualTreeHelper.GetParent(fe) is null) return false;
        // 세로 칸에 매이지 않은 틀: 캔버스·스크롤 안쪽(내용은 뷰포트와 다른 높이로 그린다).
        if (VisualTreeHelper.GetParent(fe) is Canvas or ScrollContentPresenter) return false;
        Rect slot = LayoutInformation.GetLayoutSlot(fe);
        if (slot.IsEmpty || double.IsInfinity(slot.Height) || slot.Height <= 0) return false;   // 아직 배치되지 않았거나 높이가 없다
        // Margins are added because the layout slot includes them while RenderSize does not.
        // Example: 100px rendered with 4px margins top and bottom in a 100px slot gives need 108,
        // have 100, over 8, which is above 6 and so is reported.
        need = fe.RenderSize.Height + fe.Margin.Top + fe.Margin.Bottom;
        have = slot.Height;
        return need - have > minOverflow;
    }

    /// <summary>어디 것인지 알아볼 경로 — 대상에서 뿌리 쪽으로 최대 7단계. 이름 없는 템플릿 부품은 뺀다.</summary>
    private static string Describe(DependencyObject root, FrameworkElement target)
    {
        List<string> path = new();
        DependencyObject? node = target;
        while (node is not null && node != root)
        {
            // The target always stays in the path. Template parts stay only when they have a name
            // or are TabItem, ScrollViewer or UserControl, so the path stays readable.
            if (node is FrameworkElement f && (f.Name.Length > 0 || node == target || f.TemplatedParent is null
                                               || f is TabItem or ScrollViewer or UserControl))
                path.Add(Label(f));
            // The limit is counted only on entries actually added, so skipped template parts do
            // not use up the seven steps.
            if (path.Count >= 7) break;
            node = VisualTreeHelper.GetParent(node);
        }
        // The walk collected names from target to root; reversing gives a path that reads from the
        // root down.
        path.Reverse();
        return string.Join(" › ", path);
    }

    private static string Label(FrameworkElement f)
    {
        StringBuilder sb = new(f.GetType().Name);
        if (f.Name.Length > 0) sb.Append('(').Append(f.Name).Append(')');
        else
        {
            // A string header is shown for unnamed headered controls; otherwise the Grid row and
            // column tell siblings apart.
            if (f is HeaderedContentControl { Header: string h }) sb.Append("(\"").Append(h).Append("\")");
            else if (VisualTreeHelper.GetParent(f) is Grid) sb.Append('[').Append(Grid.GetRow(f)).Append(',').Append(Grid.GetColumn(f)).Append(']');
        }
        return sb.ToString();
    }

    // --- 상태를 둘러봄 -------------------------------------------------

    /// <summary>
    /// 창 안에서 켤 수 있는 상태를 켜 가며 실제로 그려 본다.
    /// <para>
    /// 무엇을 둘러보나:
    /// <list type="bullet">
    /// <item><description>탭 — <see cref="TabControl"/>의 항목 하나씩.</description></item>
    /// <item><description>같은 자리에서 하나씩 그려지는 짝 — 이름 붙은 자식이 2개 이상 같은 칸(row·column)에 있고
    ///   그중 숨겨진 것이 있는 <see cref="Grid"/>. 하나씩 보이게 해 그린 뒤 원래 보이던 대로 되돌린다.</description></item>
    /// </list>
    /// 4층까지 들어간다. 같은 경로에서 여러 번 나온 넘침은 가장 크게 넘친 것을 남긴다.
    /// </para>
    /// </summary>
    public static IReadOnlyList<ScrollOverflow> Sweep(
        FrameworkElement root, Size size, double minOverflow = DefaultMinOverflow,
        Action<string, Exception>? onError = null, Action<string>? onState = null)
    {
        ArgumentNullException.ThrowIfNull(root);

        // Findings are keyed by path with ordinal comparison, so the same element reached in
        // several states is counted once.
        Dictionary<string, ScrollOverflow> all = new(StringComparer.Ordinal);
        HashSet<Selector> seenTabs = new();
        HashSet<Panel> seenSwitchers = new();
        Explore(root, size, minOverflow, "", 0, all, seenTabs, seenSwitchers, onError, onState);
        // Exploration leaves the last explored layout in place; laying out again after the
        // restores lets the caller see the original state.
        Layout(root, size);

        // Results are sorted by path so output order does not depend on the order in which states
        // were explored.
        return all.Values.OrderBy(o => o.Path, StringComparer.Ordinal).ToList();
    }

    /// <summary>상태 하나를 배치해 넘침을 기록하고, 탭과 짝마다 다시 들어간다.</summary>
    private static void Explore(
        FrameworkElement root, Size size, double min, string ctx, int depth,
        Dictionary<string, ScrollOverflow> all,
        HashSet<Selector> seenTabs, HashSet<Panel> seenSwitchers,
        Action<string, Exception>? onError, Action<string>? onState)
    {
        Layout(root, size);
        onState?.Invoke(ctx);   // 얼마나 왔는지 밖에 알린다
        foreach (ScrollOverflow o in Find(root, min, ctx))
            // 같은 경로면 더 많이 넘친 쪽을 남긴다
            if (!all.TryGetValue(o.Path, out ScrollOverflow? prev) || o.Over > prev.Over) all[o.Path] = o;
        // States are still measured at depth 4, but nothing deeper is opened, which limits how
        // many nested combinations of tabs and pairs are tried.
        if (depth >= 4) return;

        // 탭 — 들어 있는 내용이 서로 다를 수 있어서 둘러본다
        foreach (TabControl tc in Visible<TabControl>(root).ToList())
        {
            // Each TabControl is cycled once, even if it is found again in a deeper state, which
            // keeps the number of states from multiplying.
            if (!seenTabs.Add(tc)) continue;
            int selected = tc.SelectedIndex;
            for (int t = 0; t < tc.Items.Count; t++)
            {
                if (tc.ItemContainerGenerator.ContainerFromIndex(t) is UIElement { Visibility: not Visibility.Visible }) continue;   // 숨겨진 탭은 누를 수 없다
                if (tc.Items[t] is TabItem { IsEnabled: false }) continue;   // 사용할 수 없는 탭은 선택되지 않는다
                string path = Join(ctx, TabName(tc, t));
                // The exception filter means that with no onError the exception leaves the loop
                // and the selection is not restored.
                try { tc.SelectedIndex = t; Explore(root, size, min, path, depth + 1, all, seenTabs, seenSwitchers, onError, onState); }
                catch (Exception ex) when (onError is not null) { onError(path, ex); }
            }
            // The original tab is restored and laid out before pairs are searched, so the pairs
            // are found in the tree the caller left.
            try { tc.SelectedIndex = selected; Layout(root, size); }
            catch (Exception ex) when (onError is not null) { onError(Join(ctx, "되돌리기"), ex); }
        }

        // 짝 — 같은 칸에 겹친 이름 붙은 자식들. 하나씩만 보이게 해서 그려 보고, 원래 표시 상태로 되돌린다.
        HashSet<Panel> cycledHere = new();
        foreach ((Panel switcher, List<FrameworkElement> images) in Switchers(root).ToList())
        {
            if (!seenSwitchers.Add(switcher) && !cycledHere.Contains(switcher)) continue;
            cycledHere.Add(switcher);
            // Visibility values are saved in list order so they can be restored one to one after
            // each pick.
            Visibility[] saved = images.Select(c => c.Visibility).ToArray();
            foreach (FrameworkElement pick in images)
            {
                foreach (FrameworkElement c in images)
                    c.Visibility = ReferenceEquals(c, pick) ? Visibility.Visible : Visibility.Collapsed;
                // The context is named after the picked child, so a finding under it reads as
                // "Grid child name › ...".
                try { Explore(root, size, min, Join(ctx, pick.Name), depth + 1, all, seenTabs, seenSwitchers, onError, onState); }
                catch (Exception ex) when (onError is not null) { onError(Join(ctx, pick.Name), ex); }
            }
            for (int i = 0; i < images.Count; i++)
                images[i].Visibility = saved[i];
            Layout(root, size);
        }
    }

    // --- 정해진 크기 없이 둘러보기 ---------------------------------------

    /// <summary>
    /// 둘러볼 수 있는 화면 형식: 추상·제네릭이 아닌 <see cref="UserControl"/>·<see cref="Window"/>·<see cref="Page"/>이고,
    /// 공개 <c>InitializeComponent()</c>가 있다.
    /// </summary>
    public static bool IsViewType(Type? t) =>
        t is not null && !t.IsAbstract && !t.ContainsGenericParameters
        && (typeof(UserControl).IsAssignableFrom(t) || typeof(Window).IsAssignableFrom(t)
            || typeof(Page).IsAssignableFrom(t))
        && t.GetMethod("InitializeComponent", BindingFlags.Instance | BindingFlags.Public, Type.EmptyTypes) is not null;

    /// <summary>화면 형식 하나를 크기마다 둘러본다. 찾은 넘침의 수를 돌려준다.</summary>
    public static int SweepView(Type t, Action<string> log)
    {
        ArgumentNullException.ThrowIfNull(t);
        ArgumentNullException.ThrowIfNull(log);

        FrameworkElement? page;
        Size[] sizes;
        try { (page, sizes) = CreateDetached(t); }
        catch (Exception ex) { log($"? {t.FullName}: 못 만듦 — {Why(ex)}"); return 0; }

        if (page is null) { log($"· {t.FullName}: 내용 크기 창 — 건너뜀"); return 0; }
        log($"· {t.FullName}: {string.Join(", ", sizes.Select(s => $"{s.Width:0}x{s.Height:0}"))}");

        // 앱 배경을 깔아 준 틀에 얹어서 잰다.
        var chrome = new Border { Child = page };
        chrome.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "AppBackgroundBrush");
        int count = 0;
        try
        {
            foreach (Size s in sizes)
            {
                chrome.Width = s.Width; chrome.Height = s.Height;
                int states = 0;
                IReadOnlyList<ScrollOverflow> found;
                try { found = Sweep(chrome, s, DefaultMinOverflow, onError: (step, ex) => log($"~ {t.FullName} [{step}]: {Why(ex)}"),
                                    onState: _ => states++); }
                catch (Exception ex) { log($"? {t.FullName} {s.Width:0}x{s.Height:0}: 재기 실패 — {Why(ex)}"); return count; }
                log($"  {s.Width:0}x{s.Height:0}: 상태 {states}(탭·페이지)");
                foreach (ScrollOverflow o in found)
                {
                    count++;
                    log($"! {t.FullName} {s.Width:0}x{s.Height:0}: {o}");
                }
            }
        }
        finally { chrome.Child = null; }                              // 화면을 틀에서 떼어 놓고 끝낸다
        return count;
    }

    /// <summary>
    /// 형식을 창에 띄우지 않고 만든다. 창이 아니면 <see cref="PageSizes"/>로 잰다.
    /// 창이면 내용을 떼어 내 창의 리소스와 이름 범위를 옮겨 주고, 창 크기에서 잴 크기들을 정한다.
    /// 내용에 맞춰 커지는 창인데 최대 높이가 없으면 잴 수 없어 내용 없이 돌려준다.
    /// </summary>
    public static (FrameworkElement? page, Size[] sizes) CreateDetached(Type t)
    {
        ArgumentNullException.ThrowIfNull(t);

        // 형식 자신의 생성자는 건너뛰고, WPF 기반 형식의 생성자와 InitializeComponent만 부른다.
        object instance = RuntimeHelpers.GetUninitializedObject(t);
        System.Type ty = t;
        // Walks up the base types until it reaches a type defined in the WPF framework assembly;
        // that type's parameterless constructor is the one run on the uninitialized object.
        while (ty.Assembly != typeof(FrameworkElement).Assembly) { ty = ty.BaseType!; }
        ty.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)!
            .Invoke(instance, null);
        // InitializeComponent builds the XAML content without the view's own constructor logic
        // having run.
        t.GetMethod("InitializeComponent", BindingFlags.Instance | BindingFlags.Public, Type.EmptyTypes)!.Invoke(instance, null);

        if (instance is not Window shell) return ((FrameworkElement)instance, PageSizes);
        // A window whose content is not a FrameworkElement has nothing to measure and is skipped
        // as content-sized.
        if (shell.Content is not FrameworkElement fe) return (null, Array.Empty<Size>());

        // 크기가 정해지지 않은 창은 1100×700으로 본다. 제목 표시줄 몫으로 40을 뺀다.
        double w = double.IsNaN(shell.Width) ? 1100 : shell.Width;
        double h = double.IsNaN(shell.Height) ? 700 : shell.Height;
        List<Size> sizes = new();
        if (shell.SizeToContent is SizeToContent.Height or SizeToContent.WidthAndHeight)
        {
            if (double.IsInfinity(shell.MaxHeight)) return (null, Array.Empty<Size>());   // 어떻게도 잴 수 없는 창
            // A window that sizes to its content is measured only at its maximum height, which is
            // the tallest it can become.
            sizes.Add(new Size(w, shell.MaxHeight - 40));
        }
        else
        {
            sizes.Add(new Size(w, h - 40));
            if (shell.ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip)
            {
                // 줄일 수 있는 창은 작게 줄인 크기(최소 900×600, 창의 최소 크기가 더 크면 그쪽)에서도 잰다.
                double wm = Math.Min(w, Math.Max(shell.MinWidth, 900));
                double hm = Math.Min(h, Math.Max(shell.MinHeight, 600));
                // A second size is added only when the reduced size really differs. Example: a
                // 1200×800 window with minimums of 0 also gets 900×560.
                if (wm < w || hm < h) sizes.Add(new Size(wm, hm - 40));
            }
        }

        // 창의 리소스와 이름 범위를 떼어 낸 내용에 옮긴다.
        ResourceDictionary rd = shell.Resources;
        System.Windows.Markup.INameScope? ns = System.Windows.NameScope.GetNameScope(shell);
        // The content is detached first because an element cannot have two parents, and chrome
        // later takes it as its child.
        shell.Content = null;
        shell.Resources = new ResourceDictionary();
        // The window's dictionary is merged into the content so StaticResource and DynamicResource
        // lookups still resolve after detaching.
        fe.Resources.MergedDictionaries.Add(rd);
        if (ns is not null && System.Windows.NameScope.GetNameScope(fe) is null)
            System.Windows.NameScope.SetNameScope(fe, ns);           // x:Name 찾기가 떼어 낸 뒤에도 되도록

        return (fe, sizes.ToArray());
    }

    /// <summary>XAML 리소스를 찾을 어셈블리를 바꾸고, 이미 모아 둔 리소스 캐시를 비운다.</summary>
    public static void UseResourceAssembly(System.Reflection.Assembly asm)
    {
        ArgumentNullException.ThrowIfNull(asm);

        // 리소스 어셈블리를 담는 정적 필드를 바꾼다.
        foreach (Type? owner in new[] { typeof(System.Windows.Application),
                typeof(System.Windows.UIElement).Assembly.GetType("System.Windows.Navigation.BaseUriHelper") })
        {
            foreach (System.Reflection.FieldInfo f in owner?.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                     ?? Array.Empty<System.Reflection.FieldInfo>())
                if (f.FieldType == typeof(System.Reflection.Assembly) && !f.IsInitOnly && f.Name.Contains("resource", StringComparison.OrdinalIgnoreCase))
                    f.SetValue(null, asm);
        }

        // 리소스 컨테이너의 관리자와 캐시를 비운다.
        foreach (System.Reflection.FieldInfo f in typeof(System.Windows.Application).Assembly.GetType("MS.Internal.AppModel.ResourceContainer")
                     ?.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) ?? Array.Empty<System.Reflection.FieldInfo>())
            if (f.FieldType.Name == "ResourceManagerWrapper" && !f.IsInitOnly) f.SetValue(null, null);
            else if (f.GetValue(null) is System.Collections.IDictionary dict) dict.Clear();
    }

    /// <summary>가장 안쪽 예외의 형식, 메시지 첫 줄, 스택 첫 줄.</summary>
    public static string Why(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);
        while (ex.InnerException is not null) ex = ex.InnerException;
        // Blank lines are skipped, so the first real stack frame is used; an exception with no
        // stack trace gives an empty location.
        string top = (ex.StackTrace ?? "").Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
        return ex.GetType().Name + ": " + ex.Message.Split('\n')[0].Trim() + " @ " + top;
    }

    private static string Join(string a, string b) => a.Length == 0 ? b : a + " › " + b;

    private static string TabName(TabControl tc, int i)
    {
        object? header = tc.Items[i] is HeaderedContentControl hc ? hc.Header : tc.Items[i];
        string t = header switch
        {
            string s => s,
            FrameworkElement { Name.Length: > 0 } named => named.Name,
            _ => "#" + i.ToString(),
        };
        // Unnamed TabControls all share the "탭:" prefix, so their tabs are told apart only by
        // header or index.
        return tc.Name.Length > 0 ? tc.Name + ":" + t : "탭:" + t;
    }

    /// <summary>
    /// 짝: 이름 붙은 자식 둘 이상이 같은 칸(row·column)에 있고, 그중 숨겨진 것이 있는 Grid.
    /// 템플릿 안의 Grid는 뺀다.
    /// </summary>
    private static IEnumerable<(Panel switcher, List<FrameworkElement> images)> Switchers(FrameworkElement root)
    {
        foreach (Grid switcher in Visible<Grid>(root).Where(g => g.TemplatedParent is null))
        {
            IEnumerable<IGrouping<(int row, int column), FrameworkElement>> byCell =
                switcher.Children.OfType<FrameworkElement>().Where(c => c.Name.Length > 0)
                        .GroupBy(c => (Grid.GetRow(c), Grid.GetColumn(c)));
            foreach (IGrouping<(int row, int column), FrameworkElement> cell in byCell)
            {
                List<FrameworkElement> g = cell.ToList();
                if (g.Count < 2 || g.All(c => c.Visibility == Visibility.Visible)) continue;   // 하나뿐이거나 모두 보이면 바꿔 볼 것이 없다
                yield return (switcher, g);
            }
        }
    }

    /// <summary>
    /// <paramref name="node"/> 아래에서 보이는 T 요소를 모두 찾는다. 숨겨진 가지는 내려가지 않는다.
    /// </summary>
    private static IEnumerable<T> Visible<T>(DependencyObject node) where T : DependencyObject
    {
        // A hidden branch is pruned completely, so controls under it are found only after a state
        // change makes it visible.
        if (node is UIElement el && el.Visibility != Visibility.Visible) yield break;
        if (node is T match) yield return match;
        int n = node is Visual ? VisualTreeHelper.GetChildrenCount(node) : 0;
        for (int i = 0; i < n; i++)
            foreach (T m in Visible<T>(VisualTreeHelper.GetChild(node, i))) yield return m;
    }
}
