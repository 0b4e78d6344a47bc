using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using DorraTra.Core.Logging;

namespace DorraTra.UI.Views.Showcase;

/// <summary>
/// Module discovery for the dev workbench (Reflection, explicitly not a project reference).
/// </summary>
public static class FlowShowcaseModules
{
    /// <summary>Known module assemblies. Each one not already loaded is attempted via Assembly.Load
    /// (miss → skip-and-log, never a throw); module dlls found in AppContext.BaseDirectory are added to
    /// this set.</summary>
    public static readonly string[] KnownModuleAssemblies =
    [
        "DorraTra.Modules.Common",
        "DorraTra.Modules.Pdf",
        "DorraTra.Modules.Video",
        "DorraTra.Modules.Memo",
        "DorraTra.Modules.Snippets",
        "DorraTra.Modules.Schedule",
        "DorraTra.Modules.Environment",
        "DorraTra.Modules.FileIndex",
        "DorraTra.Modules.AskAi",
    ];

    /// <summary>Known modules that are never a [FlowShowcaseProvider] host.</summary>
    public static readonly string[] NonVisualModules = ["DorraTra.Modules.Text", "DorraTra.Modules.KoreanPdf"];

    /// <summary>
    /// Every module assembly the host can see that ships a [FlowShowcaseProvider]-marked
    /// IFlowShowcaseProvider. Already-loaded module assemblies are combined with the known names and the
    /// module dlls in the output directory; each assembly's custom attributes are then scanned and every
    /// marked provider is instantiated. Problems are collected as diagnostics and logged.
    /// </summary>
    public static (IReadOnlyList<IFlowShowcaseProvider> Providers, IReadOnlyList<string> Diagnostics) Discover()
    {
        var diagnostics = new List<string>();

        // Keyed by simple name, case-insensitive, so an assembly reached through loading, the
        // known list or a file name appears once.
        var assemblies = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            var name = asm.GetName().Name;
            // Only already-loaded assemblies with this prefix are kept; the prefix check is
            // ordinal and case-sensitive.
            if (name is not null && name.StartsWith("DorraTra.Modules.", StringComparison.Ordinal))
                assemblies[name] = asm;
        }

        // Known names and output-folder dlls are merged case-insensitively, so a file whose name
        // differs only in case does not add a second candidate.
        var candidateNames = new HashSet<string>(KnownModuleAssemblies, StringComparer.OrdinalIgnoreCase);
        try
        {
            // A failed folder scan is only logged; discovery continues with the known names.
            foreach (var dll in Directory.EnumerateFiles(AppContext.BaseDirectory, "DorraTra.Modules.*.dll"))
                candidateNames.Add(Path.GetFileNameWithoutExtension(dll));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagLog.Warn("Showcase", $"module folder scan failed: {ex.Message}");
        }
        foreach (var name in candidateNames)
        {
            // Already-loaded assemblies are not loaded a second time.
            if (assemblies.ContainsKey(name)) continue;
            try
            {
                assemblies[name] = Assembly.Load(new AssemblyName(name));
            }
            catch (Exception ex) when (ex is FileNotFoundException or FileLoadException or BadImageFormatException)
            {
                // A missing or unloadable module is logged at info level and skipped, never
                // thrown.
                DiagLog.Info("Showcase", $"module not shipped by this app: {name}");
            }
        }

        var found = new List<IFlowShowcaseProvider>();
        // Ordinal sort by name gives a stable scan order regardless of load order.
        foreach (var (name, asm) in assemblies.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            FlowShowcaseProviderAttribute[] attrs;
            // Reading the attributes can fail when a dependency is missing; that module is
            // recorded as a diagnostic and skipped.
            try { attrs = asm.GetCustomAttributes<FlowShowcaseProviderAttribute>().ToArray(); }
            catch (Exception ex) when (ex is TypeLoadException or FileNotFoundException or FileLoadException)
            {
                diagnostics.Add($"{name}: {ex.Message}");
                continue;
            }
            // Assemblies without the attribute are skipped before their module initializer is
            // forced to run.
            if (attrs.Length == 0) continue;

            try
            {
                // Forces the module initializer before providers are created; if it fails, a
                // diagnostic is recorded but providers are still instantiated.
                System.Runtime.CompilerServices.RuntimeHelpers.RunModuleConstructor(asm.ManifestModule.ModuleHandle);
            }
            catch (TypeInitializationException ex)
            {
                diagnostics.Add($"{name}: module initializer failed — {ex.InnerException?.Message}");
            }

            foreach (var attr in attrs)
            {
                try
                {
                    // A type that is not an IFlowShowcaseProvider becomes a diagnostic, not an
                    // exception.
                    if (Activator.CreateInstance(attr.ProviderType) is IFlowShowcaseProvider provider)
                        found.Add(provider);
                    else
                        diagnostics.Add($"{name}: {attr.ProviderType.FullName} does not implement IFlowShowcaseProvider");
                }
                catch (Exception ex) when (ex is MissingMethodException or System.Reflection.TargetInvocationException or MemberAccessException)
                {
                    // The inner exception's message is preferred, since constructor failures
                    // arrive wrapped in TargetInvocationException.
                    diagnostics.Add($"{name}: {attr.ProviderType.FullName} — {(ex.InnerException ?? ex).Message}");
                }
            }
        }
        foreach (var entry in diagnostics) DiagLog.Info("Showcase", entry ?? "");
        // Providers are sorted by ModuleName with ordinal comparison, so the catalog order does
        // not depend on assembly order.
        return (found.OrderBy(p => p.ModuleName, StringComparer.Ordinal).ToList(), diagnostics);
    }
}
