using System;
using System.Collections.Generic;
using System.Linq;
using DorraTra.Core.Compat;

namespace DorraTra.Core.Contracts;

/// <summary>
/// Canonical names for the cross-app commands and read-only queries that the
/// hub, the host, and the session services send and receive.
///
/// Receive-side comparison maps old spellings to the canonical name. When
/// sending, peers that advertised the cmd.v2 capability get the new name;
/// other peers get the old spelling of a renamed command.
/// </summary>
public static class HubCommandNames
{
    public const string AppShow = "app.show";
    public const string AppRestart = "app.restart";
    public const string AppQuit = "app.quit";
    public const string RefreshStatus = "app.status_refresh";
    public const string ForceUpdate = "station.app_update";
    public const string ForceUpdateBatch = "station.app_update_batch";
    public const string UninstallApp = "station.app_uninstall";

    /// <summary>Capability key advertising that a peer accepts new-form names.</summary>
    public const string CapNamesV2 = "cmd.v2";

    /// <summary>
    /// Maps each old command spelling to its new name in lower case; when an old spelling repeats,
    /// the first row wins. Rows with an empty new name or a non-command kind are skipped.
    /// </summary>
    private static Dictionary<string, string> BuildAliases()
    {
        var table = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in LegacyNames.All)
            if (string.Equals(row.Kind, "command", StringComparison.OrdinalIgnoreCase)
                && row.New.Length > 0 && !table.ContainsKey(row.Old))
                table[row.Old] = row.New.ToLowerInvariant();
        return table;
    }

    /// <summary>
    /// The reverse map, used only when sending to peers without cmd.v2; if several old spellings
    /// share a new name, the first row's old spelling is used.
    /// </summary>
    private static Dictionary<string, string> BuildWireOld()
    {
        var table = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in LegacyNames.All)
            if (string.Equals(row.Kind, "command", StringComparison.OrdinalIgnoreCase)
                && row.New.Length > 0 && !table.ContainsKey(row.New))
                table[row.New] = row.Old;
        return table;
    }

    /// <summary>Any spelling maps to the lower-case canonical name.</summary>
    public static readonly IReadOnlyDictionary<string, string> Aliases = BuildAliases();
    private static readonly Dictionary<string, string> wireOld = BuildWireOld();

    /// <summary>Action tails that mark a name as a query.</summary>
    public static readonly IReadOnlyList<string> QueryActions = new[] { "status", "get", "versions", "names", "list" };

    /// <summary>Further names that count as queries.</summary>
    public static readonly IReadOnlyCollection<string> QueryExtras = new[]
    {
        RefreshStatus, "station.pc_alias_refresh",
    };

    /// <summary>
    /// A known alias gives its new name, any other name is trimmed and lower-cased, and null or
    /// blank gives an empty string.
    /// </summary>
    public static string Canonical(string? name)
    {
        var value = (name ?? "").Trim();
        if (value.Length == 0) return "";
        return Aliases.TryGetValue(value, out var canonical) ? canonical : value.ToLowerInvariant();
    }

    /// <summary>Old spelling maps to the new name; an unknown name passes through as-is, null becomes empty.</summary>
    public static string FromLegacy(string? text)
        => text is null ? "" : (Aliases.TryGetValue(text.Trim(), out var canonical) ? canonical : text);

    /// <summary>
    /// Two empty names never match, so a missing command name cannot match another missing one.
    /// </summary>
    public static bool Same(string? a, string? b)
    {
        var left = Canonical(a);
        return left.Length > 0 && string.Equals(left, Canonical(b), StringComparison.Ordinal);
    }

    /// <summary>Every spelling that means this command, canonical first.</summary>
    public static IEnumerable<string> AllNamesOf(string? canonical)
    {
        // The canonical form is yielded first even when it has no aliases, and an empty input
        // yields "".
        var wantCanonical = Canonical(canonical);
        yield return wantCanonical;
        foreach (var pair in Aliases)
            if (string.Equals(pair.Value, wantCanonical, StringComparison.Ordinal))
                yield return pair.Key;
    }

    /// <summary>
    /// The set ignores case, so a received name can be looked up in any casing without normalizing
    /// it first.
    /// </summary>
    public static HashSet<string> SetWithAliases(params string?[] names)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
            foreach (var spelling in AllNamesOf(name))
                set.Add(spelling);
        return set;
    }

    /// <summary>
    /// The name to put on the wire for a peer: new names go to v2-capable
    /// peers, and the old spellings of renamed names go to peers that never
    /// advertised the capability.
    /// </summary>
    public static string WireNameFor(string? name, bool peerKnowsNewNames)
    {
        var canonical = Canonical(name);
        // A v2-capable peer always gets the canonical name, and so does a new-only name sent to an
        // older peer.
        if (peerKnowsNewNames || canonical.Length == 0) return canonical;
        return wireOld.TryGetValue(canonical, out var old) ? old : canonical;
    }

    /// <summary>True for dotted names that have no older spelling at all.</summary>
    public static bool IsNewOnly(string? name)
    {
        var canonical = Canonical(name);
        // Undotted names never count as new-only, even when they have no old spelling.
        return canonical.Contains('.') && !wireOld.ContainsKey(canonical);
    }

    public static bool KnowsNewNames(IEnumerable<string>? caps)
        => caps is not null && caps.Any(c => string.Equals(c?.Trim(), CapNamesV2, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// "station.app_versions" splits at the last '.' or '_' and yields "versions", which counts as
    /// a query; a name with neither separator is tested whole.
    /// </summary>
    public static bool IsQuery(string? name)
    {
        var canonical = Canonical(name);
        if (canonical.Length == 0) return false;
        // The extra names are checked first because their tails, such as "refresh", are not in
        // QueryActions.
        if (QueryExtras.Contains(canonical, StringComparer.Ordinal)) return true;
        var cut = Math.Max(canonical.LastIndexOf('.'), canonical.LastIndexOf('_'));
        var action = cut >= 0 ? canonical[(cut + 1)..] : canonical;
        return QueryActions.Contains(action, StringComparer.Ordinal);
    }
}
