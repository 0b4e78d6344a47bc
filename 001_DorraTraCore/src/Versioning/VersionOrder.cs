namespace DorraTra.Core.Versioning;

/// <summary>버전 순서 판정 결과. Unparseable이면 숫자 비교를 쓰지 않는다.</summary>
public enum VersionOrder { Unparseable = 0, Older, Same, Newer }
