/*
 * Keeps one shared game order in a JSON file and reads it back with fallbacks. Load returns
 * GameOrder.Resolve of the stored "order" array, or Resolve(null) when the file is missing,
 * unreadable, blank, not a JSON object, or has no array under that key. Save resolves the caller's
 * list first, then lets SharedJsonFile.Update replace only the "order" key on the current file
 * contents, so other keys survive.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using DorraTra.Core;
using DorraTra.Core.IO;
using DorraTra.Core.Paths;
using DorraTra.Platform.Settings;

namespace DorraTra.Platform.Games;

/// <summary>
/// Global game play order —— 檔案放在 ProgramData 共用根（見 <see cref="SharedPath"/>），
/// 同機各 App 共用這同一份，調一次全部生效。
///
/// 寫入走 <see cref="SharedJsonFile"/>：在最新檔上只套用這次的變更（<c>obj["order"] = …</c>），
/// 其餘鍵保留。
/// 讀取容錯：檔不存在、壞掉 —— 回退到純內建預設（<see cref="GameOrder.Resolve"/> 以 null 輸入）。
/// </summary>
public sealed class GameOrderStore {
    public const string FileName = "game-order.json";

    public GameOrderStore(string path) {
        ArgumentException.ThrowIfNullOrEmpty(path);
        FilePath = path;
    }

    public string FilePath { get; }

    /// <summary>PeldaDex 套件根的共用路徑；未設定則退回本機 ProgramData。</summary>
    public static string SharedPath {
        get {
            string? suite = Environment.GetEnvironmentVariable("PELDADEX_SUITE_DIR");
            // An unset or empty PELDADEX_SUITE_DIR falls back to the local root; for example, a
            // suite directory of D:\Suite gives D:\Suite\DorraTra\game-order.json.
            string root = string.IsNullOrEmpty(suite)
                ? Path.Combine(FlowFolders.LocalRoot, "DorraTra")
                : Path.Combine(suite, "DorraTra");
            return Path.Combine(root, FileName);
        }
    }

    public static GameOrderStore Shared => new(SharedPath);

    /// <summary>讀目前順序；讀不到 / 壞掉就給純內建預設。</summary>
    public IReadOnlyList<string> Load() {
        string json;
        if (SharedFile.TryReadAllText(FilePath, out json) != SharedReadStatus.Ok
            || string.IsNullOrWhiteSpace(json)) {
            return GameOrder.Resolve(null); // 檔案不存在 / 壞掉 → 純內建預設
        }

        // Only JsonException is caught here; read failures were already handled by the status
        // check above.
        try {
            if (JsonNode.Parse(json) is JsonObject obj && obj["order"] is JsonArray arr) {
                // Entries that are not JSON strings are passed to Resolve as null rather than
                // failing the whole load.
                return GameOrder.Resolve(arr.Select(n => (n as JsonValue)?.TryGetValue<string>(out string? v) == true ? v : null));
            }
        } catch (JsonException) {
            // 壞掉的 JSON → 一樣回退預設
        }
        return GameOrder.Resolve(null);
    }

    /// <summary>
    /// 把順序正規化（<see cref="GameOrder.Resolve"/>）後寫回；只改 "order" 鍵，其餘鍵保留。
    /// </summary>
    /// <param name="order">呼叫端這次想要的次序。</param>
    /// <returns>依 <see cref="SharedJsonFile.Update"/> 的結果回報這次是否完成寫入。</returns>
    public bool Save(IEnumerable<string> order) {
        List<string> clean = GameOrder.Resolve(order).ToList();

        string? dir = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrEmpty(dir)) {
            // The folder is created first so that Update can write the file on a first run.
            Directory.CreateDirectory(dir);
        }

        // 在最新檔上 read-modify-write：只改 "order"、其餘鍵保留。
        SharedJsonFile.UpdateResult result = SharedJsonFile.Update(
            FilePath,
            obj => {
                // 已存內容與這次完全一致就不碰檔。
                // JsonArray 的 Equals 是參照相等，所以做逐項比對。
                if (obj["order"] is JsonArray existing
                    && existing.Select(n => n?.ToString()).SequenceEqual(clean)) {
                    return false; // 已存意圖與這次完全一致 → 不碰檔
                }

                obj["order"] = new JsonArray(clean.Select(s => (JsonNode?)JsonValue.Create(s)).ToArray());
                return true;
            },
            null,
            true);

        // Only the Written and FirstRun results give true; any other UpdateResult gives false.
        return result == SharedJsonFile.UpdateResult.Written || result == SharedJsonFile.UpdateResult.FirstRun;
    }
}
