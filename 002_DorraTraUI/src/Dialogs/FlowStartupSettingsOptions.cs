using System;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Dialogs;

/// <summary>시작 시 동작 설정 값 묶음(값 형식).</summary>
public readonly record struct FlowStartupSettingsValues(
    bool AutoStart,
    bool AutoStartAsAdmin,
    bool AutoStartHidden,
    bool AlwaysRunAsAdmin,
    bool AlwaysStartHidden,
    bool MinimizeToTray);

/// <summary><see cref="FlowStartupSettingsDialog"/> 를 채우는 시작 시 동작 창 전용 옵션.</summary>
public sealed class FlowStartupSettingsOptions
{
    /// <summary>PC 시작 시 앱 실행 여부(로그인 시 실행).</summary>
    public bool AutoStart { get; set; }
    /// <summary>PC 시작 시 앱 관리자 권한 실행 여부.</summary>
    public bool AutoStartAsAdmin { get; set; }
    /// <summary>PC 시작 시 숨김 상태로 시작.</summary>
    public bool AutoStartHidden { get; set; }
    /// <summary>앱 수동 시작 시 관리자 권한으로 실행.</summary>
    public bool AlwaysRunAsAdmin { get; set; }
    /// <summary>앱 수동 시작 시 숨김 모드 시작.</summary>
    public bool AlwaysStartHidden { get; set; }
    /// <summary>창 닫기 시 트레이로 최소화.</summary>
    public bool MinimizeToTray { get; set; }

    /// <summary>항목별 노출 토글.</summary>
    public bool ShowAutoStart { get; init; } = true;
    /// <summary>
    /// Each Show flag defaults to true. A caller hides an item by setting it to false at
    /// initialisation.
    /// </summary>
    public bool ShowAutoStartAsAdmin { get; init; } = true;
    public bool ShowAutoStartHidden { get; init; } = true;
    public bool ShowAlwaysRunAsAdmin { get; init; } = true;
    public bool ShowAlwaysStartHidden { get; init; } = true;
    public bool ShowMinimizeToTray { get; init; } = true;

    /// <summary>설정 변경을 호출자에게 통지
    /// (<see cref="FlowStartupSettingsKey"/> 가 어느 설정인지 식별, bool 은 결과 상태 — 제품이 영속화한다).</summary>
    public Action<FlowStartupSettingsKey, bool>? Persist { get; init; }

    /// <summary>앱 식별자.</summary>
    public string? AppId { get; init; }

    /// <summary>자동 시작 등록에 쓸 작업 이름 — null/공백이면 기본 이름을 쓴다.</summary>
    public string? TaskNameOverride { get; init; }

    /// <summary>토글 적용 실패를 호출자에게 통지.</summary>
    public Action<string>? OnApplyFailed { get; init; }

    /// <summary>제품이 현재 상태로 넘기는 시드 값 묶음 — null(기본)이면 개별 속성을 쓴다.</summary>
    public FlowStartupSettingsValues? Defaults { get; init; }
}
