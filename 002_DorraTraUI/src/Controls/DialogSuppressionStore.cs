using System;
using System.Collections.Generic;
using System.IO;
using DorraTra.Core.IO;
using DorraTra.Core.Logging;
using DorraTra.Core.Paths;

namespace DorraTra.UI.Controls;

/// <summary>
/// 「다시 묻지 않음」으로 기억한 상자의 답(키 → <see cref="FlowDialogResult"/> 값). 앱마다 파일 하나,
/// 읽기·쓰기 실패는 로그만 남기고 상자를 다시 묻는 쪽으로 둔다.
/// </summary>
internal static class DialogSuppressionStore
{
    private const string LogArea = "DialogSuppression";
    private static readonly object Gate = new();
    private static JsonFileStore<DialogSuppressionData>? _store;

    private static JsonFileStore<DialogSuppressionData> Store
    {
        get
        {
            lock (Gate)
            {
                return _store ??= new JsonFileStore<DialogSuppressionData>(Path.Combine(FlowFolders.RoamingRoot, "DorraTra",
                    System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "DorraTra", "dialog-suppression.json"), null);
            }
        }
    }

    /// <summary>기억한 답. 없거나 읽지 못하면 null.</summary>
    public static int? GetRememberedResult(string key)
    {
        try
        {
            return Store.Load().Results.TryGetValue(key.Trim(), out int code) ? code : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or TimeoutException)
        {
            DiagLog.Warn(LogArea, $"읽기 실패({ex.GetType().Name}): {ex.Message}");
            return null;
        }
    }

    /// <summary>이 키의 답을 기억한다.</summary>
    public static void Remember(string key, int result)
    {
        try
        {
            Store.Update(d => { d.Results[key.Trim()] = result; return d; });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or TimeoutException)
        {
            DiagLog.Warn(LogArea, $"저장 실패({ex.GetType().Name}): {ex.Message}");
        }
    }
}

/// <summary><see cref="DialogSuppressionStore"/>의 파일 내용.</summary>
internal sealed class DialogSuppressionData
{
    public Dictionary<string, int> Results { get; set; } = new(StringComparer.Ordinal);
}
