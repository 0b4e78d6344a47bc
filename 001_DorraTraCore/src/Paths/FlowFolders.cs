/*
 * Thin wrappers around Environment.GetFolderPath that name the per-user, machine-wide and system
 * folders this code uses. FlowAppData takes RoamingRoot and LocalRoot as its default per-user
 * roots. Every property calls GetFolderPath again on each access, so nothing is cached.
 */
using System;

namespace DorraTra.Core.Paths;

public static class FlowFolders
{
    public static string Get(Environment.SpecialFolder folder)
        => Environment.GetFolderPath(folder);

    /// <summary>
    /// The option chooses how GetFolderPath treats a folder that is missing, for example
    /// SpecialFolderOption.Create creates it.
    /// </summary>
    public static string Get(Environment.SpecialFolder folder, Environment.SpecialFolderOption option)
        => Environment.GetFolderPath(folder, option);

    public static string RoamingRoot => Get(Environment.SpecialFolder.ApplicationData);

    public static string LocalRoot => Get(Environment.SpecialFolder.LocalApplicationData);

    public static string ProgramData => Get(Environment.SpecialFolder.CommonApplicationData);

    public static string Desktop => Get(Environment.SpecialFolder.DesktopDirectory);

    public static string Documents => Get(Environment.SpecialFolder.MyDocuments);

    public static string Pictures => Get(Environment.SpecialFolder.MyPictures);

    public static string UserProfile => Get(Environment.SpecialFolder.UserProfile);

    public static string ProgramFiles => Get(Environment.SpecialFolder.ProgramFiles);

    public static string ProgramFilesX86 => Get(Environment.SpecialFolder.ProgramFilesX86);

    public static string WindowsDir => Get(Environment.SpecialFolder.Windows);

    public static string SystemDir => Get(Environment.SpecialFolder.System);

    public static string Programs => Get(Environment.SpecialFolder.Programs);
}
