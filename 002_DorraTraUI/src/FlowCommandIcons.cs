/*
 * Supplies one WPF Geometry per menu command by forwarding each property to a FlowIcons member.
 * Every getter is expression-bodied, so it reads FlowIcons on each access, and this class holds no
 * state or cache of its own.
 */
using System.Windows.Media;

namespace DorraTra.UI;

/// <summary>
/// Maps menu commands to FlowIcons geometries, not to the MirerioIcons catalogue. Several commands
/// share one icon: About and Properties both use Info, and CheckUpdate and Refresh both use
/// Refresh.
/// </summary>
public static class FlowCommandIcons
{
    public static Geometry Exit => FlowIcons.WindowClose;
    public static Geometry Shortcuts => FlowIcons.Keyboard;
    public static Geometry CheckUpdate => FlowIcons.Refresh;
    public static Geometry About => FlowIcons.Info;
    public static Geometry Settings => FlowIcons.Settings;
    public static Geometry Help => FlowIcons.Help;
    public static Geometry New => FlowIcons.Plus;
    /// <summary>
    /// Open takes the External glyph; Folder is a separate command that returns FlowIcons.Folder.
    /// </summary>
    public static Geometry Open => FlowIcons.External;
    public static Geometry Run => FlowIcons.Play;
    public static Geometry Stop => FlowIcons.Stop;
    public static Geometry Edit => FlowIcons.Edit;
    public static Geometry Rename => FlowIcons.FileRename;
    public static Geometry Duplicate => FlowIcons.SquareStack;
    public static Geometry Cut => FlowIcons.Scissors;
    public static Geometry Copy => FlowIcons.Copy;
    public static Geometry Paste => FlowIcons.ClipboardPaste;
    public static Geometry Folder => FlowIcons.Folder;
    public static Geometry MoveUp => FlowIcons.ArrowUp;
    public static Geometry MoveDown => FlowIcons.ArrowDown;
    public static Geometry Pin => FlowIcons.Pin;
    public static Geometry Unpin => FlowIcons.PinOff;
    /// <summary>
    /// Export returns the Upload geometry and Import returns the Download geometry, not the
    /// reverse.
    /// </summary>
    public static Geometry Export => FlowIcons.Upload;
    public static Geometry Import => FlowIcons.Download;
    public static Geometry Properties => FlowIcons.Info;
    /// <summary>
    /// Returns the same FlowIcons.Refresh member as CheckUpdate, so replacing that glyph changes
    /// both commands at once.
    /// </summary>
    public static Geometry Refresh => FlowIcons.Refresh;
    public static Geometry Filter => FlowIcons.Filter;
    public static Geometry Delete => FlowIcons.Trash;
    public static Geometry Save => FlowIcons.Save;
    public static Geometry Find => FlowIcons.Search;
    public static Geometry Replace => FlowIcons.Replace;
    public static Geometry Undo => FlowIcons.Undo;
    public static Geometry Redo => FlowIcons.Redo;
    public static Geometry Hide => FlowIcons.EyeOff;
    public static Geometry Restart => FlowIcons.Restart;
}
