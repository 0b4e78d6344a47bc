/*
 * Result records for moving the suite folder and reverting that move: file and byte counts, merged
 * entries, outcome and message.
 */
using System.Collections.Generic;
using System.Text.Json;
using DorraTra.Core.Logging;

namespace DorraTra.Core.Paths;

public sealed record SuiteFolderMoveResult(SuiteFolderMoveOutcome Outcome, int Files, long Bytes, string Message);

public sealed record SuiteFolderRevertResult(
    SuiteFolderRevertOutcome Outcome,
    IReadOnlyList<string> Merged,
    string Message);
