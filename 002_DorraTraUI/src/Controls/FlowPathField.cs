using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Controls;

/// <summary>
/// 경로 입력줄 + 찾아보기 버튼. 설정·테마 편집 창의 txtPath+btnBrowse 보일러플레이트를 대체한다. / Path entry
/// plus browse button. Replaces the txtPath+btnBrowse boilerplate of the settings/theme-editor windows.
/// </summary>
/// <remarks>
/// TR: <see cref="Mode"/>에 따라 파일 열기·파일 저장·폴더 선택 대화 상자를 연다. / EN: Opens an open-file, save-file or folder dialog depending on <see cref="Mode"/>.
/// </remarks>
public class FlowPathField : Grid
{
    public static readonly DependencyProperty PathProperty =
        DependencyProperty.Register(nameof(Path), typeof(string), typeof(FlowPathField),
            new FrameworkPropertyMetadata(string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty ModeProperty =
        DependencyProperty.Register(nameof(Mode), typeof(FlowPathFieldMode), typeof(FlowPathField),
            new PropertyMetadata(FlowPathFieldMode.OpenFile, (d, _) => ((FlowPathField)d).UpdateBrowseTip()));

    public FlowPathField()
    {
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        TextBox = new FlowTextBox { VerticalContentAlignment = VerticalAlignment.Center };
        // The PropertyChanged trigger pushes every keystroke into Path, so FlowPendingEdit has
        // nothing pending for this box.
        TextBox.SetBinding(System.Windows.Controls.TextBox.TextProperty, new Binding(nameof(Path))
        {
            Source = this,
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        Grid.SetColumn(TextBox, 0);
        Children.Add(TextBox);

        BrowseButton = new FlowButton
        {
            Content = Strings.PathField_Browse,
            Variant = FlowButtonVariant.Secondary,
            Margin = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Stretch
        };
        BrowseButton.Click += (_, _) => Browse();
        Grid.SetColumn(BrowseButton, 1);
        Children.Add(BrowseButton);

        // The tooltip is set here because the Mode callback does not run for the default OpenFile
        // value.
        UpdateBrowseTip();
    }

    /// <summary>경로 입력 본입력줄(고급 조작·키보드 포커스 대상). / The path-entry text box (advanced operations and keyboard-focus target).</summary>
    public System.Windows.Controls.TextBox TextBox { get; }

    /// <summary>찾아보기 버튼(기본 버튼 참여 조정용). / The browse button (for tuning default-button participation).</summary>
    public System.Windows.Controls.Button BrowseButton { get; }

    /// <summary>경로 텍스트(양방향 바인딩). / Path text (two-way binding).</summary>
    public string Path { get => (string)GetValue(PathProperty); set => SetValue(PathProperty, value); }

    /// <summary>열기/저장/폴더 모드(대화 종류와 버튼 툴팁 분기). / Open/save/folder mode (selects the dialog kind and the button tooltip).</summary>
    public FlowPathFieldMode Mode { get => (FlowPathFieldMode)GetValue(ModeProperty); set => SetValue(ModeProperty, value); }

    /// <summary>파일 대화 필터(예: "JSON (*.json)|*.json|모든 파일 (*.*)|*.*"). / File dialog filter (e.g. "JSON (*.json)|*.json|All files (*.*)|*.*").</summary>
    public string? Filter { get; set; }

    /// <summary>대화 제목. / Dialog title.</summary>
    public string? DialogTitle { get; set; }

    /// <summary>대화를 재개할 기억 키(있으면 그 지점부터, 없으면 현재 값 경로 기준). / Memory key for resuming the dialog (resume from that point if given, otherwise use the current value path).</summary>
    public string? HistoryKey { get; set; }

    /// <summary>SaveFile 확장자 추가용. / For adding the SaveFile extension.</summary>
    public string? DefaultExt { get; set; }

    /// <summary>찾아보기로 경로가 정해졌을 때 발생(미리보기 연계용). / Raised when a path is chosen via browse (for preview-linking).</summary>
    public event EventHandler<string>? Picked;

    /// <summary>찾아보기 대화를 연다. 취소면 false. / Opens the browse dialog. Returns false when cancelled.</summary>
    public bool Browse()
    {
        string current = Path;
        // In folder mode the typed text is itself the start folder. Otherwise its parent folder is
        // used, for example C:\a\b.txt gives C:\a.
        string? initialDir = InitialDirectoryOf(current, isFolder: Mode == FlowPathFieldMode.Folder);
        var owner = Window.GetWindow(this);

        string? picked = Mode switch
        {
            FlowPathFieldMode.SaveFile =>
                FlowFileDialog.PickSaveFile(DialogTitle, Filter, initialDir, FileNameOf(current), owner,
                    DefaultExt, HistoryKey),
            FlowPathFieldMode.Folder =>
                FlowFolderDialog.PickFolder(DialogTitle, initialDir, owner, HistoryKey),
            _ =>
                FlowFileDialog.PickOpenFile(DialogTitle, Filter, initialDir, owner, HistoryKey)
        };

        // Both null and empty count as a cancel, and Path is left unchanged in that case.
        if (string.IsNullOrEmpty(picked)) return false;
        // SetCurrentValue keeps a binding on Path alive while the new value flows back through it.
        SetCurrentValue(PathProperty, picked);
        Picked?.Invoke(this, picked);
        return true;
    }

    /// <summary>
    /// 텍스트에서 대화 초기 폴더를 구한다(폴더면 자기 자신, 파일 경로면 그 폴더). 망가진 경로면 null. / Derives the dialog initial folder from the text (the folder itself for a folder, its parent folder for a file path). Null for a broken path.
    /// </summary>
    public static string? InitialDirectoryOf(string? text, bool isFolder = false)
    {
        string clean = Clean(text);
        if (clean.Length == 0) return null;
        try
        {
            // Invalid characters are rejected up front, so GetDirectoryName does not have to deal
            // with them.
            if (clean.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0) return null;
            string? dir = isFolder ? clean : System.IO.Path.GetDirectoryName(clean);
            // A root or bare file name gives an empty or null directory, and that is returned as
            // null.
            return string.IsNullOrEmpty(dir) ? null : dir;
        }
        // TR: 직접 입력된 망가진 경로는 로그만 남기고 null로 폴백한다(대화 상자가 기본 폴더를 쓴다). / EN: A broken typed path is only logged and falls back to null (the dialog uses its default folder).
        catch (Exception ex) when (ex is ArgumentException or PathTooLongException or NotSupportedException)
        {
            DorraTra.Core.Logging.DiagLog.Warn("FlowPathField", "초기 폴더 계산 실패: " + ex.Message);
            return null;
        }
    }

    /// <summary>양끝 공백과 따옴표 장식을 걷어 낸다. / Strips surrounding whitespace and decorative quotes.</summary>
    public static string Clean(string? text) => (text ?? string.Empty).Trim().Trim('"').Trim();

    // TR: 경로에서 파일명만 뽑는다. 망가진 경로면 null. / EN: Extracts only the file name from a path. Null for a broken path.
    private static string? FileNameOf(string text)
    {
        string clean = Clean(text);
        if (clean.Length == 0) return null;
        try { return System.IO.Path.GetFileName(clean); }
        catch (ArgumentException) { return null; }
    }

    // TR: 폴더/파일 모드에 맞는 툴팁을 고른다. / EN: Picks the tooltip matching folder/file mode.
    private void UpdateBrowseTip()
        => BrowseButton.ToolTip = Mode == FlowPathFieldMode.Folder
            ? Strings.PathField_BrowseFolderTip
            : Strings.PathField_BrowseFileTip;
}
