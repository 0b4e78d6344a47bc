using System.Windows;
using System.Windows.Controls;
using DorraTra.UI;

namespace DorraTra.Installer;

/// <summary>
/// 로그인 창에 쓰는 문구(기본값은 한국어).</summary>
public sealed record LoginStrings(string Role = "렌더 서버 로그인", string User = "아이디", string Password = "비밀번호",
    string Login = "로그인", string Cancel = "취소", string Working = "로그인하는 중…",
    string Empty = "아이디와 비밀번호를 넣으세요", string Caps = "Caps Lock 이 켜져 있습니다",
    string Note = "비밀번호는 이 PC 를 등록할 때 한 번만 쓰고 저장하지 않습니다.", string Server = "서버: {0}",
    string Ime = "한/영 키 — 지금 한글로 입력 중입니다(아이디·비밀번호는 영문)");
