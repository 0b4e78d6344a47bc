using DorraTra.Core.Logging;

namespace DorraTra.UI.Syntax;

/// <summary>
/// Tokenizes source text into <see cref="CodeToken"/> spans for syntax-colored code blocks.
///
/// Design:
///   - The highlighter is a pure tokenizer (no WPF rendering). Tokens are absolute
///     index ranges into the source string, sorted by position, so a caller
///     can render them as <c>Run</c>s in a <c>TextBlock</c> or slice them into
///     lines. An empty token stream means "plain text" (unknown language).
///   - Scanning is a single left-to-right pass per language family using that
///     family's settings (<see cref="LanguageSpec"/>): line comments,
///     block comments, string literals (with escapes and doubled quotes),
///     numbers, keywords, names followed by '(' (functions), type
///     references (PascalCase / after a type-introducing word / followed by <c>&lt;</c>), and the
///     per-language decorations (preprocessor directives, bracket and <c>#[...]</c>
///     attributes, <c>@decorator</c>, <c>$variables</c> and constants, CSS
///     selectors/properties and colors, section headers and <c>key</c> names,
///     makefile targets, and dash options). Markup languages route through a dedicated pass
///     (tags/attributes/strings, embedded <c>script</c>/<c>style</c> rescanned with
///     their own language), diff and Markdown through small line/inline scanners.
/// </summary>
public static class CodeHighlighter
{

    /// <summary>Characters that end the language token of a fence-info hint.</summary>
    private static readonly System.Buffers.SearchValues<char> HintSeparators =
        System.Buffers.SearchValues.Create(" \t{:");

