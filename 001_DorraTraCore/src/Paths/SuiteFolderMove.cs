using System.Collections.Generic;
using System.Text.Json;
using DorraTra.Core.Logging;

namespace DorraTra.Core.Paths;

/// <summary>
/// Outcome of moving a suite folder; RolledBack means the move was undone rather than left half
/// done.
/// </summary>
public enum SuiteFolderMoveOutcome
{
    Moved,
    RolledBack
}

public sealed record SuiteFolderMoveResult(SuiteFolderMoveOutcome Outcome, int Files, long Bytes, string Message);

public enum SuiteFolderRevertOutcome
{
    
    Reverted,
    
    PartialMerge,
    
    NotFound,
    
    Failed
}

public sealed record SuiteFolderRevertResult(
    SuiteFolderRevertOutcome Outcome,
    IReadOnlyList<string> Merged,
    string Message);
