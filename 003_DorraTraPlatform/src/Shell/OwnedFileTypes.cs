/*
 * Registers a list of file extensions to one app in the per-user Software\Classes registry tree,
 * or under a caller-supplied root key, and takes them back again. Apply and Remove each build one
 * FileAssociation with shell notification turned off and handle each OwnedFileType on its own, so
 * a failure on one extension is logged and the loop moves on to the next. Both then merge the
 * association's own Changed flag into their result and send a single shell change notice, but only
 * when something changed and no root was given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using Microsoft.Win32;
using DorraTra.Core.Logging;

namespace DorraTra.Platform.Shell;

/// <summary>앱이 자기 것으로 여는 파일 형식 하나의 설명.</summary>
public sealed record OwnedFileType
{
    /// <summary>점 포함 소문자(".fcanvas").</summary>
    public required string Extension { get; init; }

    /// <summary>탐색기에 뜨는 형식 이름. 읽지 못하면 확장자를 대문자로 쓴다.</summary>
    public required Func<string> FriendlyName { get; init; }

    /// <summary>아이콘 경로 — null 이면 지정하지 않는다.</summary>
    public string? Icon { get; init; }

    /// <summary>기본 열기 프로그램을 이 앱으로 잡는다(기본값).</summary>
    public bool ClaimDefault { get; init; } = true;

    /// <summary>현재 기본 앱이 이 ProgId 들이면 그 자리를 넘겨받는다.</summary>
    public IReadOnlyList<string> TakeOverDefaultFrom { get; init; } = Array.Empty<string>();

    /// <summary>마우스 오른쪽 메뉴의 "○○로 열기" 문구. null 이면 메뉴에 넣지 않는다.</summary>
    public Func<string>? ContextVerbLabel { get; init; }
}

/// <summary>
/// 앱 설치/복구 때 자기 형식을 운영체제에 알려 주고(<see cref="Apply"/>), 제거 때 거둬들인다(<see cref="Remove"/>).
/// </summary>
public static class OwnedFileTypes
{
    private const string LogArea = "FileTypes";

    /// <summary>앱마다 다른 오른쪽 메뉴 동사 이름.</summary>
    public static string ContextVerbKey(string appId) => appId + ".Open";

    /// <summary>
    /// 형식들을 이 앱에 연결한다. 기본 열기 프로그램이 바뀌었거나 연결이 달라졌으면 true.
    /// <paramref name="root"/> 가 null 이면 현재 사용자 레지스트리에 쓰고 셸에 변경을 알린다.
    /// </summary>
    public static bool Apply(
        string appId,
        string appName,
        string exePath,
        IReadOnlyList<OwnedFileType> types,
        RegistryKey? root = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appId);
        ArgumentException.ThrowIfNullOrWhiteSpace(exePath);
        ArgumentNullException.ThrowIfNull(types);
        // An empty list returns false before any registry key is touched or any notice is sent.
        if (types.Count == 0) { return false; }

        bool changed = false;
        // NotifyShell is false so Register calls do not notify one by one; Apply sends at most one
        // notice after the loop.
        var association = new FileAssociation(appId, appName)
        {
            ExecutablePath = exePath,
            Root = root,
            NotifyShell = false,
            ApplicationDescription = appName,
        };

        foreach (var type in types)
        {
            try
            {
                // Remove builds the ProgId with the same call, so the default it releases is the
                // one claimed here.
                string progId = FileAssociation.ProgIdFor(appId, type.Extension);
                string name = SafeName(type);
                // If Register fails, the default claim and the context verb are skipped for this
                // extension only.
                if (!association.Register(type.Extension, name, type.Icon))
                {
                    DiagLog.Warn(LogArea, $"{appId}: {type.Extension} 연결 실패(사유는 위 진단 로그)");
                    continue;
                }

                if (type.ClaimDefault)
                {
                    // CreateSubKey makes Software\Classes if it is missing, which an empty root
                    // key needs.
                    using var classes = (root ?? Registry.CurrentUser).CreateSubKey("Software\\Classes");
                    using var extKey = classes.OpenSubKey(type.Extension);
                    // The old default is read before the claim, so changed is set only when the
                    // claim call returns true and the old value differs from progId, ignoring
                    // case. Running Apply again on an extension that is already claimed counts as
                    // no change.
                    string? previous = extKey?.GetValue("") as string;
                    if (FileAssociation.ClaimDefaultIfFree(classes, type.Extension, progId, type.TakeOverDefaultFrom)
                        && !string.Equals(previous, progId, StringComparison.OrdinalIgnoreCase))
                    {
                        changed = true;
                        DiagLog.Info(
                            LogArea,
                            $"{appId}: {type.Extension} 기본 열기 = {progId}{(string.IsNullOrEmpty(previous) ? "" : " (이전 " + previous + ")")}");
                    }
                }

                var label = type.ContextVerbLabel;
                if (label is not null)
                {
                    // The exe path and %1 are each quoted, so paths with spaces reach the app as
                    // single arguments.
                    association.RegisterContextVerb(
                        type.Extension,
                        ContextVerbKey(appId),
                        label(),
                        $"\"{exePath}\" \"%1\"",
                        null);
                }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException
                                           or IOException or InvalidOperationException or ArgumentException)
            {
                // Only the listed exception types are caught per extension; any other exception
                // ends the loop and escapes Apply.
                DiagLog.Error(LogArea, $"{appId}: {type.Extension} 연결 실패: {ex.GetType().Name}: {ex.Message}");
            }
        }

        // This adds whatever the FileAssociation recorded as changed to the default-claim changes.
        changed |= association.Changed;
        if (changed)
        {
            DiagLog.Info(
                LogArea,
                $"{appId}: 파일 형식 연결 맞춤({string.Join(", ", types.Select(t => t.Extension))}) → {exePath}");
            // With a supplied root the shell is not told, because the live per-user associations
            // were not written.
            if (root is null)
            {
                FileAssociation.NotifyAssociationsChanged();
            }
        }

        return changed;
    }

    /// <summary>
    /// 형식들의 연결을 거둬들인다 — 기본 열기가 우리 것일 때만 놓는다. 무엇이든 바뀌었으면 true.
    /// </summary>
    public static bool Remove(
        string appId,
        string appName,
        string exePath,
        IReadOnlyList<OwnedFileType> types,
        RegistryKey? root = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appId);
        ArgumentNullException.ThrowIfNull(types);
        // An empty list returns false with nothing removed.
        if (types.Count == 0) { return false; }

        bool changed = false;
        // Unlike Apply, exePath is not checked here and no ApplicationDescription is set.
        var association = new FileAssociation(appId, appName)
        {
            ExecutablePath = exePath,
            Root = root,
            NotifyShell = false,
        };

        foreach (var type in types)
        {
            try
            {
                // The key is opened writable. If Software\Classes is missing, classes is null:
                // nothing is released and no key is created.
                using (var classes = (root ?? Registry.CurrentUser).OpenSubKey("Software\\Classes", true))
                {
                    if (classes is not null
                        && FileAssociation.ReleaseDefaultIfOurs(classes, type.Extension, FileAssociation.ProgIdFor(appId, type.Extension)))
                    {
                        changed = true;
                    }
                }

                // Unregister runs whether or not the default was released.
                association.Unregister(type.Extension);
                // The verb is removed only for types that declare a label, which matches the
                // condition Apply used to add it.
                if (type.ContextVerbLabel is not null)
                {
                    association.UnregisterContextVerb(type.Extension, ContextVerbKey(appId));
                }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException
                                           or IOException or InvalidOperationException or ArgumentException)
            {
                DiagLog.Error(LogArea, $"{appId}: {type.Extension} 연결 해제 실패: {ex.GetType().Name}: {ex.Message}");
            }
        }

        // This runs once after every extension is handled, so it sees the final state.
        association.RemoveCapabilitiesIfEmpty();
        changed |= association.Changed;
        if (changed)
        {
            DiagLog.Info(LogArea, $"{appId}: 파일 형식 연결 해제({string.Join(", ", types.Select(t => t.Extension))})");
            if (root is null)
            {
                FileAssociation.NotifyAssociationsChanged();
            }
        }

        return changed;
    }

    /// <summary>
    /// FriendlyName is a delegate. On the two caught exceptions the name falls back to the
    /// extension without its dot, uppercased: ".fcanvas" becomes "FCANVAS". Other exceptions go
    /// back to Apply's filter.
    /// </summary>
    private static string SafeName(OwnedFileType type)
    {
        try
        {
            return type.FriendlyName();
        }
        catch (Exception ex) when (ex is MissingManifestResourceException or InvalidOperationException)
        {
            DiagLog.Warn(LogArea, $"{type.Extension} 형식 이름을 못 읽음 — 확장자로 표시: {ex.Message}");
            return type.Extension.TrimStart('.').ToUpperInvariant();
        }
    }
}