    /// <summary>Markdown inline spans: `code`, **bold** and [text](link).</summary>
    private static readonly System.Text.RegularExpressions.Regex MdInlineRx =
        new System.Text.RegularExpressions.Regex(@"`[^`\n]+`|\*\*[^*\n]+\*\*|\[[^\]\n]*\]\([^)\n]*\)",
            System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>Characters that make up operator runs.</summary>
    private const string OperatorChars = "+-*/%=<>!&|^~?:";

    /// <summary>
    /// Maps a code-fence info hint to a canonical language id: trims, cuts at the
    /// first space, tab, '{' or ':', lower-cases, strips "language-"/"lang-" prefixes,
    /// resolves aliases, and returns "text" for empty input.
    /// </summary>
    public static string NormalizeLanguage(string hint)
    {
        if (string.IsNullOrWhiteSpace(hint)) return "text";
        string s = hint.Trim();
        // Fence info may carry attributes: "csharp title=\"Foo\"" style, or a
        // marked.js-like "{#id .class}" attribute block.
        int cut = s.AsSpan().IndexOfAny(HintSeparators);
        // The check is cut > 0, so a separator at index 0 (such as "{#id}") leaves the hint whole
        // rather than cutting it down to an empty id.
        if (cut > 0) s = s.Substring(0, cut);
        s = s.ToLowerInvariant();
        // 9 and 5 are the lengths of "language-" and "lang-". Only one prefix is stripped.
        if (s.StartsWith("language-", StringComparison.Ordinal)) s = s.Substring(9);
        else if (s.StartsWith("lang-", StringComparison.Ordinal)) s = s.Substring(5);
        // A hint that was only a prefix ("lang-") is empty at this point and maps to "text".
        if (s.Length == 0) return "text";
        LanguageSpec spec = CodeLanguages.Find(s);
        // Unregistered ids pass through lower-cased, so Tokenize later treats them as plain text.
        return spec?.Id ?? s;
    }

    /// <summary>
    /// Display name for the fence tab: the registered language's name when
    /// supported, "" for an empty id, otherwise the id itself with its
    /// first letter uppercased.
    /// </summary>
    public static string DisplayName(string languageId)
    {
        LanguageSpec spec = CodeLanguages.Find(languageId);
        if (spec != null) return spec.DisplayName;
        if (string.IsNullOrEmpty(languageId)) return "";
        // Only the first character changes case. "foo-bar" becomes "Foo-bar".
        return char.ToUpperInvariant(languageId[0]) + languageId.Substring(1);
    }

    /// <summary>True when the language id resolves to a registered tokenizer.</summary>
    public static bool IsSupported(string languageId) => CodeLanguages.Find(languageId) != null;


    /// <summary>
    /// Tokenizes <paramref name="code"/> for <paramref name="languageId"/>. Returns
    /// the tokens sorted by position; unknown languages and blank
    /// input return an empty list (painted as plain text). Pure:
    /// no WPF rendering, safe on any thread.
    /// </summary>
    public static IReadOnlyList<CodeToken> Tokenize(string code, string languageId)
    {
        if (string.IsNullOrEmpty(code)) return Array.Empty<CodeToken>();
        // Find receives "" instead of null.
        LanguageSpec spec = CodeLanguages.Find(languageId ?? "");
        if (spec == null) return Array.Empty<CodeToken>();

        // Any exception thrown by a scanner ends up as an empty list. A half-built token list is
        // never returned.
        try {
            // The capacity guess is one token per four characters plus 16, capped at 4096. For
            // example, 1000 characters reserve 266 slots and 100000 characters reserve 4096.
            List<CodeToken> tokens = new List<CodeToken>(Math.Min(4096, code.Length / 4 + 16));
            switch (spec.Mode) {
                case ScanMode.Markup:   ScanMarkup(code, 0, code.Length, spec, tokens); break;
                case ScanMode.Diff:     ScanDiff(code, tokens); break;
                case ScanMode.Markdown: ScanMarkdown(code, tokens); break;
                default:                ScanCode(code, 0, code.Length, spec, tokens); break;
            }
            return tokens;
        }
        catch (Exception ex) {
            // Fall back to plain text rather than losing the message.
            DiagLog.Warn("CodeHighlighter", $"{languageId}: {ex.GetType().Name}: {ex.Message}");
            return Array.Empty<CodeToken>();
        }
    }

/// <summary>
    /// Cheap content sniffer for un-fenced text: classifies a snippet as one of a
    /// few well-known languages by distinctive markers (XAML/HTML/XML, PHP, a
    /// unified diff, shell, Python, JSON, C#, C/C++, Java, Go, Rust, PowerShell,
    /// SQL, Dockerfile, TypeScript, JavaScript, INI or YAML). Returns the canonical
    /// language id, or null when nothing matches confidently.
    /// </summary>
    public static string GuessLanguage(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        // Only the first 4000 characters are sniffed, which keeps the many Contains and regex
        // probes bounded on large pastes.
        string head = code.Length > 4000 ? code.Substring(0, 4000) : code;
        bool Has(string x) => head.Contains(x, StringComparison.Ordinal);
        bool HasCi(string x) => head.Contains(x, StringComparison.OrdinalIgnoreCase);
        string t = head.TrimStart();
        // Markup: XAML is XML but worth naming.
        if (t.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) || Has("xmlns")) {
            if (Has("schemas.microsoft.com/winfx")
                || Has("<Window") || Has("<UserControl") || Has("<Page ")) return "xaml";
            if (Has("<html") || Has("<body") || Has("<div")) return "html";
            return "xml";
        }
        if (t.StartsWith("<!DOCTYPE html", StringComparison.OrdinalIgnoreCase)
            || Has("<html") || Has("<div") || Has("<body") || Has("</p>")) return "html";
        if (t.StartsWith("<?php", StringComparison.Ordinal)) return "php";
        // Structured data / text formats.
        if (t.StartsWith("diff --git", StringComparison.Ordinal)
            || t.StartsWith("--- a/", StringComparison.Ordinal)
            || t.StartsWith("@@ ", StringComparison.Ordinal)) return "diff";
        if (t.StartsWith("#!/bin/bash", StringComparison.Ordinal)
            || t.StartsWith("#!/bin/sh", StringComparison.Ordinal)
            || t.StartsWith("#!/usr/bin/env bash", StringComparison.Ordinal)) return "bash";
        if (t.StartsWith("#!/usr/bin/env python", StringComparison.Ordinal)
            || t.StartsWith("#!/usr/bin/python", StringComparison.Ordinal)) return "python";
        // The leading brace or bracket is only a gate. LooksLikeJson still has to agree.
        if ((t.StartsWith('{') || t.StartsWith('[')) && LooksLikeJson(t)) return "json";
        // Code: distinctive constructs per family. C#/Java/Go/Rust get a guess;
        // ambiguous input (plain prose code) yields null so we leave it alone.
        if (Has("using System") || Has("Console.WriteLine")
            || Has("namespace ") && Has("public class") || Has("public static void Main")) return "csharp";
        // An #include with any C++ marker (std::, class, <iostream>, template<) is cpp. Otherwise
        // it is c.
        if (Has("#include")) return !Has("std::") && !Has("class ") && !Has("<iostream>") && !Has("template<") ? "c" : "cpp";
        if (Has("public static void main") || Has("System.out.print")) return "java";
        if (Has("package main") || Has("func main()") || Has("func ") && Has(":=")) return "go";
        if (Has("fn main") || Has("let mut ") || Has("println!")) return "rust";
        // The import rule only counts when the head has no ';' at all, which keeps Java and
        // JavaScript imports from reading as Python.
        if (System.Text.RegularExpressions.Regex.IsMatch(head, @"(^|\n)\s*def \w+\(.*\):") || System.Text.RegularExpressions.Regex.IsMatch(head, @"(^|\n)(import \w+|from \w+ import)") && !Has(";") || Has("print(") && Has("self")) return "python";
        if (System.Text.RegularExpressions.Regex.IsMatch(head, @"\b(Get|Set|Write|New|Invoke|Start|Stop|Test)-[A-Z]\w+") || System.Text.RegularExpressions.Regex.IsMatch(head, @"\$\w+\s*=") && Has("-eq")) return "powershell";
        if (System.Text.RegularExpressions.Regex.IsMatch(head, @"(?i)\bselect\b[\s\S]+\bfrom\b") || HasCi("create table") || HasCi("insert into")) return "sql";
        if (System.Text.RegularExpressions.Regex.IsMatch(head, @"(^|\n)(FROM|RUN|COPY|ENTRYPOINT|WORKDIR) ")) return "dockerfile";
        if (Has(": string") || Has(": number") || System.Text.RegularExpressions.Regex.IsMatch(head, @"\binterface \w+ \{") || Has("<T>(")) return "typescript";
        if (Has("console.log") || Has("=> ") && (Has("const ") || Has("let ")) || Has("function ") && Has("{") || Has("require(") || Has("document.")) return "javascript";
        // The bash command-prefix test comes after the language families, so a snippet that merely
        // contains "git " inside code is claimed earlier.
        if (System.Text.RegularExpressions.Regex.IsMatch(head, @"(^|\n)\s*(\$ |sudo |apt |apt-get |npm |pip |git |cd |echo |curl |docker )")) return "bash";
        if (System.Text.RegularExpressions.Regex.IsMatch(head, @"(^|\n)\[\w[^\]\n]*\]\s*\n\s*\w[\w.-]*\s*=")) return "ini";
        if (LooksLikeYaml(head)) return "yaml";
        return null;
    }

