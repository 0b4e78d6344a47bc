using System.IO.Pipes;

namespace DorraTra.Platform.Bus;

/// <summary>버스 파이프 보안 단일 진입점. <see cref="FlowBusWire.CreateSecurity"/> 의 정규 이름.</summary>
public static class FlowBusPipes {
    /// <summary>앱 프로세스가 쓰는 버전 — 현재 사용자에게 읽기·쓰기 전체를 준다.</summary>
    public static PipeSecurity AppPipeSecurity() => FlowBusWire.CreateSecurity(userMayCreateInstances: true);
}
