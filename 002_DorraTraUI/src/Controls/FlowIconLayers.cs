using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

/// <summary>
/// The parameters beside a shared ink — the coloured backdrop paths and the clip geometry around them.
/// Derived <see cref="Geometry"/> values are frozen and shared by every consumer.
/// </summary>
public sealed class FlowIconLayerSet
{
    /// <summary>Tinted backdrop path. Optional.</summary>
    public Geometry? Tint { get; init; }

    /// <summary>Solid backdrop. Optional.</summary>
    public Geometry? Solid { get; init; }

    public Geometry? Accent { get; init; }
    public Geometry? Inside { get; init; }
    public Geometry? Outside { get; init; }

    /// <summary>Small twin, drawn at or below <see cref="FlowIcon.SmallFormMaxSize"/>.</summary>
    public FlowIconLayerSet? Small { get; init; }

    /// <summary>Ink of the small twin.</summary>
    public Geometry? Ink { get; init; }

    /// <summary>Default tone. <see cref="FlowIcon.Tone"/> and app-level overrides take precedence.</summary>
    public FlowIconTone Tone { get; init; } = FlowIconTone.Neutral;
}

/// <summary>
/// Reverse lookup from an ink <see cref="Geometry"/> to its optional <see cref="FlowIconLayerSet"/> parameters.
///
/// Entries are keyed on the ink instance and parsed lazily into frozen geometry on first request. Any
/// ink without an entry simply has no layers. When no inside path is registered, the tint doubles as
/// the inside clip; the outside clip is derived from it by one Combine per distinct ink.
/// </summary>
public static class FlowIconLayers
{
    /// <summary>
    /// A later call for the same ink instance replaces its entry. Keys compare by reference, so an
    /// equal-looking geometry built separately is a different key.
    /// </summary>
    public static void Register(Geometry ink, string? tint, string? solid, string? accent,
        FlowIconTone tone,
        string? smallInk = null, string? smallTint = null, string? smallSolid = null, string? smallAccent = null,
        string? inside = null, string? smallInside = null)
    {
        ArgumentNullException.ThrowIfNull(ink);
        lock (_gate)
        {
            // The new Entry has Parsed null, so a re-registration is parsed afresh on the next
            // Get. Sets already handed out stay as they were.
            _map[ink] = new Entry
            {
                Tint = tint, Solid = solid, Accent = accent, Inside = inside,
                Tone = tone,
                SInk = smallInk, STint = smallTint, SSolid = smallSolid, SAccent = smallAccent,
                SInside = smallInside
            };
        }
    }

    /// <summary>Parsed layers for <paramref name="ink"/>, or null when none exist.</summary>
    public static FlowIconLayerSet? Get(Geometry? ink)
    {
        if (ink is null)
        {
            return null;
        }

        // Runs the generated registrations before the lookup, so a first Get never misses inks
        // that are registered in a static constructor.
        EnsureGenerated();

        lock (_gate)
        {
            if (!_map.TryGetValue(ink, out var e))
            {
                return null;
            }

            // Parsing happens once per entry under the lock; every later caller receives the same
            // frozen set.
            return e.Parsed ??= new FlowIconLayerSet
            {
                Tint = P(e.Tint), Solid = P(e.Solid), Accent = P(e.Accent),
                Tone = e.Tone,
                Inside = P(e.Inside) ?? (e.Tint is null ? null : P(e.Tint)),
                Outside = Out(P(e.Inside) ?? (e.Tint is null ? null : P(e.Tint))),
                Small = string.IsNullOrEmpty(e.SInk) ? null : new FlowIconLayerSet
                {
                    Ink = P(e.SInk), Tint = P(e.STint), Solid = P(e.SSolid), Accent = P(e.SAccent),
                    Tone = e.Tone,
                    Inside = P(e.SInside) ?? (e.STint is null ? null : P(e.STint)),
                    Outside = Out(P(e.SInside) ?? (e.STint is null ? null : P(e.STint)))
                }
            };
        }
    }

    /// <summary>
    /// Sets an app-level tone override for an ink geometry. <see cref="FlowIconTone.Auto"/> clears the
    /// override, returning to the registered tone.
    /// </summary>
    public static void SetAppTone(Geometry ink, FlowIconTone tone)
    {
        ArgumentNullException.ThrowIfNull(ink);
        lock (_gate)
        {
            if (tone == FlowIconTone.Auto)
            {
                // Removing the key is how Auto returns the ink to its registered tone; Auto is
                // never stored.
                _appTone.Remove(ink);
            }
            else
            {
                _appTone[ink] = tone;
            }
        }
    }

    /// <summary>
    /// Resolves the effective tone for an ink: app-level override if present, otherwise
    /// <paramref name="original"/>.
    /// </summary>
    internal static FlowIconTone ToneFor(Geometry ink, FlowIconTone original)
    {
        if (ink is null)
        {
            return original;
        }

        lock (_gate)
        {
            return _appTone.TryGetValue(ink, out var over) ? over : original;
        }
    }

    /// <summary>Number of ink geometries with registered layer parameters.</summary>
    public static int Count
    {
        get
        {
            EnsureGenerated();
            lock (_gate)
            {
                return _map.Count;
            }
        }
    }

    /// <summary>
    /// Null or empty strings mean the layer is absent. An invalid path string throws from
    /// Geometry.Parse.
    /// </summary>
    private static Geometry? P(string? d) => string.IsNullOrEmpty(d) ? null : Frozen(Geometry.Parse(d));

    /// <summary>Complement of <paramref name="inside"/> within the padded design square (-4 to 28).</summary>
    private static Geometry? Out(Geometry? inside)
        => inside is null ? null : Frozen(Geometry.Combine(_all, inside, GeometryCombineMode.Exclude, null));

    /// <summary>
    /// Frozen geometry can be shared across every control and read from any thread. A geometry that
    /// cannot freeze is returned unfrozen.
    /// </summary>
    private static Geometry Frozen(Geometry g)
    {
        if (g.CanFreeze)
        {
            g.Freeze();
        }

        return g;
    }

    /// <summary>Runs the generated registrations (a static constructor, so it executes once).</summary>
    private static void EnsureGenerated() => RuntimeHelpers.RunClassConstructor(typeof(FlowIcons).TypeHandle);

    private static readonly Dictionary<Geometry, Entry> _map = new(ReferenceEqualityComparer.Instance);
    private static readonly object _gate = new();
    /// <summary>
    /// The 32-unit square from -4 to 28 pads the 24-unit design grid by 4 on each side, so strokes
    /// near the edge stay inside the outside clip.
    /// </summary>
    private static readonly Geometry _all = Frozen(new RectangleGeometry(new(-4, -4, 32, 32)));

    /// <summary>App-level icon tone overrides keyed by ink reference equality.</summary>
    private static readonly Dictionary<Geometry, FlowIconTone> _appTone = new(ReferenceEqualityComparer.Instance);

    private sealed class Entry
    {
        public string? Tint, Solid, Accent, Inside, SInk, STint, SSolid, SAccent, SInside;
        public FlowIconTone Tone;
        public FlowIconLayerSet? Parsed;
    }
}