    /// <summary>Crude JSON-shape test: quotes and colons, no semicolons, closed or long enough.</summary>
    private static bool LooksLikeJson(string t)
    {
        int quotes = 0, colons = 0, semis = 0;
        foreach (char c in t) if (c == '"') quotes++; else if (c == ':') colons++; else if (c == ';') semis++;
        // The input must have at least two quotes, one colon and no semicolon. It must also end in
        // '}' or ']', or be over 40 characters long, because the head may be cut mid-document.
        return quotes >= 2 && colons >= 1 && semis == 0 && (t.EndsWith('}') || t.EndsWith(']') || t.Length > 40);
    }

    /// <summary>Lines near the top look like "key: value" / "- item" YAML rather than prose or code with braces/semicolons.</summary>
    private static bool LooksLikeYaml(string head)
    {
        string[] lines = head.Split('\n');
        int probed = 0, keyed = 0;
        foreach (string l in lines) {
            string s = l.TrimEnd();
            // Blank lines and '#' comment lines are not counted as probed.
            if (s.Length == 0 || s.TrimStart().StartsWith('#')) continue;
            probed++;
            if (System.Text.RegularExpressions.Regex.IsMatch(s, @"^\s*(- )?[\w.-]+:( |$)")) keyed++;
            // A single '{' or ';' anywhere rejects the whole snippet, even if every other line is
            // keyed.
            if (s.Contains('{') || s.Contains(';')) return false;
        }
        // At least 60% of the probed lines must be keyed. With 5 probed lines, 3 keyed lines are
        // enough (30 ≥ 30) and 2 are not.
        return probed >= 2 && keyed * 10 >= probed * 6; // most lines keyed
    }

    // ---------------- scanners ----------------

