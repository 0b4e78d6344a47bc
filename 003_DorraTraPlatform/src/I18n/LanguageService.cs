using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using DorraTra.Core.IO;
using DorraTra.Core.Logging;
using DorraTra.Core.Paths;

namespace DorraTra.Platform.I18n
{
    /// <summary>
    /// 언어(문화권) 선택과 저장을 한 곳에서 다룬다.
    /// <para>
    /// 선택한 언어는 <c>language.json</c>에 저장한다. 파일이 없거나 지원하지 않는 값을 담고 있으면 기본 언어로 시작한다.
    /// </para>
    /// <para>
    /// 호출 쓰레드의 전제: 문화권은 프로세스 단위이므로 읽는 쪽과 갈아끼우는 쪽이 같은 쓰레드(대체로 UI 쓰레드)라는 가정으로 둔다.
    /// </para>
    /// </summary>
    /// <example>
    /// <code>
    /// LanguageService.LoadAndApply();                // 앱 시작 시 한 번 — 보이기 전에
    /// LanguageService.Set(LanguageService.DefaultCode);
    ///
    /// var code = LanguageService.Current;            // "ko" / "en"   (잘못된 입력은 무시된다 → Available 참고)
    /// </code>
    /// </example>
    public static class LanguageService
    {
        /// <summary>지원 언어 표 — 코드 값과 표시 이름의 매핑.</summary>
        public sealed record Language(string Code, string Display);

        public static readonly IReadOnlyList<Language> Available = new[]
        {
            new Language("ko", "한국어"),
            new Language("en", "English"),
        };

        /// <summary>첫 실행·파일 손상 시의 폴백 언어 코드.</summary>
        public const string DefaultCode = "ko";

        private static readonly object _lock = new();
        private static string _current = DefaultCode;

        /// <summary>
        /// 언어가 바뀌었을 때 — 새 언어 코드를 인자로 준다.
        /// </summary>
        /// <remarks>
        /// 관찰자 예외는 삼킨다(DiagLog만 남김) — 핸들러가 예외를 낸다고 언어 선택 자체가 실패해서는 안 된다.
        /// </remarks>
        public static event EventHandler<string>? LanguageChanged;

        /// <summary>현재 언어 코드("ko", "en").</summary>
        public static string Current
        {
            get { lock (_lock) return _current; }
        }

        private static string FilePath
        {
            get
            {
                string dir = Path.Combine(FlowFolders.LocalRoot, "DorraTra");
                // The directory is created on every access, so both load and save can assume it
                // exists.
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "language.json");
            }
        }

        /// <summary>앱 시작 시 1회 호출 — 저장된 언어를 읽어 적용.</summary>
        public static void LoadAndApply() => Apply(LoadFromDisk() ?? DefaultCode, persist: false);

        /// <summary>
        /// 언어를 바꾸고 저장한다. 문화권 반영은 저장의 성공 여부와 무관하다(저장에 실패해도 이번 실행 동안에는 바뀐다).
        /// 반환값: true = 새 언어를 적용하고 저장했다, false = 지원하지 않는 코드라 채택하지 않았거나 저장에 실패했다.
        /// 저장 실패는 <see cref="LastSaveError"/>에 남긴다.
        /// </summary>
        public static bool Set(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return false; // 빈 요청 — 채택하지 않는다.
            // The comparison is ordinal and case-sensitive: "EN" is rejected.
            if (!Available.Any(l => l.Code == code))
                return false; // 지원하지 않는 코드 — 채택하지 않았다.
            return Apply(code, persist: true);
        }

        /// <summary>
        /// 마지막 <see cref="Set"/> 호출의 저장 실패. null=아직 저장 시도 없음 또는 성공.
        /// </summary>
        public static Exception? LastSaveError { get; private set; }

        /// <summary>
        /// 현재 문화권(<see cref="CultureInfo.CurrentCulture"/>)도 같이 적용할지. UI 문화권은 항상 적용한다(이게 표시 언어다).
        /// </summary>
        public static bool ApplyFormattingCulture { get; set; }

        /// <returns>true = persist=false 이거나 저장에 성공했다; false = 저장에 실패했다(문화권은 이미 바뀌었다).</returns>
        private static bool Apply(string code, bool persist)
        {
            // Set and LoadFromDisk only pass codes from Available. The invariant arm covers any
            // other direct caller.
            var culture = code switch
            {
                DefaultCode => new CultureInfo("ko-KR"),
                "en" => new CultureInfo("en-US"),
                _ => CultureInfo.InvariantCulture,           // 알 수 없는 코드 → 폴백(인보리언트)
            };
            // _current changes before the cultures are applied. A reader on another thread may see
            // the new code slightly before the culture switch.
            lock (_lock)
            {
                _current = code;
            }
            Thread.CurrentThread.CurrentUICulture = culture;
            // The default thread culture affects threads started afterward. Threads that already
            // exist keep their own culture.
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            if (ApplyFormattingCulture)
            {
                Thread.CurrentThread.CurrentCulture = culture;
                CultureInfo.DefaultThreadCurrentCulture = culture;
            }

            // A call that does not persist counts as success. Only a failed save makes the result
            // false.
            bool applied = persist == false;
            if (persist)
            {
                try
                {
                    SaveToDisk(code);
                    LastSaveError = null;   // 성공 — 이전 실패 표식을 걷는다
                    applied = true;
                }
                catch (Exception e)
                {
                    LastSaveError = e;
                    DiagLog.Warn("LanguageService", "SaveToDisk 실패: " + e.Message + "  path=" + Path.Combine(FlowFolders.LocalRoot, "DorraTra", "language.json"));
                }
            }

            // 관찰자 예외는 삼킨다(이벤트 문서).
            try { LanguageChanged?.Invoke(null, code); }
            catch (Exception e) { DiagLog.Warn("LanguageService", "LanguageChanged 핸들러 예외: " + e.GetType().Name + ": " + e.Message); }

            return applied;
        }

        private static string? LoadFromDisk()
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                string json = File.ReadAllText(FilePath, Encoding.UTF8);
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("code", out var c) &&
                    c.ValueKind == JsonValueKind.String)
                {
                    string code = c.GetString()!;
                    // A stored code must still be in Available. Anything else falls through to
                    // null, and the caller then uses DefaultCode.
                    if (Available.Any(l => l.Code == code))
                        return code;
                }
            }
            catch (Exception e)
            {
                // 오염된 설정(예: 기형 JSON)이면 폴백으로 DefaultCode("ko")를 쓰되,
                // 진단 시 원인 파악이 가능하도록 로그에 남긴다.
                DiagLog.Warn("LanguageService", "language.json 읽기 실패 → 기본값: " + e.GetType().Name + ": " + e.Message);
                try { DiagLog.Warn("LanguageService", $"language.json 읽기 실패 → 기본값({DefaultCode}): {e.GetType().Name}: {e.Message}"); }
                catch (Exception ex) { DiagLog.Warn("LanguageService", "DiagLog 실패: " + ex.Message); }
            }
            return null;
        }

        private static readonly JsonSerializerOptions _jsonOpts = new()
        {
            WriteIndented = true,
        };

        private static void SaveToDisk(string code)
        {
            // The file content has the form {"code": "en"}, which is the same property
            // LoadFromDisk reads.
            var payload = new { code };
            string json = JsonSerializer.Serialize(payload, _jsonOpts);
            // 부분 기록을 남기지 않도록 AtomicFile 로 쓴다.
            AtomicFile.WriteAllText(FilePath, json);
        }
    }
}
