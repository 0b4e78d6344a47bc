/*
 * Shows an avatar whose initials and fallback background are derived from DisplayName whenever it
 * changes. OnNameChanged computes up to two uppercase initials and hashes the name to one of eight
 * palette slots. ResolvePaletteBrush uses an application theme brush for that slot when one
 * exists, and otherwise a frozen built-in brush. Image, size, shape and corner radius are plain
 * properties that no code here reacts to.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

public class FlowAvatar : Control
{
    private const int PaletteSize = 8;

    /// <summary>
    /// Characters that split a name into words for initials, so hyphenated, underscored and dotted
    /// names give one initial per segment.
    /// </summary>
    private static readonly char[] InitialsSeparators = [' ', '\t', '-', '_', '.'];

    /// <summary>
    /// Declared before AutoBackgroundPropertyKey because static fields initialize in text order,
    /// and that key's default reads FallbackPalette[0].
    /// </summary>
    private static readonly SolidColorBrush[] FallbackPalette = BuildFallbackPalette();

    public static readonly DependencyProperty DisplayNameProperty =
        DependencyProperty.Register(
            nameof(DisplayName),
            typeof(string),
            typeof(FlowAvatar),
            new PropertyMetadata(string.Empty, OnNameChanged));

    public static readonly DependencyProperty ImageSourceProperty =
        DependencyProperty.Register(
            nameof(ImageSource),
            typeof(ImageSource),
            typeof(FlowAvatar),
            new PropertyMetadata(null));

    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(
            nameof(Size),
            typeof(FlowAvatarSize),
            typeof(FlowAvatar),
            new PropertyMetadata(FlowAvatarSize.Base));

    public static readonly DependencyProperty IsSquareProperty =
        DependencyProperty.Register(
            nameof(IsSquare),
            typeof(bool),
            typeof(FlowAvatar),
            new PropertyMetadata(false));

    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(
            nameof(CornerRadius),
            typeof(CornerRadius),
            typeof(FlowAvatar),
            new PropertyMetadata(new CornerRadius(0)));

    /// <summary>
    /// Initials and AutoBackground are read-only outside the control; OnNameChanged sets them
    /// through these keys. Until DisplayName first changes from its empty default, the registered
    /// defaults "?" and FallbackPalette[0] apply.
    /// </summary>
    private static readonly DependencyPropertyKey InitialsPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(Initials),
            typeof(string),
            typeof(FlowAvatar),
            new PropertyMetadata("?"));

    public static readonly DependencyProperty InitialsProperty = InitialsPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey AutoBackgroundPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(AutoBackground),
            typeof(Brush),
            typeof(FlowAvatar),
            new PropertyMetadata(FallbackPalette[0]));

    public static readonly DependencyProperty AutoBackgroundProperty = AutoBackgroundPropertyKey.DependencyProperty;

    // Standalone palette keeps this control usable outside the Application lifecycle
    // (tests, designer, before theme resources are merged).
    private static SolidColorBrush[] BuildFallbackPalette()
    {
        var colors = new Color[PaletteSize]
        {
            Color.FromRgb(0x63, 0x66, 0xF1),
            Color.FromRgb(0xEC, 0x48, 0x99),
            Color.FromRgb(0xF5, 0x9E, 0x0B),
            Color.FromRgb(0x10, 0xB9, 0x81),
            Color.FromRgb(0x14, 0xB8, 0xA6),
            Color.FromRgb(0x0E, 0xA5, 0xE9),
            Color.FromRgb(0xF4, 0x3F, 0x5E),
            Color.FromRgb(0x8B, 0x5C, 0xF6)
        };

        var brushes = new SolidColorBrush[PaletteSize];
        for (int i = 0; i < PaletteSize; i++)
        {
            brushes[i] = new SolidColorBrush(colors[i]);
            // A frozen brush is immutable, so one instance can be shared by every avatar and read
            // from any thread.
            brushes[i].Freeze();
        }

        return brushes;
    }

    static FlowAvatar()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowAvatar), new FrameworkPropertyMetadata(typeof(FlowAvatar)));
    }

    public string DisplayName
    {
        get => (string)(GetValue(DisplayNameProperty) ?? string.Empty);
        set => SetValue(DisplayNameProperty, value);
    }

    public ImageSource? ImageSource
    {
        get => (ImageSource?)GetValue(ImageSourceProperty);
        set => SetValue(ImageSourceProperty, value);
    }

    public FlowAvatarSize Size
    {
        get => (FlowAvatarSize)(GetValue(SizeProperty) ?? FlowAvatarSize.Base);
        set => SetValue(SizeProperty, value);
    }

    public bool IsSquare
    {
        get => (bool)(GetValue(IsSquareProperty) ?? false);
        set => SetValue(IsSquareProperty, value);
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)(GetValue(CornerRadiusProperty) ?? new CornerRadius(0));
        set => SetValue(CornerRadiusProperty, value);
    }

    public string Initials
    {
        get => (string)(GetValue(InitialsProperty) ?? "?");
        private set => SetValue(InitialsPropertyKey, value);
    }

    public Brush AutoBackground
    {
        get => (Brush)(GetValue(AutoBackgroundProperty) ?? FallbackPalette[0]);
        private set => SetValue(AutoBackgroundPropertyKey, value);
    }

    private static void OnNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FlowAvatar avatar)
        {
            return;
        }

        string name = e.NewValue as string ?? string.Empty;
        avatar.Initials = ComputeInitials(name);
        avatar.AutoBackground = ComputeAutoBackground(name);
    }

    /// <summary>
    /// Takes the first character of at most the first two words, upper-cased with invariant rules.
    /// "alpha-beta gamma" splits into alpha, beta and gamma and gives "AB"; "zed" gives "Z"; a name
    /// made only of separators, such as "..", gives "?".
    /// </summary>
    private static string ComputeInitials(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "?";
        }

        string[] parts = name.Split(InitialsSeparators, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return "?";
        }

        // Two stack characters are enough because the loop stops at two initials.
        Span<char> buf = stackalloc char[2];
        int written = 0;
        foreach (string part in parts)
        {
            if (part.Length == 0)
            {
                continue;
            }

            buf[written++] = char.ToUpperInvariant(part[0]);
            if (written == 2)
            {
                break;
            }
        }

        if (written == 0)
        {
            return "?";
        }

        return new string(buf[..written]);
    }

    /// <summary>
    /// Computes FNV-1a over the name's UTF-16 chars, so the same name always maps to the same slot.
    /// Because 8 divides 2^32, only the low three bits matter. For "A", the offset basis is 5 mod
    /// 8; XOR with 65 gives 4; multiplying by the prime (3 mod 8) gives 12, which is 4 mod 8. That
    /// is slot 4, key Avatar5Brush.
    /// </summary>
    private static Brush ComputeAutoBackground(string name)
    {
        string normalized = string.IsNullOrEmpty(name) ? "?" : name;
        uint hash = 2166136261u;
        foreach (char ch in normalized)
        {
            hash ^= ch;
            hash *= 16777619u;
        }

        // The unsigned modulo keeps the index in 0..7 before the cast.
        int index = (int)(hash % PaletteSize);
        return ResolvePaletteBrush(index);
    }

    /// <summary>
    /// A resource named Avatar1Brush through Avatar8Brush (slot plus one) overrides the built-in
    /// color. With no Application, or no Brush under that key, the fallback palette entry is
    /// returned.
    /// </summary>
    private static Brush ResolvePaletteBrush(int index)
    {
        Application? app = Application.Current;
        if (app is not null)
        {
            string key = $"Avatar{(index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)}Brush";
            if (app.TryFindResource(key) is Brush themed)
            {
                return themed;
            }
        }

        return FallbackPalette[index];
    }
}