    /// <summary>Single-pass scanner for code-like languages over the range [from, to).</summary>
    private static void ScanCode(string s, int from, int to, LanguageSpec spec, List<CodeToken> tokens)
    {
        int i = from;
        bool lineStart = true;
        string prevWord = null;
        StringComparison cmp = spec.CaseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        while (i < to) {
            char c = s[i];
            // A newline clears prevWord, so a type-introducing word never types a name on the next
            // line.
            if (c == '\n') { i++; lineStart = true; prevWord = null; continue; }
            if (c == ' ' || c == '\t' || c == '\r') { i++; continue; }

            if (lineStart) {
                // A directive needs a letter right after '#', so "#" alone or "#1" is left to the
                // comment and number rules.
                if (spec.Preprocessor && c == '#' && i + 1 < to && char.IsLetter(s[i + 1])) {
                    int eol = EndOfLine(s, i, to);
                    tokens.Add(new CodeToken(i, eol - i, CodeTokenKind.Attribute));
                    i = eol; lineStart = false; continue;
                }
                if (spec.SectionHeaders && c == '[') {
                    // The search is limited to the current line. A '[' with no ']' on its line
                    // falls through to the later rules.
                    int close = s.IndexOf(']', i, EndOfLine(s, i, to) - i);
                    if (close > i) {
                        tokens.Add(new CodeToken(i, close - i + 1, CodeTokenKind.Type));
                        i = close + 1; lineStart = false; continue;
                    }
                }
                if (spec.Attributes == AttributeStyle.Bracket && c == '[') {
                    int eol = EndOfLine(s, i, to);
                    // The search goes backward from the line end down to i, so it finds the last
                    // ']' on the line. That lets "[A, B[0]]" end at its outer bracket.
                    int close = s.LastIndexOf(']', eol - 1, eol - i);
                    // A bracket attribute fills the rest of its line: [Serializable]
                    if (close > i + 1 && IsIdentStart(s[i + 1]) && s.AsSpan(close + 1, eol - close - 1).Trim().Length == 0) {
                        tokens.Add(new CodeToken(i, close - i + 1, CodeTokenKind.Attribute));
                        i = close + 1; lineStart = false; continue;
                    }
                }
                // Key scanning happens only at a line start, so "a = b" later in a line is not
                // treated as a key.
                if (spec.KeyValueSeparator is char sep && TryScanKey(s, i, to, spec, sep, tokens, out int keyEnd)) {
                    i = keyEnd; lineStart = false; continue;
                }
                if (spec.Makefile && IsIdentStart(c)) {
                    int j = i;
                    while (j < to && (IsIdentChar(s[j]) || s[j] == '-' || s[j] == '.' || s[j] == '/')) j++;
                    int k = j;
                    while (k < to && s[k] == ' ') k++;
                    // "target:" is a rule, "name :=" an assignment.
                    if (k < to && s[k] == ':' && (k + 1 >= to || s[k + 1] != '=')) {
                        tokens.Add(new CodeToken(i, j - i, CodeTokenKind.Function));
                        i = j; lineStart = false; continue;
                    }
                }
            }
            lineStart = false;

            if (spec.Attributes == AttributeStyle.HashBracket && c == '#' && i + 1 < to
                && (s[i + 1] == '[' || s[i + 1] == '!' && i + 2 < to && s[i + 2] == '[')) {
                // IndexOf locates the '[' after either "#" or "#!". The bracket search then spans
                // nested brackets, as in #[cfg(all(a, b))].
                int close = FindMatchingBracket(s, s.IndexOf('[', i), to);
                if (close > 0) {
                    tokens.Add(new CodeToken(i, close - i + 1, CodeTokenKind.Attribute));
                    i = close + 1; continue;
                }
            }

            bool handled = false;
            foreach ((string opener, string closer) in spec.BlockComments) {
                if (!Matches(s, i, to, opener, cmp)) continue;
                int closeAt = s.IndexOf(closer, i + opener.Length, to - i - opener.Length, cmp);
                int end = closeAt < 0 ? to : closeAt + closer.Length;
                tokens.Add(new CodeToken(i, end - i, CodeTokenKind.Comment));
                i = end; handled = true;
                break;
            }
            if (handled) continue;

            foreach (string marker in spec.LineComments) {
                if (!Matches(s, i, to, marker, cmp)) continue;
                // "$#" is a shell variable, not a comment.
                if (marker == "#" && i > from && s[i - 1] == '$') break;
                int end = EndOfLine(s, i, to);
                tokens.Add(new CodeToken(i, end - i, CodeTokenKind.Comment));
                i = end; handled = true;
                break;
            }
            if (handled) continue;

            foreach (StringSpec str in spec.Strings) {
                if (!Matches(s, i, to, str.Open, StringComparison.Ordinal)) continue;
                // Prefixed literals (r"...", b'...') only start at a word boundary.
                if (char.IsLetter(str.Open[0]) && i > from && IsIdentChar(s[i - 1])) continue;
                int end = ScanString(s, i, to, str);
                // In JSON, a string followed by ':' is a key and is colored as an attribute.
                CodeTokenKind kind = spec.Id == "json" && IsFollowedBy(s, end, to, ':') ? CodeTokenKind.Attribute : CodeTokenKind.String;
                tokens.Add(new CodeToken(i, end - i, kind));
                i = end; handled = true;
                break;
            }
            // A string clears prevWord, so "class \"x\" Foo" does not type Foo.
            if (handled) { prevWord = null; continue; }

            // A leading '.' starts a number only when the previous character is not part of a
            // name. That keeps "a.5" from becoming member-dot-number.
            if (char.IsDigit(c) || c == '.' && i + 1 < to && char.IsDigit(s[i + 1]) && (i == from || !IsIdentChar(s[i - 1]))) {
                int end = ScanNumber(s, i, to);
                tokens.Add(new CodeToken(i, end - i, CodeTokenKind.Number));
                i = end; prevWord = null; continue;
            }

            if (spec.CssRules) {
                if (c == '#' && i + 1 < to) {
                    int j = i + 1;
                    while (j < to && Uri.IsHexDigit(s[j])) j++;
                    int digits = j - i - 1;
                    // Hex colors: #abc, #abcd, #aabbcc, #aabbccdd.
                    if ((digits == 3 || digits == 4 || digits == 6 || digits == 8) && (j >= to || !IsIdentChar(s[j]) && s[j] != '-')) {
                        tokens.Add(new CodeToken(i, j - i, CodeTokenKind.Number));
                        i = j; continue;
                    }
                    // Other '#name' runs in CSS are id selectors.
                    if (IsIdentStart(s[i + 1])) {
                        j = i + 1;
                        while (j < to && (IsIdentChar(s[j]) || s[j] == '-')) j++;
                        tokens.Add(new CodeToken(i, j - i, CodeTokenKind.Type));
                        i = j; continue;
                    }
                }
                if (c == '.' && i + 1 < to && IsIdentStart(s[i + 1])) {
                    int j = i + 1;
                    while (j < to && (IsIdentChar(s[j]) || s[j] == '-')) j++;
                    tokens.Add(new CodeToken(i, j - i, CodeTokenKind.Type));
                    i = j; continue;
                }
            }

            if (spec.VariablePrefix is char prefix && c == prefix && i + 1 < to) {
                char next = s[i + 1];
                if (next == '{') {
                    // The search for '}' is limited to 200 characters. When there is no close
                    // brace, only the two characters "${" are colored.
                    int closeBrace = s.IndexOf('}', i + 2, Math.Min(to, i + 200) - (i + 2));
                    int end = closeBrace < 0 ? i + 2 : closeBrace + 1;
                    tokens.Add(new CodeToken(i, end - i, CodeTokenKind.Variable));
                    i = end; continue;
                }
                if (IsIdentStart(next) || char.IsDigit(next)) {
                    int j = i + 1;
                    while (j < to && (IsIdentChar(s[j]) || spec.Id == "powershell" && s[j] == ':' && j + 1 < to && IsIdentStart(s[j + 1]))) j++;
                    string name = s.Substring(i, j - i);
                    tokens.Add(new CodeToken(i, j - i, spec.Constants.Contains(name) ? CodeTokenKind.Constant : CodeTokenKind.Variable));
                    i = j; continue;
                }
                // Bash special parameters are exactly two characters long, such as $? and $@.
                if (spec.Id == "bash" && "?@#*!$0-".Contains(next)) {
                    tokens.Add(new CodeToken(i, 2, CodeTokenKind.Variable));
                    i += 2; continue;
                }
                // For "$(" only the prefix and the parenthesis are colored. The command inside is
                // scanned normally.
                if (next == '(' && (spec.Id == "bash" || spec.Id == "makefile")) {
                    tokens.Add(new CodeToken(i, 2, CodeTokenKind.Variable));
                    i += 2; continue;
                }
            }

            if (c == '@' && spec.Attributes == AttributeStyle.At && i + 1 < to && IsIdentStart(s[i + 1])) {
                int j = i + 1;
                while (j < to && (IsIdentChar(s[j]) || s[j] == '.' || spec.CssRules && s[j] == '-')) j++;
                string word = s.Substring(i, j - i);
                tokens.Add(new CodeToken(i, j - i, spec.Keywords.Contains(word) ? CodeTokenKind.Keyword : CodeTokenKind.Attribute));
                i = j; continue;
            }

            if (spec.DashOptions && c == '-' && i + 1 < to && (char.IsLetter(s[i + 1]) || s[i + 1] == '-')
                && (i == from || char.IsWhiteSpace(s[i - 1]) || s[i - 1] == '(')) {
                int j = i + 1;
                while (j < to && (IsIdentChar(s[j]) || s[j] == '-')) j++;
                string option = s.Substring(i, j - i);
                tokens.Add(new CodeToken(i, j - i, spec.Keywords.Contains(option) ? CodeTokenKind.Keyword : CodeTokenKind.Attribute));
                i = j; continue;
            }

            if (IsIdentStart(c)) {
                int j = i + 1;
                while (j < to) {
                    char ch = s[j];
                    if (IsIdentChar(ch)) { j++; continue; }
                    // A dash joins a name only when a letter, digit or '_' follows it, so a
                    // trailing "x-" ends the name before the dash.
                    if (spec.DashInIdentifier && ch == '-' && j + 1 < to && (char.IsLetterOrDigit(s[j + 1]) || s[j + 1] == '_')) { j++; continue; }
                    // Ruby predicate methods end in '?'.
                    if (ch == '?' && spec.Id == "ruby") j++;
                    break;
                }
                string word = s.Substring(i, j - i);
                int k = j;
                while (k < to && (s[k] == ' ' || s[k] == '\t')) k++;
                char following = k < to ? s[k] : '\0';

                CodeTokenKind kind;
                // The order of these checks sets priority. Keyword beats constant beats listed
                // type beats position-based guesses, so "if (" stays a keyword and never becomes a
                // function.
                if (spec.Keywords.Contains(word)) kind = CodeTokenKind.Keyword;
                else if (spec.Constants.Contains(word)) kind = CodeTokenKind.Constant;
                else if (spec.Types.Contains(word)) kind = CodeTokenKind.Type;
                else if (prevWord != null && spec.TypeFollows.Contains(prevWord)) kind = CodeTokenKind.Type;
                else if (following == '(' && spec.Keywords.Count > 0) kind = CodeTokenKind.Function;
                else if (spec.Id == "powershell" && word.Contains('-') && char.IsUpper(word[0])) kind = CodeTokenKind.Function;
                else if (spec.TypeFollows.Count > 0 && char.IsUpper(word[0])
                         && (following == '.' || following == '<' || following == ':' && (spec.Id == "rust" || spec.Id == "cpp"))) kind = CodeTokenKind.Type;
                else if (spec.CssRules && following == ':' && k + 1 < to && (s[k + 1] == ' ' || s[k + 1] == '\t')) kind = CodeTokenKind.Attribute;
                else if (spec.Id == "http" && following == ':') kind = CodeTokenKind.Attribute;
                else kind = CodeTokenKind.Text;

                // Plain names add no token, but they still update prevWord.
                if (kind != CodeTokenKind.Text) tokens.Add(new CodeToken(i, j - i, kind));
                prevWord = word;
                i = j; continue;
            }

            if (spec.Keywords.Count > 0 && OperatorChars.Contains(c)) {
                int j = i + 1;
                while (j < to && OperatorChars.Contains(s[j]) && j - i < 3) j++;
                tokens.Add(new CodeToken(i, j - i, CodeTokenKind.Operator));
                i = j; prevWord = null; continue;
            }

            // Punctuation clears prevWord, while whitespace does not. "class Foo" types Foo, but
            // "class, Foo" does not.
            if (c == '(' || c == ')' || c == '[' || c == ']' || c == '{' || c == '}' || c == ',' || c == ';' || c == '.') prevWord = null;
            i++;
        }
    }

