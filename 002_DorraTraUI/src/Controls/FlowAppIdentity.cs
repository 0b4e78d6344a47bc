using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DorraTra.UI.Controls
{
    /// <summary>
    /// Identity colors per tool: maps a known application id to the resource-key prefix of its tile, edge and
    /// ink brushes. App identity is distinct from <see cref="FlowAreaHue"/>: the AREA is where you are; the app
    /// is which tool it is.
    /// </summary>
    public static class FlowAppIdentity
    {
        /// <summary>Known id → token id (case-insensitive).</summary>
        private static readonly Dictionary<string, string> Ids = new(StringComparer.OrdinalIgnoreCase)
        {
            ["MirerioStudio"] = "MirerioStudio",
            ["MirerioModKit"] = "MirerioModKit",
            ["MirerioMapEditor"] = "MirerioMapEditor",
            ["PelbeDex"] = "PelbeDex",
            ["MirerioShell"] = "MirerioShell",
            ["MirerioLauncher"] = "MirerioShell",  // alias of the shell
            ["MirerioControl"] = "MirerioControl",
            ["MirerioTest"] = "MirerioTest",
            ["MirerioExamples"] = "MirerioExamples",
            ["TribeLand"] = "TribeLand",
            ["MirerioBuild"] = "MirerioBuild",
            ["MirerioTemplate"] = "MirerioTemplate",
            ["MirerioSpriteCli"] = "MirerioSpriteCli",
        };

        /// <summary>
        /// Resource-key prefix id for a known product, or null for an unknown one.
        /// </summary>
        public static string? TokenId(string? appId) =>
            appId != null && Ids.TryGetValue(appId.Trim(), out var id) ? id : null;

        /// <summary>"App" + id + <paramref name="part"/> + "Brush" key for a known product (e.g. part "Tile"), or
        /// null for an unknown one.</summary>
        public static string? BrushKey(string? appId, string part)
        {
            var id = TokenId(appId);
            // For example "MirerioLauncher" with part "Tile" gives "AppMirerioShellTileBrush",
            // because the launcher shares the shell's tokens.
            return id == null ? null : "App" + id + part + "Brush";
        }

        /// <summary>
        /// Paint a control in the product's color: background = its tile brush, border = its edge brush,
        /// foreground = its ink brush, as dynamic resource references. An unknown <paramref name="appId"/>
        /// leaves the control unchanged and returns false.
        /// </summary>
        public static bool Apply(Control target, string appId)
        {
            // A null target throws; an unknown id returns false before any property is touched.
            ArgumentNullException.ThrowIfNull(target);
            var id = TokenId(appId);
            if (id == null) return false;
            // Resource references rather than values let a theme swap recolor the control without
            // calling this again.
            target.SetResourceReference(Control.BackgroundProperty, "App" + id + "TileBrush");
            target.SetResourceReference(Control.BorderBrushProperty, "App" + id + "EdgeBrush");
            target.SetResourceReference(Control.ForegroundProperty, "App" + id + "InkBrush");
            return true;
        }
    }
}
