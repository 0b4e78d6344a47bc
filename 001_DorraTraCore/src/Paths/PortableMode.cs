/*
 * Portable mode is on when portable.flag exists in the application base directory. The check runs
 * lazily once per process, its result is kept, and any error counts as off.
 */
using System;
using System.IO;

namespace DorraTra.Core.Paths;

public static class PortableMode
{
    public const string FlagFileName = "portable.flag";

    private static readonly Lazy<bool> _isActive = new(Detect);

    public static bool IsActive => _isActive.Value;

    public static string FlagPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FlagFileName);

    private static bool Detect()
    {
        try
        {
            return File.Exists(FlagPath);
        }
        catch
        {
            return false;
        }
    }
}
