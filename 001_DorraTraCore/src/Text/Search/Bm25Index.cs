/*
 * Keeps a BM25 inverted index over tokenized text chunks and returns the best-scoring chunk ids
 * for a query. Add and removal keep three pieces of shared state in step, all under one lock:
 * chunk lengths, per-term posting lists of term counts, and the running total length. Search reads
 * that state to get document frequency, average length and term frequency. ToJson and FromJson
 * rebuild the same state, so a restored index scores the same as the one that was saved.
 */
namespace DorraTra.Core.Text.Search;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// 외부 임베딩/ 추론 엔진 없이 문법 검색용 BM25 역색인.
/// Bm25Index 는 토큰화된 문서/청크를 누적하고 BM25(k1=1.5, b=0.75) 점수로 Top-K 를 반환한다. 직렬화 가능하다.
/// 스레드 안전(add/search 잠금).
/// </summary>
public sealed class Bm25Index
{
    /// <summary>
    /// k1 sets how quickly repeated terms stop adding score, and b sets how strongly chunk length
    /// is normalized.
    /// </summary>
    private readonly double _k1, _b;
    private readonly Dictionary<string, ChunkInfo> _chunks = new(StringComparer.Ordinal);           // key = chunkId
    private readonly Dictionary<string, Dictionary<string, int>> _postings = new(StringComparer.Ordinal); // term → chunkId → tf
    /// <summary>
    /// Sum of the token counts of the chunks present, used for the average length; Add and
    /// RemoveChunksNoLock keep it current.
    /// </summary>
    private double _totalLength;
    private readonly object _lock = new();

    public Bm25Index(double k1 = 1.5, double b = 0.75) { _k1 = k1; _b = b; }

    public int Count
    {
        get { lock (_lock) return _chunks.Count; }
    }

    /// <summary>청크 추가. 동일 chunkId 가 존재하면 덮어쓴다.</summary>
    public void Add(string docId, string chunkId, string text)
    {
        // Tokenizing before taking the lock keeps the locked section short.
        var tokens = CjkTokenizer.Tokenize(text);
        lock (_lock)
        {
            // Removing the old chunk first drops its length and term counts; otherwise the old
            // counts would be added to the new ones and the length counted twice.
            if (_chunks.ContainsKey(chunkId))
                RemoveChunkNoLock(chunkId);

            _chunks[chunkId] = new ChunkInfo(docId, tokens.Count);
            _totalLength += tokens.Count;
            foreach (var t in tokens)
            {
                if (!_postings.TryGetValue(t, out var plist))
                    _postings[t] = plist = new Dictionary<string, int>(StringComparer.Ordinal);
                // Counts every occurrence, so tokens [a, b, a] give a→2 and b→1 for this chunk.
                plist[chunkId] = plist.TryGetValue(chunkId, out var c) ? c + 1 : 1;
            }
        }
    }

    /// <summary>문서 단위 일괄 제거 — 재색인 전에 이전 청크를 정리한다.</summary>
    public void RemoveDocument(string docId)
    {
        lock (_lock)
        {
            // The id list is built first because removing from _chunks while enumerating it would
            // throw.
            var ids = _chunks.Where(kv => kv.Value.DocId == docId).Select(kv => kv.Key).ToList();
            RemoveChunksNoLock(ids);
        }
    }

    private void RemoveChunkNoLock(string chunkId) => RemoveChunksNoLock(new[] { chunkId });

    /// <summary>
    /// Callers must already hold _lock; ids that are not present are ignored.
    /// </summary>
    private void RemoveChunksNoLock(IReadOnlyCollection<string> chunkIds)
    {
        var removed = new List<string>(chunkIds.Count);
        foreach (var chunkId in chunkIds)
        {
            if (_chunks.Remove(chunkId, out var info))
            {
                _totalLength -= info.Length;
                removed.Add(chunkId);
            }
        }
        if (removed.Count == 0) return;

        var empty = new List<string>();
        foreach (var (t, plist) in _postings)
        {
            if (plist.Count == 0) continue;
            foreach (var chunkId in removed) plist.Remove(chunkId);
            // Terms left with no chunks are dropped, so a posting list's Count always equals the
            // term's document frequency used in Search.
            if (plist.Count == 0) empty.Add(t);
        }
        foreach (var t in empty) _postings.Remove(t);
    }

