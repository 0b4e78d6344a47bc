/*
 * Writes a value with SetCurrentValue only when it differs, so paired properties mirroring each
 * other stop after one round.
 */
using System;
using System.Windows;

namespace DorraTra.UI.Controls
{
    internal static class FlowPropertyAlias
    {
        public static void Mirror(DependencyObject d, DependencyProperty target, object? value)
        {
            ArgumentNullException.ThrowIfNull(target);

            if (Equals(d.GetValue(target), value))
                return;

            d.SetCurrentValue(target, value);
        }
    }
}
