using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using DorraTra.Core.IO;
using DorraTra.Core.Logging;
using DorraTra.Core.Paths;

namespace DorraTra.Platform.Native
{
    /// <summary>
    /// 빌드에 내장한 네이티브 DLL(C API)을 풀어 <c>NativeLibrary.Load</c> 로 띄우고, 오너 어셈블리의 P/Invoke 해석에 등록한다.
    /// 풀어 둘 곳은 사용자 경로 아래의 내용 기반 해시 폴더(<c>FlowFolders.LocalRoot\&lt;앱 폴더&gt;\native\&lt;hash&gt;\</c>)다.
    /// 같은 바이트면 재사용하고, 파일은 임시 파일 → 이동으로 쓰므로 옛것을 덮어쓰지 않는다.
    /// </summary>
    public sealed class EmbeddedNativeLibrary
    {
        private readonly Assembly _owner;
        private readonly string _resourceName;
        private readonly string _fileName;
        private readonly string _appFolder;
        private readonly string _importName;
        private readonly object _gate = new();
        private bool _tried;
        private nint _handle;

        /// <summary>확인 표 디렉터리 이름 접미사.</summary>
        internal const string StampDirSuffix = ".stamps";

        /// <summary>확인 표 파일 접미사(<see cref="StampDirSuffix"/>).</summary>
        internal const string StampSuffix = ".ok";

        // 일시적일 수 있는 실패(IO 오류 · 접근 거부)만 이만큼 쉬었다 다시 시도한다.
        // 그 밖의 실패는 프로세스가 도는 동안 다시 시도하지 않는다.
        private static readonly TimeSpan TransientRetryDelay = TimeSpan.FromSeconds(30);
        private DateTime _retryAtUtc = DateTime.MaxValue;

        // 오너 어셈블리별 (가져오기 이름 → 핸들) — DllImport 해석기가 여기서 찾는다.
        private static readonly Dictionary<Assembly, Dictionary<string, nint>> Resolved = new();

