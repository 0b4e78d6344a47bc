/*
 * Plain mutable records for a cleanup pass: CleanScope says which folders and registration id to
 * act on, and CleanItem holds one entry's state; only Global computes anything.
 */
using System.IO;
namespace PelbeDex;

public sealed class CleanScope
{
    public string AppDir = Registration.DefaultAppDir;
    public string Home = Registration.DefaultHome;
    public string RegId = "PelbeDex";
    /// <summary>
    /// True only for the default registration id whose Home resolves to the default home, compared
    /// case-insensitively and ignoring a trailing backslash.
    /// </summary>
    public bool Global => RegId == "PelbeDex"
        && string.Equals(Path.GetFullPath(Home).TrimEnd('\\'), Path.GetFullPath(Registration.DefaultHome).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    public string? ProgramsRoot;

    public string? DesktopRoot;

    public bool DeferFailed;
}

public sealed class CleanItem
{
    public int Count;
    public bool Choice;
    public string? Result;
    public string? Why;
    public string Kind = "";
    public string Target = "";
    public long Bytes = -1;
    public bool On = true;
    public List<int> Pids = [];
}
