/*
 * Keeps a per-app switch for automatic updates as a JSON file holding a "disabled" list of
 * normalized app ids; any app not on that list counts as enabled. Read falls back to the Defaults
 * table when the file is missing or blank, and reports an Error for unreadable or corrupt content.
 * IsEnabled goes through a cached set that is reloaded when the path or the
 * SharedSettingsFile.Stamp value differs. Set and ReplaceDisabled both write through Mutate, which
 * edits the set inside SharedJsonFile.Update, records time and author, and drops the cache on
 * success.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DorraTra.Core.IO;
using DorraTra.Core.Logging;
using DorraTra.Core.Paths;

namespace DorraTra.Platform.Settings;

public static class AppAutoUpdatePolicy
{
	public const string FileName = "app-auto-update.json";

	/// <summary>
	/// A false value means updates start disabled for that app; keys compare ignoring case.
	/// </summary>
	public static readonly IReadOnlyDictionary<string, bool> Defaults =
		new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
		{
			["FlowVPN"] = false,
			["FlowCloudDrive"] = true,
		};

	/// <summary>
	/// Keys of Defaults whose value is false, sorted ignoring case; with the table above this is
	/// just FlowVPN.
	/// </summary>
	public static IReadOnlyList<string> DefaultDisabled { get; } =
		Defaults.Where(kv => !kv.Value).Select(kv => kv.Key)
			.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();

	public static string? PathOverride { get; set; }

	public static string FilePath =>
		PathOverride ?? Path.Combine(FlowFolders.ProgramData, "FlowSuite", FileName);

	/// <summary>
	/// Example: " FlowVPN2.exe " trims to "FlowVPN2.exe", loses ".exe" to give "FlowVPN2", then
	/// loses trailing digits to give "FlowVPN". Null gives "", and an all-digit id also ends up "".
	/// Letter case is kept; callers compare ignoring case.
	/// </summary>
	public static string NormalizeAppId(string? appId)
	{
		string s = (appId ?? "").Trim();
		if (s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) s = s[..^4];
		while (s.Length > 0 && char.IsDigit(s[^1])) s = s[..^1];
		return s;
	}

	public static bool IsEnabled(string? appId)
	{
		string key = NormalizeAppId(appId);
		// Null, blank or digits-only ids are treated as enabled without touching the file.
		if (key.Length == 0) return true;
		return !LoadDisabledCached().Contains(key);
	}

	public static Snapshot Read()
	{
		SharedReadStatus status = SharedFile.TryReadAllText(FilePath, out string text);
		// A missing or whitespace-only file means "no policy yet", so the defaults apply with no
		// Error.
		if (status == SharedReadStatus.Missing || (status == SharedReadStatus.Success && string.IsNullOrWhiteSpace(text)))
		{
			return new Snapshot(DefaultDisabled, null, null, null);
		}
		if (status != SharedReadStatus.Success)
		{
			// Other read statuses and parse failures return an empty list plus Error;
			// LoadDisabledCached turns that into the defaults.
			return new Snapshot(Array.Empty<string>(), null, null, $"read failed ({status})");
		}
		if (!TryParse(text, out HashSet<string> set, out DateTime? updated, out string? by, out string? error))
		{
			return new Snapshot(Array.Empty<string>(), null, null, error);
		}
		return new Snapshot(set.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList(), updated, by, null);
	}

	public static WriteResult Set(IEnumerable<string> appIds, bool enabled, string? by)
	{
		ArgumentNullException.ThrowIfNull(appIds);
		// Ids are normalized, empties dropped and case-insensitive duplicates merged; if none
		// remain, the file is not opened.
		List<string> ids = appIds.Select(NormalizeAppId).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		if (ids.Count == 0)
		{
			return WriteResult.Unchanged;
		}
		static bool MutateSet(HashSet<string> set, List<string> ids, bool enabled)
		{
			bool changed = false;
			foreach (string id in ids)
			{
				// Enabling removes the id from the disabled set and disabling adds it; re-applying
				// the current state leaves changed false and yields Unchanged.
				changed |= enabled ? set.Remove(id) : set.Add(id);
			}
			return changed;
		}
		return Mutate(set => MutateSet(set, ids, enabled), by);
	}

	public static WriteResult ReplaceDisabled(IEnumerable<string> disabledAppIds, string? by)
	{
		ArgumentNullException.ThrowIfNull(disabledAppIds);
		// An empty sequence is allowed and clears the list, turning every app on.
		HashSet<string> want = new(disabledAppIds.Select(NormalizeAppId).Where(x => x.Length > 0), StringComparer.OrdinalIgnoreCase);
		return Mutate(set =>
		{
			if (set.SetEquals(want)) return false;
			set.Clear();
			foreach (string id in want) set.Add(id);
			return true;
		}, by);
	}

	private static WriteResult Mutate(Func<HashSet<string>, bool> change, string? by)
	{
		string path = FilePath;
		string? failMessage = null;
		SharedJsonFile.UpdateResult result;
		try
		{
			result = SharedJsonFile.Update(path, obj =>
			{
				// A missing or null "disabled" key starts from the defaults, so the first write
				// keeps default-disabled apps unless the change removes them. A non-array value
				// reads as an empty set.
				HashSet<string> set = obj["disabled"] is null
					? new HashSet<string>(DefaultDisabled, StringComparer.OrdinalIgnoreCase)
					: ReadArray(obj["disabled"]);
				// Returning false tells the update callback that nothing changed.
				if (!change(set))
				{
					return false;
				}
				JsonArray arr = new();
				foreach (string id in set.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
				{
					arr.Add(id);
				}
				obj["disabled"] = arr;
				obj["updatedUtc"] = DateTime.UtcNow.ToString("o");
				// A blank author is stored as null; a longer one is cut to 120 characters.
				obj["by"] = string.IsNullOrWhiteSpace(by) ? null : by.Length > 120 ? by[..120] : by;
				return true;
			}, WriteOptions, createBackup: false);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
		{
			failMessage = ex.Message;
			// These I/O and permission errors are mapped to ReadFailed so they end as Failed, with
			// the message added to the warning.
			result = SharedJsonFile.UpdateResult.ReadFailed;
		}
		if (result is SharedJsonFile.UpdateResult.Success or SharedJsonFile.UpdateResult.FirstRun)
		{
			// Clearing the cache forces the next IsEnabled to re-read even if the file stamp looks
			// the same as before.
			lock (Lock)
			{
				_cachedStamp = null;
				_cachedDisabled = null;
			}
			DiagLog.Info(LogArea, "자동 업데이트 정책 바꿈(" + (by ?? "?") + ") → " + path);
			return WriteResult.Written;
		}
		if (result == SharedJsonFile.UpdateResult.Unchanged)
		{
			return WriteResult.Unchanged;
		}
		DiagLog.Warn(LogArea, $"자동 업데이트 정책을 쓰지 못함({result}{(failMessage == null ? "" : ": " + failMessage)}): {path}");
		return WriteResult.Failed;
	}

	private const string LogArea = "AppAutoUpdatePolicy";

	private static readonly object Lock = new();
	private static readonly JsonSerializerOptions WriteOptions = new(JsonSerializerOptions.Default) { WriteIndented = true };
	/// <summary>
	/// _cachedStamp, _cachedPath and _cachedDisabled form one cache entry and are only touched
	/// under Lock.
	/// </summary>
	private static (DateTime Time, long Length)? _cachedStamp;
	private static string? _cachedPath;
	private static HashSet<string>? _cachedDisabled;
	/// <summary>
	/// Limits the unreadable-file warning to once per run of failures; a good read resets it.
	/// </summary>
	private static bool _corruptLogged;

	private static HashSet<string> LoadDisabledCached()
	{
		lock (Lock)
		{
			string path = FilePath;
			(DateTime, long)? stamp = SharedSettingsFile.Stamp(path);
			// A hit needs a cached set, an equal stamp and the same path, so a PathOverride change
			// also misses.
			if (_cachedDisabled is not null && stamp.Equals(_cachedStamp) &&
				string.Equals(path, _cachedPath, StringComparison.OrdinalIgnoreCase))
			{
				return _cachedDisabled;
			}
			Snapshot snap = Read();
			if (snap.Error is not null)
			{
				if (!_corruptLogged)
				{
					_corruptLogged = true;
					DiagLog.Warn(LogArea, "정책 파일을 못 읽어 기본값(표 — 그 밖 전부 켬)으로 봄: " + path + " — " + snap.Error);
				}
				// The fallback is not cached, so every call re-reads the file until it becomes
				// readable again.
				return new HashSet<string>(DefaultDisabled, StringComparer.OrdinalIgnoreCase);
			}
			_corruptLogged = false;
			_cachedDisabled = new HashSet<string>(snap.Disabled, StringComparer.OrdinalIgnoreCase);
			_cachedStamp = stamp;
			_cachedPath = path;
			return _cachedDisabled;
		}
	}

	/// <summary>
	/// Fails only for invalid JSON, a non-object root or a non-array "disabled"; a missing
	/// "disabled" gives an empty set, so "{}" means every app is enabled.
	/// </summary>
	private static bool TryParse(string text, out HashSet<string> set, out DateTime? updated, out string? by, out string? error)
	{
		set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		updated = null;
		by = null;
		error = null;
		JsonNode? root;
		try
		{
			root = JsonNode.Parse(text);
		}
		catch (JsonException ex)
		{
			error = "corrupt: " + ex.Message;
			return false;
		}
		if (root is not JsonObject obj)
		{
			error = "corrupt: not an object";
			return false;
		}
		if (obj["disabled"] is JsonNode disabled && disabled is not JsonArray)
		{
			error = "corrupt: disabled is not an array";
			return false;
		}
		set = ReadArray(obj["disabled"]);
		// The timestamp is parsed round-trip and converted to UTC; a missing or unparsable value
		// leaves it null without failing.
		if (obj["updatedUtc"] is JsonValue uv && uv.TryGetValue<string>(out string? u)
			&& DateTime.TryParse(u, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime d))
		{
			updated = d.ToUniversalTime();
		}
		if (obj["by"] is JsonValue bv && bv.TryGetValue<string>(out string? b))
		{
			by = b;
		}
		return true;
	}

	/// <summary>
	/// Null or non-array input gives an empty set; non-string items are skipped, and each id is
	/// normalized, so "FlowVPN.exe" and "flowvpn" collapse to one entry.
	/// </summary>
	private static HashSet<string> ReadArray(JsonNode? n)
	{
		HashSet<string> set = new(StringComparer.OrdinalIgnoreCase);
		if (n is JsonArray arr)
		{
			foreach (JsonNode? item in arr)
			{
				if (item is JsonValue v && v.TryGetValue<string>(out string? id))
				{
					string key = NormalizeAppId(id);
					if (key.Length > 0) set.Add(key);
				}
			}
		}
		return set;
	}

	/// <summary>
	/// When Error is set, Disabled is empty and should not be taken as the policy.
	/// </summary>
	public sealed record Snapshot(IReadOnlyList<string> Disabled, DateTime? UpdatedUtc, string? By, string? Error);

	public enum WriteResult { Written, Unchanged, Failed }
}