    /// <summary>
    /// At a line start, recognizes "key sep" (INI/TOML/YAML style, YAML list items
    /// included) and emits the key as an attribute; <paramref name="end"/> is set past the separator.
    /// </summary>
    private static bool TryScanKey(string s, int i, int to, LanguageSpec spec, char sep, List<CodeToken> tokens, out int end)
    {
        end = i;
        int j = i;
        bool yaml = spec.Id == "yaml";
        // A YAML list item "- key: v" colors only the key, not the dash.
        if (yaml && s[j] == '-' && j + 1 < to && s[j + 1] == ' ') {
            j += 2;
            while (j < to && s[j] == ' ') j++;
        }
        if (j >= to || !IsIdentStart(s[j]) && !(yaml && char.IsDigit(s[j]))) return false;
        int keyStart = j;
        while (j < to && (IsIdentChar(s[j]) || s[j] == '-' || s[j] == '.' || yaml && s[j] == ' ' && j + 1 < to && IsIdentChar(s[j + 1]))) j++;
        int keyEnd = j;
        while (j < to && (s[j] == ' ' || s[j] == '\t')) j++;
        if (j >= to || s[j] != sep) return false;
        // YAML keys need "key: value" or "key:" at line end; "==" is a comparison.
        if (sep == ':' && yaml && j + 1 < to && s[j + 1] != ' ' && s[j + 1] != '\n' && s[j + 1] != '\r') return false;
        // In "a == b", the '=' is followed by another '=', so no key is emitted.
        if (sep == '=' && j + 1 < to && s[j + 1] == '=') return false;
        tokens.Add(new CodeToken(keyStart, keyEnd - keyStart, CodeTokenKind.Attribute));
        // end points past the separator, so the value is scanned as ordinary code.
        end = j + 1;
        return true;
    }

