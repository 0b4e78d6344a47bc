using System;
using System.Collections.Generic;

namespace DorraTra.Core.Contracts;

/// <summary>
/// The phase names an install/update/uninstall step passes through.
/// <see cref="Done"/>, <see cref="Failed"/> and <see cref="Canceled"/> end
/// the act.
/// </summary>
public static class InstallPhaseNames
{
    public const string Preparing = "preparing";
    public const string Downloading = "downloading";
    public const string Verifying = "verifying";
    public const string Closing = "closing";
    public const string Installing = "installing";
    public const string Confirming = "confirming";
    public const string Done = "done";
    public const string Failed = "failed";
    public const string Canceled = "canceled";

    /// <summary>The full, fixed set of phase names.</summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        Preparing, Downloading, Verifying, Closing, Installing, Confirming, Done, Failed, Canceled,
    };

    /// <summary>The names a progress row treats as the end of the act.</summary>
    public static readonly IReadOnlyList<string> Terminal = new[] { Done, Failed, Canceled };

    /// <summary>
    /// Lower-cases and canonicalizes one name so a comparison uses the word as
    /// written here (<c>cancelled</c> becomes <c>canceled</c>); null means the
    /// name is not one of the fixed phases.
    /// </summary>
    public static string? Normalize(string? phase)
    {
        // Trim and lower-case come before the lookup, so " Done " matches Done; blank or unknown
        // input returns null.
        var lower = (phase ?? "").Trim().ToLowerInvariant();
        // The British spelling is folded here because All holds only "canceled".
        if (lower == "cancelled") return Canceled;
        foreach (var known in All)
            if (known == lower) return known;
        return null;
    }

    /// <summary>True for <c>done</c>/<c>failed</c>/<c>canceled</c> in any spelling.</summary>
    public static bool IsTerminal(string? phase)
    {
        // A null from Normalize for an unknown phase makes this false, so an unrecognised phase
        // never ends the act.
        var canonical = Normalize(phase);
        return canonical == Done || canonical == Failed || canonical == Canceled;
    }
}
