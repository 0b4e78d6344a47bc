using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using DorraTra.Core.Logging;

namespace DorraTra.UI.Diagnostics;

/// <summary>
/// scroll-overflow 발견 보고: 칸의 필요 높이(<see cref="Need"/>)가 실제 보유 높이(<see cref="Have"/>)를 넘은 경우.
/// <see cref="InsideScroll"/> 은 스크롤 안에 있는지, <see cref="Squeezed"/> 는 스크롤 칸 자체가 눌려
/// 보이는 높이보다 내용이 큰 경우를 나타낸다.
/// </summary>
public sealed record ScrollOverflow(string Context, string Path, double Need, double Have, bool InsideScroll, bool Squeezed = false)
{
    /// <summary>넘친 만큼(필요 − 보유).</summary>
    public double Over => Need - Have;

    /// <summary>
    /// An empty Context drops the bracket prefix. For example Need 312.4 and Have 280 print as "필요
    /// 312 &gt; 자리 280 (+32)". Squeezed reports omit the scroll suffix.
    /// </summary>
    public override string ToString() =>
        $"{(Context.Length > 0 ? "[" + Context + "] " : "")}{Path} — {(Squeezed ? "스크롤 칸이 눌림: 내용 " : "필요 ")}{Need:0} > {(Squeezed ? "보이는 높이 " : "자리 ")}{Have:0} (+{Over:0})"
        + (Squeezed ? "" : InsideScroll ? " · 스크롤 안" : " · 스크롤 없음");
}