        public EmbeddedNativeLibrary(Assembly owner, string resourceName, string fileName, string appFolder, string importName)
        {
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));
            _resourceName = resourceName;
            _fileName = fileName;
            _appFolder = appFolder;
            _importName = importName;
        }

        public NativeLoadFailure Failure { get; private set; }

        /// <summary>마지막 실패의 설명 — 성공하면 null.</summary>
        public string? Detail { get; private set; }

        /// <summary>실제로 불러온 파일 경로.</summary>
        public string? LoadedPath { get; private set; }

        /// <summary>DLL 이 올라와 있으면 true.</summary>
        public bool IsLoaded => _handle != IntPtr.Zero;

        /// <summary>
        /// DLL 을 풀어 불러오고 P/Invoke 해석에 등록한다. 한 번 시도한 뒤에는 그 결과를 돌려주되,
        /// 일시적 실패였다면 <see cref="TransientRetryDelay"/> 뒤에 다시 시도한다.
        /// </summary>
        /// <param name="validate">
        /// 불러온 뒤의 계약 검사 — <c>null</c> 을 돌려주면 통과, 아니면 그 사유로 등록을 풀고
        /// <see cref="NativeLoadFailure.AbiMismatch"/> 로 실패한다.
        /// </param>
        public bool EnsureLoaded(Func<string?>? validate = null)
        {
            lock (_gate)
            {
                // A loaded handle, or a permanent failure (retry time left at MaxValue), returns
                // the cached outcome. Only a transient failure whose delay has passed reaches a
                // new attempt.
                if (_tried && (_handle != IntPtr.Zero || DateTime.UtcNow < _retryAtUtc)) return _handle != IntPtr.Zero;
                if (_tried) DiagLog.Info("Native", _fileName + " 다시 불러오기 시도(지난번 일시적 실패)");
                _tried = true;
                _retryAtUtc = DateTime.MaxValue;
                try
                {
                    var path = Locate();
                    if (path is null) { Fail(NativeLoadFailure.Missing, _fileName + ": 빌드에 실리지 않음"); return false; }
                    _handle = NativeLibrary.Load(path);
                    LoadedPath = path;
                    // Registration happens before validation because the validate callback is
                    // expected to make P/Invoke calls that need the resolver.
                    Register(_owner, _importName, _handle);
                    var contractError = validate?.Invoke();
                    if (contractError is not null)
                    {
                        // The library is unregistered but not freed, so a later P/Invoke returns
                        // to resolver failure while the module stays mapped.
                        Register(_owner, _importName, IntPtr.Zero);
                        _handle = IntPtr.Zero;
                        Fail(NativeLoadFailure.AbiMismatch, contractError);
                        return false;
                    }
                    Failure = NativeLoadFailure.None;
                    Detail = null;
                    DiagLog.Info("Native", _fileName + " 불러옴: " + path);
                    return true;
                }
                catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or IOException or UnauthorizedAccessException or EntryPointNotFoundException or InvalidOperationException)
                {
                    _handle = IntPtr.Zero;
                    Fail(NativeLoadFailure.LoadFailed, ex.Message);
                    // Only IO and access errors schedule a retry. Bad images, missing entry points
                    // and hash mismatches stay failed for the process lifetime.
                    var transient = ex is IOException or UnauthorizedAccessException;
                    if (transient) _retryAtUtc = DateTime.UtcNow + TransientRetryDelay;
                    return false;
                }
            }
        }

        /// <summary>이미 불러온 DLL 의 핸들을 오너 어셈블리의 P/Invoke 해석에 등록한다. 핸들이 0 이면 등록을 지운다.</summary>
        public static void RegisterLoaded(Assembly owner, string importName, nint handle)
        {
            ArgumentNullException.ThrowIfNull(owner);
            ArgumentException.ThrowIfNullOrEmpty(importName);
            Register(owner, importName, handle);
        }

        private static void Register(Assembly owner, string importName, nint handle)
        {
            lock (Resolved)
            {
                if (!Resolved.TryGetValue(owner, out var map))
                {
                    map = new Dictionary<string, nint>(StringComparer.Ordinal);
                    Resolved[owner] = map;
                    var captured = map;
                    // The resolver is installed only once per assembly, because the runtime allows
                    // a single resolver per assembly. Later registrations only change the captured
                    // map.
                    NativeLibrary.SetDllImportResolver(owner, (name, _, _) =>
                    {
                        // Returning zero lets the runtime fall back to its default search for
                        // names that were never registered.
                        lock (Resolved) return captured.TryGetValue(name, out var h) ? h : IntPtr.Zero;
                    });
                }
                if (handle == IntPtr.Zero) map.Remove(importName);
                else map[importName] = handle;
            }
        }

        private void Fail(NativeLoadFailure kind, string detail)
        {
            Failure = kind;
            Detail = detail;
            DiagLog.Error("Native", $"{_fileName} 불러오기 실패({kind}): {detail}");
        }

        /// <summary>
        /// 내장 리소스를 사용자 경로(<see cref="FlowFolders.LocalRoot"/>)의 해시 폴더로 푼다 — 이미 풀어 둔 것이 맞으면 그대로 쓴다.
        /// 내장본이 없을 때만 EXE 옆의 같은 이름 파일을 쓴다.
        /// </summary>
        private string? Locate()
        {
            var besideExe = Path.Combine(AppContext.BaseDirectory, _fileName);
            using var res = _owner.GetManifestResourceStream(_resourceName);
            if (res is null)
            {
                if (File.Exists(besideExe))
                {
                    DiagLog.Warn("Native", _fileName + " 내장본이 없어 EXE 옆 파일을 씁니다: " + besideExe);
                    return besideExe;
                }
                return null;
            }
            // Seek 을 지원하지 않는 스트림은 전체를 메모리로 가져와 길이를 한 번만 재고, 그 버퍼에서 해시·출력을 모두 읽는다.
            if (!res.CanSeek)
            {
                // The buffer lets the stream be rewound for hashing and copying, and gives a
                // Length for the stamp key.
                using var mem = new MemoryStream();
                res.CopyTo(mem);
                return LocateFrom(mem);
            }
            return LocateFrom(res);
        }

        private string LocateFrom(System.IO.Stream res)
        {
            // 바이너리가 바뀌면 해시 폴더가 달라지므로 옛 파일을 지우거나 덮어쓰지 않아 잠긴 파일도 문제없다.
            var length = res.Length;
            var mvid = _owner.ManifestModule.ModuleVersionId;
            var rootDir = Path.Combine(FlowFolders.LocalRoot, _appFolder, "native");

            // 확인 표가 맞으면 내장본을 다시 해시하지 않고 풀어 둔 파일을 그대로 쓴다.
            // 표가 없거나 맞지 않으면 해시 폴더를 확인하고 필요하면 다시 푼다.
            var stampDir = Path.Combine(rootDir, _fileName + StampDirSuffix);
            // The key includes the module MVID, so a rebuilt owner assembly never reuses an old
            // stamp even if the resource length is unchanged.
            var stampKey = StampKey(mvid, _resourceName, length);
            var stampPath = Path.Combine(stampDir, stampKey + StampSuffix);
            if (TryReadStamp(stampPath, mvid, length, out var stampedHash))
            {
                // The folder name is the first 16 hex characters of the SHA-256, the same prefix
                // used for hashDir.
                var target = Path.Combine(rootDir, stampedHash[..16], _fileName);
                // The stamp check compares the length and the write time recorded when the file
                // was last verified. Any change to the file forces a full hash check.
                if (FileMatchesStamp(stampPath, target, mvid, length, stampedHash)) return target;
            }

            var hash = StreamHash(res);
            var hashDir = Path.Combine(rootDir, hash[..16]);
            var target2 = Path.Combine(hashDir, _fileName);
            // The length is checked before hashing to avoid reading a wrong-sized file.
            if (File.Exists(target2) && new FileInfo(target2).Length == length && FileHash(target2) == hash)
            {
                WriteStamp(stampPath, target2, mvid, length, hash);
                return target2;
            }
            Directory.CreateDirectory(hashDir);
            if (File.Exists(target2))
            {
                DiagLog.Warn("Native", "풀어 둔 " + _fileName + " 의 해시가 다름 — 다시 풉니다: " + target2);
                File.Delete(target2);
            }
            // The process id in the temp name keeps two processes that extract at the same time
            // from writing the same temp file.
            var temp = target2 + "." + Environment.ProcessId.ToString(CultureInfo.InvariantCulture) + ".tmp";
            // StreamHash left the position at 0, but it is set again so the copy never depends on
            // that.
            res.Position = 0;
            using (var fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                res.CopyTo(fs, 1 << 20);
            try
            {
                // 덮어쓰지 않고 이동한다(같은 이름의 파일이 있으면 File.Move 가 IOException).
                File.Move(temp, target2);
            }
            catch (IOException) when (File.Exists(target2))
            {
                // 다른 쪽이 먼저 옮겨 놓았다 — 목표 파일은 건드리지 않고 임시 파일만 치운다.
                File.Delete(temp);
            }
            // 옮긴 뒤의 바이트가 내장본과 다르면 그대로 로드하지 않게 실패로 본다.
            if (FileHash(target2) != hash)
                throw new InvalidOperationException("풀어 둔 " + _fileName + " 의 해시가 내장본과 다릅니다: " + target2);
            WriteStamp(stampPath, target2, mvid, length, hash);
            // Pruning runs only after a fresh extract, and only removes sibling folders that
            // contain this file name, so other libraries' folders are left alone.
            PruneOld(hashDir);
            return target2;
        }

        /// <summary>확인 표 이름 — (MVID · 리소스 이름 · 길이) SHA-256 의 앞 16자리.</summary>
        internal static string StampKey(Guid mvid, string resourceName, long length)
            => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(FormattableString.Invariant($"{mvid:N}|{resourceName}|{length}")))).ToLowerInvariant()[..16];

        /// <summary>확인 표 본문 — <see cref="TryReadStamp"/> 와 <see cref="FileMatchesStamp"/> 가 이 형식을 쓴다.</summary>
        internal static string StampText(Guid mvid, long length, string hash, long fileLength, long lastWriteUtcTicks)
            => FormattableString.Invariant($"v1|{mvid:N}|{length}|{hash}|{fileLength}|{lastWriteUtcTicks}");

        /// <summary>확인 표의 구조·식별 필드를 검증하고 해시를 읽는다 — 파일 길이·시각 필드는 <see cref="FileMatchesStamp"/>가 대조한다.</summary>
        internal static bool TryReadStamp(string stampPath, Guid mvid, long length, out string hash)
        {
            hash = "";
            try
            {
                if (!File.Exists(stampPath)) return false;
                var parts = File.ReadAllText(stampPath).Trim().Split('|');
                // The format must match StampText exactly: six fields starting with the version
                // tag, otherwise the stamp is ignored.
                if (parts.Length != 6 || parts[0] != "v1") return false;
                if (parts[1] != mvid.ToString("N") || parts[2] != length.ToString(CultureInfo.InvariantCulture)) return false;
                // The hash must be 64 hex characters, so the [..16] slice in LocateFrom cannot go
                // out of range.
                if (parts[3].Length != 64 || !parts[3].All(Uri.IsHexDigit)) return false;
                hash = parts[3].ToLowerInvariant();
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; } // 그냥 표가 없는 것처럼 취급 → 해시 폴더 경로
        }

        /// <summary>목표 파일의 길이 · 마지막 쓰기 시각이 확인 표와 같은지 — 파일 내용을 다시 읽지 않는다.</summary>
        internal static bool FileMatchesStamp(string stampPath, string target, Guid mvid, long length, string hash)
        {
            try
            {
                if (!File.Exists(target)) return false;
                var info = new FileInfo(target);
                if (info.Length != length) return false;
                // The stamp body is rebuilt from the file's current metadata and compared whole,
                // so any change in length or modification time invalidates it.
                return StampText(mvid, length, hash, info.Length, info.LastWriteTimeUtc.Ticks) == File.ReadAllText(stampPath).Trim();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        }

        // 확인 표는 원자적으로 쓰고, 실패해도 이번 호출의 결과를 바꾸지 않는다 — 다음 호출은 해시 폴더 경로로 다시 확인한다.
        private static void WriteStamp(string stampPath, string target, Guid mvid, long length, string hash)
        {
            try
            {
                var info = new FileInfo(target);
                Directory.CreateDirectory(Path.GetDirectoryName(stampPath)!);
                // The stamp records the target's metadata at the moment it was verified, which is
                // what FileMatchesStamp compares against later.
                AtomicFile.WriteAllText(stampPath, StampText(mvid, length, hash, info.Length, info.LastWriteTimeUtc.Ticks));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                DiagLog.Info("Native", Path.GetFileName(target) + " 확인 표 쓰기 실패(다음에 다시 확인): " + ex.Message);
            }
        }

        // 이 DLL 이 든 옛 해시 폴더를 치운다 — 쓰는 중이라 지우지 못하면 다음에 다시 시도한다.
        private void PruneOld(string keep)
        {
            var rootDir = Path.GetDirectoryName(keep);
            if (rootDir is null) return;
            foreach (var dir in Directory.GetDirectories(rootDir))
            {
                // The folder being kept is compared case-insensitively to match Windows path
                // rules.
                if (string.Equals(dir, keep, StringComparison.OrdinalIgnoreCase) || !File.Exists(Path.Combine(dir, _fileName))) continue;
                try { Directory.Delete(dir, true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    DiagLog.Info("Native", $"옛 {_fileName} 폴더는 쓰는 중이라 다음에 치웁니다: {dir} ({ex.Message})");
                }
            }
        }

        private static string FileHash(string path)
        {
            using var fs = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
        }

        /// <summary>스트림을 처음부터 해시하고 다시 처음으로 되돌린다.</summary>
        private static string StreamHash(System.IO.Stream s)
        {
            // Hashing starts from position 0 whatever the current position, and the stream is
            // rewound afterwards so the caller can copy it next.
            s.Position = 0;
            var h = Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
            s.Position = 0;
            return h;
        }
    }
}
