namespace DorraTra.Core.Text.Search;

/// <summary>
/// 검색 히트 한 건 — DocId로 호출자(서비스)가 원문을 꺼낸다.
/// </summary>
public sealed record SearchHit(string DocId, string ChunkId, double Score);
