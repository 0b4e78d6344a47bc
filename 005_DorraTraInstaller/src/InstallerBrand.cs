using System.Windows.Media;

namespace DorraTra.Installer;

/// <summary>
/// The product shown at the top of the installer window. A null <see cref="Icon"/> uses the host
/// executable's icon.
/// </summary>
public sealed record InstallerBrand(string DisplayName, string Version, string Publisher, ImageSource? Icon = null);
