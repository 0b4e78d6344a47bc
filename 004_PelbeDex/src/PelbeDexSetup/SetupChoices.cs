using PelbeDex;

namespace PelbeDexSetup;

/// <summary>사용자가 고른 설치 방법 — 명령줄(Program)이 채우고 설치 창이 고친다. 기본값은 명령줄 기본값과 같다.</summary>
public sealed class SetupChoices
{
    public string Lang = "ko";
    public string AppDir = Registration.DefaultAppDir;
    public string Home = Registration.DefaultHome;
    public string RegId = Registration.DefaultId;
    public string? ProgramsRoot;
    public string? DesktopRoot;
    public bool AutoStart = true;
    public bool Overlay = true;
    public bool Desktop;
    /// <summary>0 이면 자동(이 PC 에 맞춘 값).</summary>
    public int MaxSlots;
    public bool WhatIf;
    public bool NoTray;
    /// <summary>"main" 또는 "render".</summary>
    public string Role = "render";
    public string? LocalRoot;
    public string? User;
    public string? Password;
    public bool Clean;
    public bool CleanOnly;
    public bool CleanSettings;
    public bool CleanWs;
    public bool CleanLogs;
    /// <summary>미리 보기에서 없는 셈 칠 구성 요소(--simulate-missing).</summary>
    public List<string> SimulateMissing = [];
    /// <summary>손으로 넣은 서버 주소 — 묶음의 서버보다 앞선다.</summary>
    public List<string> ExtraServers = [];

    public bool IsMain => Role == "main";

    /// <summary>기본 등록 이름이면 "PelbeDex", 아니면 "PelbeDex (등록 이름)" — 지우기(CleanSweep)가 찾는 이름과 같다.</summary>
    public string DisplayName => RegId == Registration.DefaultId ? "PelbeDex" : $"PelbeDex ({RegId})";

    /// <summary>지우기 범위. 지우지 못한 파일은 다음 로그인 때 지우도록 미뤄 둔다.</summary>
    public CleanScope Scope => new()
    {
        AppDir = AppDir, Home = Home, RegId = RegId, ProgramsRoot = ProgramsRoot, DesktopRoot = DesktopRoot,
        DeferFailed = true,
    };
}
