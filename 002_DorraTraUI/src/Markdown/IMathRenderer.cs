/*
 * Renders LaTeX to a geometry and reports a reason string through an out parameter.
 */
using System.Windows;
using System.Windows.Media;

namespace DorraTra.UI.Markdown;

public interface IMathRenderer
{
    Geometry TryRender(string latex, bool display, double fontSize, FrameworkElement host, out string reason);
}
