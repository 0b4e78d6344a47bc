/*
 * Holds a static catalogue of token rules for many languages, with a case-insensitive lookup by id
 * or alias. Each rule lists comment markers, string delimiters, keyword, type and constant word
 * sets, and flags. Word sets come from space-separated strings passed through Set, and a few
 * string rules are shared between entries. When the class initializes, it builds an index once
 * from All, and Find reads that index, returning null for names it does not know. Entries with a
 * Mode of Markup, Diff or Markdown carry no word lists, and the text entry has only names.
 */
using System.Collections.Generic;

namespace DorraTra.UI.Syntax;

/// <summary>
/// Every field is static readonly and assigned once during type initialization. Set is the only
/// helper the table uses, and BuildIndex runs once to fill ById from All.
/// </summary>
internal static class CodeLanguages
{
    /// <summary>
    /// Double-quoted string rule shared by most C-like entries and by JSON, YAML, INI, CSS and
    /// others. Its third argument is a backslash, which the C# entry also passes for its $" form;
    /// the raw and verbatim forms elsewhere pass null in that position.
    /// </summary>
    private static readonly StringSpec Dq = new("\"", "\"", '\\');
    /// <summary>
    /// Single-quoted counterpart of Dq, with the same backslash argument. YAML and TOML build their
    /// own single-quote rule with null instead, and PHP and Ruby add true as a fourth argument.
    /// </summary>
    private static readonly StringSpec Sq = new("'", "'", '\\');
    /// <summary>
    /// Backtick rule used by JavaScript, TypeScript and Bash. Unlike Dq and Sq it passes true as a
    /// fourth argument, as the triple-quoted and heredoc-like rules do. Go and SQL do not reuse it:
    /// each builds its own backtick rule with null in the third position.
    /// </summary>
    private static readonly StringSpec Backtick = new("`", "`", '\\', true);

    /// <summary>
    /// Splits a word list on single ' ' characters only, so tabs or newlines inside a list would
    /// not separate words. RemoveEmptyEntries drops the blanks that doubled or trailing spaces
    /// leave, and repeated words collapse, so the JavaScript types list, which names Math twice,
    /// yields one Math. With ci true, lookups ignore case ordinally, so Set("$true",
    /// true).Contains("$TRUE") is true. Otherwise "TRUE" and "true" are distinct words, which is
    /// why PHP's constants list both spellings.
    /// </summary>
    private static HashSet<string> Set(string words, bool ci = false) =>
        new(words.Split(' ', System.StringSplitOptions.RemoveEmptyEntries),
            ci ? System.StringComparer.OrdinalIgnoreCase : System.StringComparer.Ordinal);

    /// <summary>
    /// Type word list shared through a field, though the C# entry is its only user. The literal is
    /// three concatenated pieces, and the first two end in a space so words stay separate across
    /// the joins. Without that space "nuint" and "Task" would fuse into the single entry
    /// "nuintTask".
    /// </summary>
    private static readonly string CFamilyTypes =
        "int long short byte char float double bool string void var object dynamic decimal uint ulong ushort sbyte nint nuint " +
        "Task ValueTask List Dictionary IEnumerable IReadOnlyList HashSet Span ReadOnlySpan Memory Exception Console Math " +
        "String Int32 Int64 Boolean Double DateTime TimeSpan Guid Action Func Nullable Array Enum Type";

