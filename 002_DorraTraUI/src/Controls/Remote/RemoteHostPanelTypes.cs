using System;

namespace DorraTra.UI.Controls.Remote;

/// <summary>호스트 패널의 화면 1장 — PNG 바이트, 보안 데스크톱 여부, 정보 문구, 찍힌 현지 시각.</summary>
public sealed record RemoteHostPanelCapture(byte[] Png, bool SecureDesktop, string Info, DateTime AtLocal);

/// <summary>뷰어 목록 1행.</summary>
public sealed record RemoteHostPanelViewer(string Id, string Name, string Detail);