    /// <summary>Returns the index just past the string literal starting at i (or the line end / range end when unterminated).</summary>
    private static int ScanString(string s, int i, int to, StringSpec str)
    {
        int j = i + str.Open.Length;
        while (j < to) {
            char c = s[j];
            // An escape consumes itself and the next character, so \" never closes the string. An
            // escape as the last character in range is just scanned as a normal character.
            if (str.Escape is char escape && c == escape && j + 1 < to) { j += 2; continue; }
            // A single-line string stops before the newline, so the next line starts fresh.
            if (c == '\n' && !str.Multiline) return j;
            if (Matches(s, j, to, str.Close, StringComparison.Ordinal)) {
                // Without an escape character a doubled closing quote is a literal quote.
                if (str.Escape == null && str.Close.Length == 1 && j + 1 < to && s[j + 1] == str.Close[0] && str.Multiline) {
                    j += 2;
                    continue;
                }
                return j + str.Close.Length;
            }
            j++;
        }
        // An unterminated multiline string runs to the range end.
        return to;
    }

    /// <summary>Returns the index just past the number at i: prefixed (0x/0b/0o) or decimal with fraction and exponent, plus any suffix or unit.</summary>
    private static int ScanNumber(string s, int i, int to)
    {
        int j = i;
        // A 0x, 0b or 0o prefix accepts hex digits and '_' for all three bases.
        if (s[j] == '0' && j + 1 < to && "xXbBoO".Contains(s[j + 1])) {
            j += 2;
            while (j < to && (Uri.IsHexDigit(s[j]) || s[j] == '_')) j++;
        }
        else {
            while (j < to && (char.IsDigit(s[j]) || s[j] == '_')) j++;
            // The fraction needs a digit after the '.', so "1..2" and "x.Length" leave the dot
            // alone.
            if (j < to && s[j] == '.' && j + 1 < to && char.IsDigit(s[j + 1])) {
                j++;
                while (j < to && (char.IsDigit(s[j]) || s[j] == '_')) j++;
            }
            // The exponent is taken only when digits follow. In "1e" and "1e+", the 'e' is picked
            // up as a suffix instead.
            if (j < to && (s[j] == 'e' || s[j] == 'E')) {
                int k = j + 1;
                if (k < to && (s[k] == '+' || s[k] == '-')) k++;
                if (k < to && char.IsDigit(s[k])) {
                    j = k;
                    while (j < to && char.IsDigit(s[j])) j++;
                }
            }
        }
        // Type suffixes and units: 10f, 2px, 50%.
        if (j < to && (char.IsLetter(s[j]) || s[j] == '%')) {
            j++;
            while (j < to && (char.IsLetterOrDigit(s[j]) || s[j] == '%')) j++;
        }
        return j;
    }

