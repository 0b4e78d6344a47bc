namespace DorraTra.Platform.Elevation;

/// <summary>
/// Internal Dokan detection snapshot for callers outside the elevation layer.
/// </summary>
public sealed record DokanDriverStatus(
    DokanDriverState State,
    Version? Installed,
    bool RebootPending) {
    /// <summary>
    /// A pending reboot blocks mounting even when the driver reports Ok, since the installed state
    /// has not taken effect yet.
    /// </summary>
    public bool CanMount => State == DokanDriverState.Ok && !RebootPending;
}

/// <summary>
/// 已安裝的 Dokan 產品項目。
/// </summary>
public sealed record DokanProduct(string ProductCode, string DisplayName, string DisplayVersion);
