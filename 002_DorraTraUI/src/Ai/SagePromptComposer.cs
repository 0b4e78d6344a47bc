using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DorraTra.Platform.Ai;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Ai;

/// <summary>Composes the text a Sage run sends to the agent: recent prior turns, the instruction
/// and optional context blocks — every part scrubbed through <see cref="SageRedactor"/>.
/// Pure and UI-free.</summary>
public static class SagePromptComposer
{
    /// <summary>One prior Q&amp;A turn in the palette conversation (the *finished* question,
    /// not the live one). Scrubbed again at compose time, so nothing here can bypass
    /// redaction.</summary>
    public sealed record Turn(string Question, string Answer);

    /// <summary>Composes the full prompt and reports how many values the redactor masked.</summary>
    public static (string Text, int Redacted) Compose(string instruction, string selection,
        IReadOnlyList<(string Label, string Text, int Chars)> contexts, IReadOnlyList<Turn>? history,
        int maxContextChars)
    {
        var sb = new StringBuilder();
        var redacted = 0;

        // Prior turns give follow-ups their referents. The last three only, scrubbed again at
        // compose time.
        if (history is { Count: > 0 })
        {
            sb.AppendLine("Earlier in this conversation:");
            // Only the last three turns are kept, so a long conversation never grows the prompt
            // past three Q/A pairs.
            foreach (var t in history.TakeLast(3))
            {
                // Questions are clipped to 600 characters and answers to 1200. Redacted counts
                // from history are not added to the total.
                sb.Append("- Q: ").AppendLine(Clip(SageRedactor.Redact(t.Question), 600));
                sb.Append("  A: ").AppendLine(Clip(SageRedactor.Redact(t.Answer), 1200));
            }
            sb.AppendLine();
        }

        // The selection is substituted before redaction, so secrets inside the selection are
        // masked too.
        var instr = PrepareInstruction(instruction, selection, out var n0);
        redacted += n0;
        sb.AppendLine(instr.Trim());

        if (contexts.Count > 0)
        {
            // Both the budget and the per-block cap have a floor of 200. With a budget of 1000 and
            // 8 blocks, each block gets 200 rather than 125, so the total can exceed the budget.
            var budget = Math.Max(200, maxContextChars);
            var allotCap = Math.Max(200, budget / contexts.Count);
            sb.AppendLine();
            sb.AppendLine(SageUiStrings.ContextLabel);
            foreach (var (label, text, chars) in contexts)
            {
                // A block is never given more than its declared Chars, even when the cap is
                // larger.
                var allot = Math.Min(allotCap, chars);
                // Redaction runs before clipping, so the clip length applies to the masked text.
                var redactedText = SageRedactor.Redact(text, out var r);
                redacted += r;

                sb.Append("### ").AppendLine(label);
                sb.AppendLine(Clip(redactedText, allot));
                sb.AppendLine();
            }
        }

        // TrimEnd drops the blank line left after the last block.
        return (sb.ToString().TrimEnd(), redacted);
    }

    /// <summary>
    /// A null selection becomes empty. The placeholder match is ordinal and case-sensitive.
    /// </summary>
    public static string PrepareInstruction(string instruction, string selection, out int redacted) =>
        SageRedactor.Redact(instruction.Replace("{selection}", selection ?? "", StringComparison.Ordinal), out redacted).Trim();


    /// <summary>Clips to <paramref name="max"/> characters and appends a marker with the number
    /// of characters cut off.</summary>
    public static string Clip(string s, int max) =>
        string.IsNullOrEmpty(s) ? "" : s.Length > max ? $"{s[..max]}\n…(+{s.Length - max})" : s;
}