    /// <summary>BM25 점수로 Top-K 반환. minScore 초과만.</summary>
    public IReadOnlyList<SearchHit> Search(string query, int topK = 6, double minScore = 0)
    {
        // Distinct stops a repeated query word from adding its score twice.
        var qtokens = CjkTokenizer.Tokenize(query).Distinct().ToList();
        lock (_lock)
        {
            if (_chunks.Count == 0 || qtokens.Count == 0) return Array.Empty<SearchHit>();
            var avgLen = _totalLength / _chunks.Count;
            int n = _chunks.Count;
            var scores = new Dictionary<string, double>(StringComparer.Ordinal);

            foreach (var t in qtokens)
            {
                if (!_postings.TryGetValue(t, out var plist)) continue;
                // With n=10 and a term in 2 chunks, idf = ln(1 + 8.5/2.5) ≈ 1.48; a term in all 10
                // gives ln(1 + 0.5/10.5) ≈ 0.047, which is still positive.
                double idf = Math.Log(1 + (n - plist.Count + 0.5) / (plist.Count + 0.5));
                // CJK 바이그램은 단어 신뢰도가 낮을 수 있으므로 약간 할인
                double tokenBoost = t.Length == 2 && CjkTokenizer.IsCjk(t[0]) ? 0.70 : 1.0;

                foreach (var (chunkId, tf) in plist)
                {
                    var info = _chunks[chunkId];
                    // For tf=1 in a chunk of average length, this is 1·2.5/(1+1.5) = 1. Math.Max
                    // stops division by zero when every chunk has zero tokens.
                    double denom = tf * (_k1 + 1) / (tf + _k1 * (1 - _b + _b * info.Length / Math.Max(1, avgLen)));
                    double contribution = idf * tokenBoost * denom;
                    scores[chunkId] = scores.TryGetValue(chunkId, out var cur) ? cur + contribution : contribution;
                }
            }
            // The score must be strictly above minScore; equal scores are ordered by chunk id, so
            // results are repeatable.
            return scores.Where(kv => kv.Value > minScore)
                         .OrderByDescending(kv => kv.Value)
                         .ThenBy(kv => kv.Key, StringComparer.Ordinal)
                         .Take(topK)
                         .Select(kv => new SearchHit(_chunks[kv.Key].DocId, kv.Key, Math.Round(kv.Value, 6)))
                         .ToList();
        }
    }

    // ── 직렬화/역직렬화 — 재시작 후에도 복원 ─────────────────────

    private sealed record ChunkInfo(string DocId, int Length);

    private sealed class IndexDto
    {
        public double K1 { get; set; } = 1.5;
        public double B { get; set; } = 0.75;
        public Dictionary<string, ChunkDto> Chunks { get; set; } = new();
        public Dictionary<string, Dictionary<string, int>> Postings { get; set; } = new();
    }
    private sealed class ChunkDto { public string Doc { get; set; } = ""; public int Len { get; set; } }

    private static readonly JsonSerializerOptions JsonOpts = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>JSON 으로 직렬화.</summary>
    public string ToJson()
    {
        lock (_lock)
        {
            var dto = new IndexDto
            {
                K1 = _k1, B = _b,
                Chunks = _chunks.ToDictionary(kv => kv.Key, kv => new ChunkDto { Doc = kv.Value.DocId, Len = kv.Value.Length }, StringComparer.Ordinal),
                Postings = _postings.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal),
            };
            return JsonSerializer.Serialize(dto, JsonOpts);
        }
    }

    /// <summary>JSON 에서 복원. 빈 문자열/잘못된 형식이면 예외.</summary>
    public static Bm25Index FromJson(string json)
    {
        // A JSON null literal reaches the throw; malformed text throws from the serializer itself.
        var dto = JsonSerializer.Deserialize<IndexDto>(json, JsonOpts) ?? throw new InvalidDataException("색인 JSON 이 비어 있습니다.");
        var index = new Bm25Index(dto.K1, dto.B);
        foreach (var kv in dto.Chunks)
        {
            index._chunks[kv.Key] = new ChunkInfo(kv.Value.Doc, kv.Value.Len);
            // The total length is rebuilt from the saved chunk lengths, not stored separately.
            index._totalLength += kv.Value.Len;
        }
        foreach (var kv in dto.Postings)
            index._postings[kv.Key] = new Dictionary<string, int>(kv.Value, StringComparer.Ordinal);
        return index;
    }
}