    /// <summary>
    /// Ordered table of every language, where each entry sets only the properties it needs. Case
    /// handling is given twice: once by CaseInsensitive on the entry and once by the ci flag on
    /// each Set call. PowerShell, SQL, INI and Dockerfile pass both. YAML is case-sensitive, so its
    /// constants spell out True, Yes and On beside true, yes and on. Order also matters to ById,
    /// because a later entry takes over any key it shares with an earlier one.
    /// </summary>
    public static readonly IReadOnlyList<LanguageSpec> All = new LanguageSpec[]
    {
        new()
        {
            // C# entry. Its string rules list the triple-quote, $@, @$, @ and $ forms before Dq;
            // each of those openers starts with or ends in a double quote, and """ begins with
            // Dq's own opener. Only the $" form keeps a backslash, while the raw and verbatim
            // forms pass null. The words true, false and null appear in both Keywords and
            // Constants, and TypeFollows holds new, class, struct, interface, enum, record, is and
            // as.
            Id = "csharp", DisplayName = "C#", Aliases = new[] { "cs", "c#", "csx" },
            LineComments = new[] { "//" }, BlockComments = new[] { ("/*", "*/") },
            Strings = new[] { new StringSpec("\"\"\"", "\"\"\"", null, true), new StringSpec("$@\"", "\"", null, true),
                new StringSpec("@$\"", "\"", null, true), new StringSpec("@\"", "\"", null, true), new StringSpec("$\"", "\"", '\\'), Dq, Sq },
            Keywords = Set("abstract as async await base break case catch checked class const continue default delegate do else enum event explicit extern false finally fixed for foreach get goto if implicit in init interface internal is lock namespace new nameof null operator out override params partial private protected public readonly record ref required return sealed set sizeof stackalloc static struct switch this throw true try typeof unchecked unsafe using value var virtual void volatile when where while yield with global file scoped"),
            Types = Set(CFamilyTypes), Constants = Set("true false null"), TypeFollows = Set("new class struct interface enum record is as"),
            Attributes = AttributeStyle.Bracket, Preprocessor = true,
        },
        new()
        {
            Id = "javascript", DisplayName = "JavaScript", Aliases = new[] { "js", "mjs", "cjs", "jsx" },
            LineComments = new[] { "//" }, BlockComments = new[] { ("/*", "*/") }, Strings = new[] { Backtick, Dq, Sq },
            Keywords = Set("async await break case catch class const continue debugger default delete do else export extends finally for from function if import in instanceof let new of return static super switch this throw try typeof var void while with yield get set as"),
            Types = Set("Array Object String Number Boolean Promise Map Set Date RegExp Error Symbol JSON Math console window document Math BigInt"),
            Constants = Set("true false null undefined NaN Infinity"), TypeFollows = Set("new class extends instanceof"),
            Attributes = AttributeStyle.At,
        },
        new()
        {
            Id = "typescript", DisplayName = "TypeScript", Aliases = new[] { "ts", "tsx", "mts", "cts" },
            LineComments = new[] { "//" }, BlockComments = new[] { ("/*", "*/") }, Strings = new[] { Backtick, Dq, Sq },
            Keywords = Set("abstract any as async await break case catch class const continue debugger declare default delete do else enum export extends finally for from function get if implements import in infer instanceof interface is keyof let module namespace never new of override package private protected public readonly return satisfies set static super switch this throw try type typeof unique var void while with yield"),
            Types = Set("string number boolean object symbol bigint unknown Array Object String Number Boolean Promise Map Set Date RegExp Error Record Partial Required Readonly Pick Omit console JSON Math"),
            Constants = Set("true false null undefined NaN Infinity"), TypeFollows = Set("new class extends implements instanceof interface type enum"),
            Attributes = AttributeStyle.At,
        },
        new()
        {
            Id = "python", DisplayName = "Python", Aliases = new[] { "py", "py3", "python3", "pyi" },
            LineComments = new[] { "#" }, Strings = new[] { new StringSpec("\"\"\"", "\"\"\"", '\\', true), new StringSpec("'''", "'''", '\\', true),
                new StringSpec("f\"", "\"", '\\'), new StringSpec("f'", "'", '\\'), new StringSpec("r\"", "\"", null), new StringSpec("r'", "'", null),
                new StringSpec("b\"", "\"", '\\'), new StringSpec("b'", "'", '\\'), new StringSpec("rb\"", "\"", null), new StringSpec("fr\"", "\"", null), Dq, Sq },
            Keywords = Set("and as assert async await break class continue def del elif else except finally for from global if import in is lambda nonlocal not or pass raise return try while with yield match case"),
            Types = Set("int float str bool list dict set tuple bytes object range print len type super self cls isinstance enumerate zip map filter sorted open Exception ValueError TypeError KeyError"),
            Constants = Set("True False None Ellipsis"), TypeFollows = Set("class"), Attributes = AttributeStyle.At,
        },
        new()
        {
            Id = "powershell", DisplayName = "PowerShell", Aliases = new[] { "ps1", "pwsh", "ps", "posh" }, CaseInsensitive = true,
            LineComments = new[] { "#" }, BlockComments = new[] { ("<#", "#>") },
            Strings = new[] { new StringSpec("@\"", "\"@", null, true), new StringSpec("@'", "'@", null, true), new StringSpec("\"", "\"", '`', true), new StringSpec("'", "'", null, true) },
            Keywords = Set("begin break catch class continue data define do dynamicparam else elseif end enum exit filter finally for foreach from function hidden if in param process return static switch throw trap try until using var while workflow -eq -ne -gt -ge -lt -le -like -notlike -match -notmatch -contains -notcontains -in -notin -and -or -not -xor -is -isnot -as -join -split -replace", true),
            Types = Set("string int bool switch array hashtable object pscustomobject void datetime", true),
            Constants = Set("$true $false $null", true), VariablePrefix = '$', DashOptions = true, DashInIdentifier = true, Attributes = AttributeStyle.Bracket,
        },
        new()
        {
            Id = "bash", DisplayName = "Bash", Aliases = new[] { "sh", "zsh", "shell", "console", "shell-session", "ksh" },
            LineComments = new[] { "#" }, Strings = new[] { new StringSpec("\"", "\"", '\\', true), new StringSpec("'", "'", null, true), Backtick },
            Keywords = Set("if then else elif fi for while until do done case esac in function select time return exit break continue local export readonly declare unset shift source alias set"),
            Types = Set("echo cd ls cat grep sed awk find xargs mkdir rm cp mv chmod chown curl wget tar sudo apt yum brew npm pip git docker python python3 node dotnet make cmake printf read test true false kill ps touch head tail sort uniq wc tr cut which"),
            Constants = Set("true false"), VariablePrefix = '$', DashOptions = true, DashInIdentifier = true,
        },
        new()
        {
            Id = "json", DisplayName = "JSON", Aliases = new[] { "jsonc", "json5" },
            LineComments = new[] { "//" }, BlockComments = new[] { ("/*", "*/") }, Strings = new[] { Dq }, Constants = Set("true false null"), KeyValueSeparator = ':',
        },
        new()
        {
            Id = "yaml", DisplayName = "YAML", Aliases = new[] { "yml" }, LineComments = new[] { "#" },
            Strings = new[] { Dq, new StringSpec("'", "'", null) }, Constants = Set("true false null yes no on off True False Null Yes No On Off ~"),
            KeyValueSeparator = ':', DashInIdentifier = true,
        },
        new()
        {
            Id = "toml", DisplayName = "TOML", LineComments = new[] { "#" },
            Strings = new[] { new StringSpec("\"\"\"", "\"\"\"", '\\', true), new StringSpec("'''", "'''", null, true), Dq, new StringSpec("'", "'", null) },
            Constants = Set("true false"), KeyValueSeparator = '=', SectionHeaders = true, DashInIdentifier = true,
        },
        new()
        {
            Id = "ini", DisplayName = "INI", Aliases = new[] { "cfg", "conf", "properties", "env", "dotenv" }, LineComments = new[] { ";", "#" },
            Strings = new[] { Dq, Sq }, Constants = Set("true false yes no on off", true), KeyValueSeparator = '=', SectionHeaders = true, DashInIdentifier = true, CaseInsensitive = true,
        },
        new() { Id = "html", DisplayName = "HTML", Aliases = new[] { "htm", "vue", "svelte" }, Mode = ScanMode.Markup },
        new() { Id = "xml", DisplayName = "XML", Aliases = new[] { "svg", "xsd", "xsl", "xslt", "plist", "csproj", "props", "targets", "resx" }, Mode = ScanMode.Markup },
        new() { Id = "xaml", DisplayName = "XAML", Aliases = new[] { "axaml" }, Mode = ScanMode.Markup },
        new()
        {
            Id = "css", DisplayName = "CSS", BlockComments = new[] { ("/*", "*/") }, Strings = new[] { Dq, Sq },
            Keywords = Set("@media @import @font-face @keyframes @supports @layer @container @page important !important inherit initial unset none auto"),
            Constants = Set("px em rem vh vw vmin vmax deg ms s fr"), CssRules = true, DashInIdentifier = true, Attributes = AttributeStyle.At,
        },
        new()
        {
            Id = "scss", DisplayName = "SCSS", Aliases = new[] { "sass", "less" }, LineComments = new[] { "//" }, BlockComments = new[] { ("/*", "*/") },
            Strings = new[] { Dq, Sq }, CssRules = true, DashInIdentifier = true, VariablePrefix = '$', Attributes = AttributeStyle.At,
            Keywords = Set("@media @import @font-face @keyframes @supports @mixin @include @extend @if @else @each @for @while @function @return @use @forward !important inherit initial none auto"),
        },
        new()
        {
            Id = "c", DisplayName = "C", Aliases = new[] { "h" }, LineComments = new[] { "//" }, BlockComments = new[] { ("/*", "*/") }, Strings = new[] { Dq, Sq }, Preprocessor = true,
            Keywords = Set("auto break case const continue default do else enum extern for goto if inline register restrict return sizeof static struct switch typedef union volatile while _Bool _Complex _Atomic"),
            Types = Set("int long short char float double void unsigned signed size_t ssize_t int8_t int16_t int32_t int64_t uint8_t uint16_t uint32_t uint64_t bool FILE"),
            Constants = Set("NULL true false EOF"), TypeFollows = Set("struct enum union"),
        },
        new()
        {
            Id = "cpp", DisplayName = "C++", Aliases = new[] { "c++", "cc", "cxx", "hpp", "hh", "hxx", "cu", "ino" }, LineComments = new[] { "//" }, BlockComments = new[] { ("/*", "*/") },
            Strings = new[] { new StringSpec("R\"(", ")\"", null, true), Dq, Sq }, Preprocessor = true,
            Keywords = Set("alignas alignof and asm auto break case catch class co_await co_return co_yield concept const consteval constexpr constinit const_cast continue decltype default delete do dynamic_cast else enum explicit export extern final for friend goto if inline mutable namespace new noexcept not operator or override private protected public register reinterpret_cast requires return sizeof static static_assert static_cast struct switch template this thread_local throw try typedef typeid typename union using virtual volatile while"),
            Types = Set("int long short char char8_t char16_t char32_t wchar_t float double void unsigned signed bool size_t string vector map unordered_map set list array deque optional variant tuple pair shared_ptr unique_ptr weak_ptr string_view span int8_t int16_t int32_t int64_t uint8_t uint16_t uint32_t uint64_t std cout cin endl"),
            Constants = Set("nullptr NULL true false"), TypeFollows = Set("new class struct enum union typename"),
        },
        new()
        {
            Id = "java", DisplayName = "Java", LineComments = new[] { "//" }, BlockComments = new[] { ("/*", "*/") }, Strings = new[] { new StringSpec("\"\"\"", "\"\"\"", '\\', true), Dq, Sq }, Attributes = AttributeStyle.At,
            Keywords = Set("abstract assert break case catch class const continue default do else enum extends final finally for goto if implements import instanceof interface native new package private protected public return static strictfp super switch synchronized this throw throws transient try var void volatile while record sealed permits yield"),
            Types = Set("int long short byte char float double boolean String Object Integer Long Double Boolean List ArrayList Map HashMap Set HashSet Optional Stream System Math Exception RuntimeException Thread Runnable"),
            Constants = Set("true false null"), TypeFollows = Set("new class extends implements instanceof interface enum record throws"),
        },
        new()
        {
            Id = "kotlin", DisplayName = "Kotlin", Aliases = new[] { "kt", "kts" }, LineComments = new[] { "//" }, BlockComments = new[] { ("/*", "*/") }, Strings = new[] { new StringSpec("\"\"\"", "\"\"\"", null, true), Dq, Sq }, Attributes = AttributeStyle.At,
            Keywords = Set("abstract actual annotation as break by catch class companion const constructor continue crossinline data do dynamic else enum expect external final finally for fun get if import in infix init inline inner interface internal is lateinit noinline object open operator out override package private protected public reified return sealed set super suspend tailrec this throw try typealias val var vararg when where while"),
            Types = Set("Int Long Short Byte Char Float Double Boolean String Unit Any Nothing List MutableList Map MutableMap Set Array IntArray Pair Triple"),
            Constants = Set("true false null"), TypeFollows = Set("class interface object enum is as"),
        },
        new()
        {
            Id = "go", DisplayName = "Go", Aliases = new[] { "golang" }, LineComments = new[] { "//" }, BlockComments = new[] { ("/*", "*/") }, Strings = new[] { new StringSpec("`", "`", null, true), Dq, Sq },
            Keywords = Set("break case chan const continue default defer else fallthrough for func go goto if import interface map package range return select struct switch type var"),
            Types = Set("int int8 int16 int32 int64 uint uint8 uint16 uint32 uint64 uintptr float32 float64 complex64 complex128 string bool byte rune error any make new len cap append copy delete panic recover print println fmt"),
            Constants = Set("true false nil iota"), TypeFollows = Set("type struct chan map"),
        },
        new()
        {
            Id = "rust", DisplayName = "Rust", Aliases = new[] { "rs" }, LineComments = new[] { "//" }, BlockComments = new[] { ("/*", "*/") },
            Strings = new[] { new StringSpec("r#\"", "\"#", null, true), new StringSpec("b\"", "\"", '\\', true), new StringSpec("\"", "\"", '\\', true) }, Attributes = AttributeStyle.HashBracket,
            Keywords = Set("as async await break const continue crate dyn else enum extern fn for if impl in let loop match mod move mut pub ref return self Self static struct super trait type unsafe use where while"),
            Types = Set("i8 i16 i32 i64 i128 isize u8 u16 u32 u64 u128 usize f32 f64 bool char str String Vec Option Result Box Rc Arc HashMap HashSet Some None Ok Err println eprintln vec format"),
            Constants = Set("true false"), TypeFollows = Set("struct enum trait impl type dyn"),
        },
        new()
        {
            Id = "swift", DisplayName = "Swift", LineComments = new[] { "//" }, BlockComments = new[] { ("/*", "*/") }, Strings = new[] { new StringSpec("\"\"\"", "\"\"\"", '\\', true), Dq }, Attributes = AttributeStyle.At,
            Keywords = Set("associatedtype class deinit enum extension fileprivate func import init inout internal let open operator private protocol public rethrows static struct subscript typealias var break case continue default defer do else fallthrough for guard if in repeat return switch where while as async await catch is nil super self Self throw throws try some any"),
            Types = Set("Int Double Float String Bool Character Array Dictionary Set Optional Void Any AnyObject Error Result"),
            Constants = Set("true false nil"), TypeFollows = Set("class struct enum protocol extension as is"),
        },
        new()
        {
            Id = "php", DisplayName = "PHP", LineComments = new[] { "//", "#" }, BlockComments = new[] { ("/*", "*/") }, Strings = new[] { new StringSpec("\"", "\"", '\\', true), new StringSpec("'", "'", '\\', true) }, Attributes = AttributeStyle.Bracket,
            Keywords = Set("abstract and array as break callable case catch class clone const continue declare default do echo else elseif empty enddeclare endfor endforeach endif endswitch endwhile enum extends final finally fn for foreach function global goto if implements include include_once instanceof insteadof interface isset list match namespace new or print private protected public readonly require require_once return static switch throw trait try unset use var while xor yield"),
            Types = Set("int float string bool array object mixed void null iterable self parent static"),
            Constants = Set("true false null TRUE FALSE NULL"), TypeFollows = Set("new class extends implements instanceof"), VariablePrefix = '$',
        },
        new()
        {
            Id = "ruby", DisplayName = "Ruby", Aliases = new[] { "rb" }, LineComments = new[] { "#" }, BlockComments = new[] { ("=begin", "=end") }, Strings = new[] { new StringSpec("\"", "\"", '\\', true), new StringSpec("'", "'", '\\', true) }, VariablePrefix = '@',
            Keywords = Set("alias and begin break case class def defined? do else elsif end ensure for if in module next not or redo rescue retry return self super then undef unless until when while yield require require_relative include extend attr_accessor attr_reader attr_writer private public protected raise puts p print lambda proc"),
            Types = Set("String Integer Float Array Hash Symbol Object Kernel Class Module Proc Range Time File"),
            Constants = Set("true false nil"), TypeFollows = Set("class module"),
        },
        new()
        {
            Id = "sql", DisplayName = "SQL", Aliases = new[] { "mysql", "postgres", "postgresql", "sqlite", "tsql", "plsql", "mssql" }, CaseInsensitive = true,
            LineComments = new[] { "--" }, BlockComments = new[] { ("/*", "*/") }, Strings = new[] { new StringSpec("'", "'", null, true), Dq, new StringSpec("`", "`", null) },
            Keywords = Set("select from where insert into values update set delete create table alter drop index view trigger procedure function returns begin end declare if else while as and or not in is null distinct group by order having limit offset join inner left right full outer on union all exists between like case when then top with recursive primary key foreign references unique default check constraint cascade truncate grant revoke commit rollback transaction asc desc into using returning over partition window row rows range unbounded preceding following current explain analyze show describe use database schema",
                true),
            Types = Set("int integer bigint smallint tinyint decimal numeric float real double varchar nvarchar char nchar text ntext date datetime datetime2 timestamp time boolean bool bit blob json jsonb uuid serial bigserial money count sum avg min max coalesce cast convert now getdate concat substring upper lower trim length len round abs isnull ifnull nullif", true),
            Constants = Set("true false null", true),
        },
        new()
        {
            Id = "lua", DisplayName = "Lua", LineComments = new[] { "--" }, BlockComments = new[] { ("--[[", "]]") }, Strings = new[] { new StringSpec("[[", "]]", null, true), Dq, Sq },
            Keywords = Set("and break do else elseif end for function goto if in local not or repeat return then until while"),
            Types = Set("print pairs ipairs type tostring tonumber require table string math io os coroutine setmetatable getmetatable error pcall select next rawget rawset"),
            Constants = Set("true false nil"),
        },
        new()
        {
            Id = "dart", DisplayName = "Dart", LineComments = new[] { "//" }, BlockComments = new[] { ("/*", "*/") }, Strings = new[] { new StringSpec("'''", "'''", '\\', true), new StringSpec("\"\"\"", "\"\"\"", '\\', true), Dq, Sq }, Attributes = AttributeStyle.At,
            Keywords = Set("abstract as assert async await break case catch class const continue covariant default deferred do dynamic else enum export extends extension external factory final finally for get hide if implements import in interface is late library mixin new on operator part required rethrow return sealed set show static super switch sync this throw try typedef var void while with yield base when"),
            Types = Set("int double num String bool List Map Set Future Stream Object Widget BuildContext Iterable Function Null Never"),
            Constants = Set("true false null"), TypeFollows = Set("new class extends implements with is as enum mixin"),
        },
        new()
        {
            Id = "r", DisplayName = "R", Aliases = new[] { "rscript" }, LineComments = new[] { "#" }, Strings = new[] { Dq, Sq },
            Keywords = Set("if else repeat while function for in next break library require return"),
            Types = Set("c print paste paste0 length data.frame list vector matrix mean sum sd median nrow ncol names rownames colnames apply lapply sapply ggplot aes read.csv write.csv"),
            Constants = Set("TRUE FALSE NULL NA NaN Inf T F"),
        },
        new()
        {
            Id = "dockerfile", DisplayName = "Dockerfile", Aliases = new[] { "docker", "containerfile" }, CaseInsensitive = true, LineComments = new[] { "#" },
            Strings = new[] { Dq, Sq }, VariablePrefix = '$', DashOptions = true, DashInIdentifier = true,
            Keywords = Set("FROM RUN CMD LABEL MAINTAINER EXPOSE ENV ADD COPY ENTRYPOINT VOLUME USER WORKDIR ARG ONBUILD STOPSIGNAL HEALTHCHECK SHELL AS", true),
        },
        new()
        {
            Id = "makefile", DisplayName = "Makefile", Aliases = new[] { "make", "mk", "gnumakefile" }, LineComments = new[] { "#" }, Strings = new[] { Dq, Sq },
            VariablePrefix = '$', DashOptions = true, DashInIdentifier = true, Makefile = true,
            Keywords = Set("ifeq ifneq ifdef ifndef else endif include define endef export unexport override vpath"),
            Types = Set(".PHONY .DEFAULT .SUFFIXES .PRECIOUS .SILENT"),
        },
        new() { Id = "diff", DisplayName = "Diff", Aliases = new[] { "patch", "udiff" }, Mode = ScanMode.Diff },
        new() { Id = "markdown", DisplayName = "Markdown", Aliases = new[] { "md", "mdx" }, Mode = ScanMode.Markdown },
        new()
        {
            Id = "http", DisplayName = "HTTP", Strings = new[] { Dq },
            Keywords = Set("GET POST PUT PATCH DELETE HEAD OPTIONS TRACE CONNECT HTTP/1.0 HTTP/1.1 HTTP/2 HTTP/3"),
            KeyValueSeparator = ':', DashInIdentifier = true,
        },
        new()
        {
            Id = "matlab", DisplayName = "MATLAB", Aliases = new[] { "octave" }, LineComments = new[] { "%" }, BlockComments = new[] { ("%{", "%}") }, Strings = new[] { Dq, Sq },
            Keywords = Set("break case catch classdef continue else elseif end for function global if otherwise parfor persistent return spmd switch try while"),
            Types = Set("disp fprintf zeros ones size length numel plot figure hold sum mean max min abs sqrt exp log linspace"),
            Constants = Set("true false pi Inf NaN eps"),
        },
        new() { Id = "text", DisplayName = "Text", Aliases = new[] { "plaintext", "plain", "txt", "log", "output", "none" } },
    };

