/*
 * Installs keyboard closing on a window's bubbling KeyDown, so a focused control that already
 * handled the key takes precedence. The one-argument overload closes on Escape with any modifiers
 * and returns nothing to undo it. The options overload closes on unmodified Escape, or Shift+Alt+X
 * when enabled, and asks CanClose first. It then runs OnClose instead of Close if given, maps
 * unmodified F1 to OnHelp, and returns a disposable that detaches it.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace DorraTra.UI;

/// <summary>
/// 새 흐름 모달 창의 Esc 닫기 규칙 — 모달 창은 Esc 로 닫히는 걸 기대함.
/// 창마다 붙이던 KeyDown 핸들러를 한 곳으로 모음.
/// 옵션판은 닫기 전 확인(<see cref="FlowEscapeCloseOptions.CanClose"/>), 닫기 동작 대체,
/// Shift+Alt+X 닫기, F1 도움말을 지원함.
/// </summary>
public static class FlowEscapeClose
{
    public static void Install(Window window)
    {
        // A null window is ignored silently, whereas the options overload throws.
        if (window == null) return;
        window.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape || e.Handled) return;
            e.Handled = true;
            window.Close();
        };
    }

    public static IDisposable Install(Window window, FlowEscapeCloseOptions options)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(options);

        KeyEventHandler handler = (_, e) =>
        {
            if (e.Handled) return;
            // Alt combinations arrive as Key.System, so SystemKey is needed for Shift+Alt+X to
            // match.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            var modifiers = Keyboard.Modifiers;

            bool close = (key == Key.Escape && modifiers == ModifierKeys.None)
                || (options.CloseOnShiftAltX && key == Key.X && modifiers == (ModifierKeys.Alt | ModifierKeys.Shift));
            if (close)
            {
                // When CanClose refuses, the key stays unhandled and the window remains open.
                if (options.CanClose != null && !options.CanClose()) return;
                e.Handled = true;
                if (options.OnClose != null)
                {
                    options.OnClose();
                    return;
                }
                window.Close();
                return;
            }

            if (key == Key.F1 && modifiers == ModifierKeys.None && options.OnHelp != null)
            {
                e.Handled = true;
                options.OnHelp();
            }
        };
        window.KeyDown += handler;
        return new Unhook(() => window.KeyDown -= handler);
    }

    private sealed class Unhook : IDisposable
    {
        private Action? _undo;

        public Unhook(Action undo)
        {
            _undo = undo;
        }

        public void Dispose()
        {
            // Atomically taking the action makes a second Dispose do nothing.
            Interlocked.Exchange(ref _undo, null)?.Invoke();
        }
    }
}