    /// <summary>Index of the ']' matching the '[' at <paramref name="open"/>, or -1 (also when a multi-line search runs past 400 chars).</summary>
    private static int FindMatchingBracket(string s, int open, int to)
    {
        if (open < 0) return -1;
        int depth = 0;
        for (int j = open; j < to; j++) {
            if (s[j] == '[') depth++;
            else if (s[j] == ']') {
                depth--;
                if (depth == 0) return j;
            }
            else if (s[j] == '\n' && depth > 0 && j - open > 400) return -1;
        }
        return -1;
    }

    /// <summary>Markup pass: comments, CDATA, declarations, tags with attributes and values, entities; HTML script/style bodies rescanned.</summary>
    private static void ScanMarkup(string s, int from, int to, LanguageSpec spec, List<CodeToken> tokens)
    {
        int i = from;
        while (i < to) {
            char c = s[i];
            if (c == '&') {
                // An entity must end in ';' within 12 characters and have at least one character
                // before it. So "&amp;" counts, and a bare "&" is skipped.
                int semi = s.IndexOf(';', i + 1, Math.Min(to, i + 12) - i - 1);
                if (semi > i + 1) {
                    tokens.Add(new CodeToken(i, semi - i + 1, CodeTokenKind.Constant));
                    i = semi + 1; continue;
                }
                i++; continue;
            }
            if (c != '<') { i++; continue; }

            if (Matches(s, i, to, "<!--", StringComparison.Ordinal)) {
                int close = s.IndexOf("-->", i + 4, to - i - 4, StringComparison.Ordinal);
                int end = close < 0 ? to : close + 3;
                tokens.Add(new CodeToken(i, end - i, CodeTokenKind.Comment));
                i = end; continue;
            }
            if (Matches(s, i, to, "<![CDATA[", StringComparison.Ordinal)) {
                int close = s.IndexOf("]]>", i + 9, to - i - 9, StringComparison.Ordinal);
                int end = close < 0 ? to : close + 3;
                tokens.Add(new CodeToken(i, end - i, CodeTokenKind.String));
                i = end; continue;
            }
            // "<?...>" and "<!...>" declarations are colored up to the first '>'.
            if (i + 1 < to && (s[i + 1] == '?' || s[i + 1] == '!')) {
                int close = s.IndexOf('>', i + 1, to - i - 1);
                int end = close < 0 ? to : close + 1;
                tokens.Add(new CodeToken(i, end - i, CodeTokenKind.Attribute));
                i = end; continue;
            }
            // A '<' that is not followed by '/' or a name start, as in "a < b", is plain text.
            if (i + 1 >= to || s[i + 1] != '/' && !IsIdentStart(s[i + 1])) { i++; continue; }

            int j = i + 1;
            bool closing = s[j] == '/';
            if (closing) j++;
            int nameStart = j;
            while (j < to && (IsIdentChar(s[j]) || s[j] == ':' || s[j] == '-' || s[j] == '.')) j++;
            string tag = s.Substring(nameStart, j - nameStart);
            tokens.Add(new CodeToken(i, j - i, CodeTokenKind.Tag));
            i = j;
            while (i < to) {
                char ch = s[i];
                // The attribute loop ends at '>' or "/>". Without one, the rest of the range is
                // read as attributes.
                if (ch == '>') {
                    tokens.Add(new CodeToken(i, 1, CodeTokenKind.Tag));
                    i++; break;
                }
                if (ch == '/' && i + 1 < to && s[i + 1] == '>') {
                    tokens.Add(new CodeToken(i, 2, CodeTokenKind.Tag));
                    i += 2; break;
                }
                if (char.IsWhiteSpace(ch)) i++;
                else if (ch == '=') {
                    tokens.Add(new CodeToken(i, 1, CodeTokenKind.Operator));
                    i++;
                }
                else if (ch == '"' || ch == '\'') {
                    // An attribute value runs to the matching quote, even across lines. A missing
                    // quote runs it to the range end.
                    int quote = s.IndexOf(ch, i + 1, to - i - 1);
                    int end = quote < 0 ? to : quote + 1;
                    tokens.Add(new CodeToken(i, end - i, CodeTokenKind.String));
                    i = end;
                }
                else if (IsIdentStart(ch)) {
                    int k = i;
                    while (k < to && (IsIdentChar(s[k]) || s[k] == ':' || s[k] == '-' || s[k] == '.')) k++;
                    tokens.Add(new CodeToken(i, k - i, CodeTokenKind.Attribute));
                    i = k;
                }
                else i++;
            }

            // Embedded script/style bodies are rescanned with their own language.
            bool isScript = tag.Equals("script", StringComparison.OrdinalIgnoreCase);
            // Only opening script or style tags in html are rescanned. XML and XAML bodies stay
            // markup.
            if (closing || spec.Id != "html" || !isScript && !tag.Equals("style", StringComparison.OrdinalIgnoreCase)) continue;
            int closeTag = s.IndexOf("</" + tag, i, to - i, StringComparison.OrdinalIgnoreCase);
            int bodyEnd = closeTag < 0 ? to : closeTag;
            LanguageSpec inner = CodeLanguages.Find(isScript ? "javascript" : "css");
            // ScanCode appends body tokens in position order, between the tag tokens, so the list
            // stays sorted.
            if (inner != null && bodyEnd > i) ScanCode(s, i, bodyEnd, inner, tokens);
            // The scan resumes at "</tag", so the closing tag is tokenized normally.
            i = bodyEnd;
        }
    }

