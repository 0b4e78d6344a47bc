using System.Collections.Concurrent;

namespace DorraTra.UI.Controls;

/// <summary>
/// 화면별 컬럼(Actions/Live/Log) 폭 비율 영속 시임.
///  - 키는 화면 id(Ask / GitHubDiff / SelfRunner). 값은 해당 컬럼의 초기 Star 비율(폭).
///  - 비활성(무분기 v14가 서브클래스 아님) 화면은 이 시임을 구현·호출하지 않는다(legacy 동결).
///  - 구현체를 교체(파일/DPAPI 등)해도 화면 코드는 그대로 준수한다(스위치 불요).
/// </summary>
public interface IFlowPaneWidthStore
{
    /// <summary>키의 폭을 읽는다. 저장된 값이 없으면 null(기본 비율 사용).</summary>
    double? GetWidth(string key);

    /// <summary>키의 폭을 저장한다(스플리터 드래그 종료 시 호출).</summary>
    void SetWidth(string key, double width);

    /// <summary>폭 비율 저장소 비우기. 토글 OFF(폐기 불변식) 시 호출한다.</summary>
    void Clear()
    {
    }
}
