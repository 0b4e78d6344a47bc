/*
 * Holds one offline pass as a JSON record: the app it covers, when it was issued and whether it
 * expires, and the algorithm, salt, iteration count and hash for checking a password against it.
 */
using System;
using System.Text.Json.Serialization;

namespace DorraTra.Core.Contracts;

/// <summary>
/// Offline pass record with its password hash parameters.
///
/// <see cref="ExpiresAt"/> null means no expiry.
/// </summary>
public sealed record OfflinePassPayload
{
    /// <summary>
    /// Defaults to 1 when the JSON has no "v" property.
    /// </summary>
    [JsonPropertyName("v")] public int V { get; init; } = 1;
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("app")] public string App { get; init; } = "";
    [JsonPropertyName("issuedAt")] public DateTime IssuedAt { get; init; }
    [JsonPropertyName("expiresAt")] public DateTime? ExpiresAt { get; init; }
    [JsonPropertyName("askEveryLaunch")] public bool AskEveryLaunch { get; init; }
    [JsonPropertyName("issuer")] public string Issuer { get; init; } = "";
    [JsonPropertyName("pwAlg")] public string PwAlg { get; init; } = "pbkdf2-sha256";
    [JsonPropertyName("pwIter")] public int PwIter { get; init; }
    [JsonPropertyName("pwSalt")] public string PwSalt { get; init; } = "";
    [JsonPropertyName("pwHash")] public string PwHash { get; init; } = "";
    /// <summary>
    /// Derived from ExpiresAt and marked JsonIgnore, so it is never written to or read from JSON.
    /// </summary>
    [JsonIgnore] public bool IsUnlimited => ExpiresAt is null;
}