    /// <summary>Unified diff: file headers, hunk headers, added/removed lines and diff/index lines, one token per line.</summary>
    private static void ScanDiff(string s, List<CodeToken> tokens)
    {
        int i = 0;
        while (i < s.Length) {
            int end = EndOfLine(s, i, s.Length);
            int len = end - i;
            if (len > 0) {
                CodeTokenKind kind = CodeTokenKind.Text;
                // "+++" and "---" are checked before single '+' or '-', so file headers are not
                // colored as added or removed lines.
                if (Matches(s, i, end, "+++", StringComparison.Ordinal) || Matches(s, i, end, "---", StringComparison.Ordinal)) kind = CodeTokenKind.Type;
                else if (Matches(s, i, end, "@@", StringComparison.Ordinal)) kind = CodeTokenKind.Number;
                else if (s[i] == '+') kind = CodeTokenKind.String;
                else if (s[i] == '-') kind = CodeTokenKind.Comment;
                else if (Matches(s, i, end, "diff ", StringComparison.Ordinal) || Matches(s, i, end, "index ", StringComparison.Ordinal)) kind = CodeTokenKind.Keyword;
                if (kind != CodeTokenKind.Text) tokens.Add(new CodeToken(i, len, kind));
            }
            // Adding 1 steps over the '\n'. The final line has no newline and ends the loop.
            i = end + 1;
        }
    }

    /// <summary>Markdown: fences, headings, quotes, bullets and inline code/bold/link spans.</summary>
    private static void ScanMarkdown(string s, List<CodeToken> tokens)
    {
        int i = 0;
        bool inFence = false;
        while (i < s.Length) {
            int end = EndOfLine(s, i, s.Length);
            int len = end - i;
            if (len > 0) {
                ReadOnlySpan<char> line = s.AsSpan(i, len).TrimStart();
                // A fence line flips the state, so lines inside a fence get no Markdown coloring.
                if (line.StartsWith("```")) {
                    inFence = !inFence;
                    tokens.Add(new CodeToken(i, len, CodeTokenKind.Operator));
                }
                else if (!inFence) {
                    if (line.StartsWith("#")) tokens.Add(new CodeToken(i, len, CodeTokenKind.Keyword));
                    else if (line.StartsWith(">")) tokens.Add(new CodeToken(i, len, CodeTokenKind.Comment));
                    else {
                        if (line.Length > 1 && (line[0] == '-' || line[0] == '*' || line[0] == '+') && line[1] == ' ')
                            tokens.Add(new CodeToken(i + (len - line.Length), 1, CodeTokenKind.Operator));
                        // Match positions are relative to the line and are shifted by i.
                        foreach (System.Text.RegularExpressions.Match m in MdInlineRx.Matches(s.Substring(i, len))) {
                            char first = m.Value[0];
                            CodeTokenKind kind = first == '`' ? CodeTokenKind.String : first == '*' ? CodeTokenKind.Type : CodeTokenKind.Function;
                            tokens.Add(new CodeToken(i + m.Index, m.Length, kind));
                        }
                    }
                }
            }
            i = end + 1;
        }
        // The sort keeps the documented position order for the bullet and inline tokens.
        tokens.Sort((a, b) => a.Start.CompareTo(b.Start));
    }

    private static bool Matches(string s, int i, int to, string what, StringComparison cmp)
        => i + what.Length <= to && string.Compare(s, i, what, 0, what.Length, cmp) == 0;

    private static int EndOfLine(string s, int i, int to)
    {
        // With no newline left, the line ends at the range end.
        int end = s.IndexOf('\n', i, to - i);
        return end < 0 ? to : end;
    }

    /// <summary>True when position i (after optional spaces) holds <paramref name="c"/>.</summary>
    private static bool IsFollowedBy(string s, int i, int to, char c)
    {
        while (i < to && (s[i] == ' ' || s[i] == '\t')) i++;
        return i < to && s[i] == c;
    }

    /// <summary>Identifier start: letter or underscore.</summary>
    private static bool IsIdentStart(char c) => char.IsLetter(c) || c == '_';

    /// <summary>Identifier continuation: letters, digits, underscore.</summary>
    private static bool IsIdentChar(char c) => char.IsLetterOrDigit(c) || c == '_';
}