    /// <summary>
    /// Lookup from id or alias to entry, filled once when the class initializes. Static field
    /// initializers run in source order, so this field must stay below All. Moved above it,
    /// BuildIndex would run while All is still null, the foreach would throw, and the type
    /// initializer would fail for every later use of CodeLanguages. For the same reason Dq, Sq,
    /// Backtick and CFamilyTypes sit above All, since the table reads them.
    /// </summary>
    private static readonly Dictionary<string, LanguageSpec> ById = BuildIndex();

    /// <summary>
    /// Builds one map that holds both canonical ids and aliases, each key pointing at the same
    /// LanguageSpec object. So Find("csharp"), Find("cs") and Find("csx") all return one instance.
    /// It runs only once, from the ById initializer.
    /// </summary>
    private static Dictionary<string, LanguageSpec> BuildIndex()
    {
        // Keys compare ordinally and ignore case, so Find("JSON"), Find("Json") and Find("json")
        // all reach the JSON entry, and Find("C#") matches the "c#" alias. This is independent of
        // each entry's own CaseInsensitive setting.
        var map = new Dictionary<string, LanguageSpec>(System.StringComparer.OrdinalIgnoreCase);
        // Walks the table in order, storing an entry's id before its aliases and finishing each
        // entry before the next. In any clash, the entry listed later wins.
        foreach (var spec in All)
        {
            // The indexer assigns rather than calling Add, so a key seen twice is overwritten
            // silently. A repeated name therefore takes that key from the earlier entry instead of
            // throwing ArgumentException and breaking type initialization.
            map[spec.Id] = spec;
            // Every alias maps to the same spec as its id: "py3" and "pyi" both lead to Python.
            // Entries such as TOML, CSS and Java set no Aliases, so this loop needs Aliases to be
            // non-null when left unset.
            foreach (var alias in spec.Aliases) map[alias] = spec;
        }
        // The map is not changed after this point; Find is its only reader.
        return map;
    }

    /// <summary>
    /// Resolves an id or alias to its entry, or returns null when the name is unknown, so callers
    /// must check the result. Find("yml") gives YAML, Find("PS1") gives PowerShell and
    /// Find("cobol") gives null. A null argument is not handled here, and Dictionary.TryGetValue
    /// throws ArgumentNullException for a null key. Names match whole, so "c++" finds C++ but "c++
    /// " with a trailing space does not.
    /// </summary>
    public static LanguageSpec Find(string idOrAlias) => ById.TryGetValue(idOrAlias, out var spec) ? spec : null;
}
