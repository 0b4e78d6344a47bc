/*
 * Gives each FlowWindow at most one AI entry button, keeping its state in a Slot stored in a
 * private attached property on the window. The first Attach call builds the button, puts it at the
 * front of the title bar and binds Ctrl+Shift+A. Later calls only replace the stored action, and
 * the tooltip if one is given, when their priority is higher. The click handler and the shortcut
 * both call slot.Open when they fire, so a later replacement redirects both without rebinding.
 * ButtonOf and PriorityOf read the same slot and return null when nothing is attached.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using DorraTra.UI.Controls;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Ai
{
    /// <summary>FlowSage 진입 통로 — Ctrl+Shift+A로 창 상단의 진입을 여는 구조가 통일 규약.</summary>
    public static class FlowAiEntry
    {
        /// <summary>
        /// A higher number wins. If AskAi (10) attaches first and Sage (0) follows, 0 &gt; 10 is
        /// false, so the AskAi action stays.
        /// </summary>
        public const int PrioritySage = 0;
        public const int PriorityAskAi = 10;

        public const Key ShortcutKey = Key.A;
        public const ModifierKeys ShortcutModifiers = ModifierKeys.Control | ModifierKeys.Shift;
        public const string ShortcutText = "Ctrl+Shift+A";

        private static readonly DependencyProperty SlotProperty =
            DependencyProperty.RegisterAttached(nameof(FlowAiEntry) + "Slot", typeof(Slot), typeof(FlowAiEntry));

        public static Button ButtonOf(Window window)
        {
            return window.GetValue(SlotProperty) is Slot s ? s.Button : null;
        }

        public static int? PriorityOf(Window window)
        {
            return window.GetValue(SlotProperty) is Slot s ? s.Priority : null;
        }

        private sealed class Slot
        {
            public Button Button;
            public int Priority = int.MinValue;
            public Action Open = () => { };
        }

        private sealed class Relay : System.Windows.Input.ICommand
        {
            private Action run;

            public Relay(Action run)
            {
                this.run = run;
            }

            /// <summary>
            /// CanExecute is constantly true, so there is never a change to announce and
            /// subscriptions are dropped.
            /// </summary>
            public event EventHandler CanExecuteChanged { add { } remove { } }

            public bool CanExecute(object parameter) => true;

            public void Execute(object parameter) => run();
        }

        /// <summary>이미 부착돼 있으면 가장 강한 주체만 남긴다 — 제품 주체가 고리를 만들기 전에 진입을 선점해도 단축키가 그쪽으로 새지 않게.</summary>
        public static Button Attach(FlowWindow window, int priority, Action open, string tooltip = null)
        {
            ArgumentNullException.ThrowIfNull(window);
            ArgumentNullException.ThrowIfNull(open);

            // A repeat call never creates a second button or key binding. It returns the existing
            // button whether or not its priority won.
            if (window.GetValue(SlotProperty) is Slot existing)
            {
                // Equal priority does not replace, so the first of two equal callers keeps the
                // entry.
                if (priority > existing.Priority)
                {
                    existing.Priority = priority;
                    existing.Open = open;
                    // A null tooltip keeps the earlier text even when the action is replaced.
                    if (tooltip != null) SetTip(existing.Button, tooltip);
                }
                return existing.Button;
            }

            var slot = new Slot { Priority = priority, Open = open };

            var button = new Button
            {
                Content = new FlowIcon { Data = FlowIcons.AiSpark, Size = 16 },
                Padding = new Thickness(10, 2, 10, 2),
                Margin = new Thickness(0, 0, 4, 0),
                Focusable = false,
                VerticalAlignment = VerticalAlignment.Stretch,
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(0)
            };
            button.SetResourceReference(Control.BackgroundProperty, "AreaLinkBgBrush");
            button.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
            SetTip(button, tooltip ?? SageUiStrings.TitleTip);
            // The lambda reads slot.Open at click time, so an upgrade made after this point still
            // takes effect.
            button.Click += (_, _) => slot.Open();
            slot.Button = button;
            window.SetValue(SlotProperty, slot); // 제목줄에 꽂기 전에 기록 — 이 기록이 곧 표식(버튼 생존에 묶지 않는다)

            InsertTitleButton(window, button);
            window.InputBindings.Add(new KeyBinding(new Relay(() => slot.Open()), ShortcutKey, ShortcutModifiers));
            return button;
        }

        private static void SetTip(Button b, string tip)
        {
            // The same string serves as the hover tooltip and as the automation name read by
            // accessibility tools.
            b.ToolTip = tip; // 호버로 뜨는 풍선
            AutomationProperties.SetName(b, tip); // + 포커스 진입 시 접근성이 읽는 이름
        }

        /// <summary>조작면을 제목줄 맨 앞에 모은다 — 받침면의 종류에 따라 방식이 다르다.</summary>
        internal static void InsertTitleButton(FlowWindow window, Button button)
        {
            switch (window.TitleBarRight)
            {
                case null:
                    window.TitleBarRight = button;
                    break;
                case Panel existing: // 줄을 새로 만들지 않고 제일 앞에 꽂는다
                    existing.Children.Insert(0, button);
                    break;
                // Content is cleared before the element goes into the row because a WPF element
                // can have only one logical parent. The button goes first, so it sits left of the
                // old content.
                case UIElement element:
                    window.TitleBarRight = null;
                    var row = new StackPanel { Orientation = Orientation.Horizontal };
                    row.Children.Add(button);
                    row.Children.Add(element);
                    window.TitleBarRight = row;
                    break;
                // A non-UI value cannot be a panel child, so a ContentPresenter displays it
                // through WPF's normal content rules.
                default: // 정해지지 않은 값 — 표시 방식을 추측하지 않고 표시만 맡긴다
                    var generic = new StackPanel { Orientation = Orientation.Horizontal };
                    generic.Children.Add(button);
                    generic.Children.Add(new ContentPresenter { Content = window.TitleBarRight });
                    window.TitleBarRight = generic;
                    break;
            }
        }
    }
}
