using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using DorraTra.Core.Logging;
using DorraTra.Platform.Ai;
using DorraTra.UI.Controls;
using DorraTra.UI.Resources;
using DorraTra.UI.Services;

namespace DorraTra.UI.Ai;

/// <summary>
/// Sage 패널: 제공자의 문맥 항목(칩으로 넣고 빼기)과 템플릿을 보여 주고, 질문이나 템플릿으로 프롬프트를 짜
/// (<see cref="SagePromptComposer"/>, 가림 포함) <see cref="SageExecutor"/> 로 보내며, 진행 상태·답·오류를 그린다.
/// 답이 오면 제공자의 적용 액션을 내민다.
/// </summary>
public sealed class SagePanelWindow : FlowWindow
{
    /// <summary>문맥 블록 전체에 주는 글자 수.</summary>
    private const int MaxContextChars = 24000;

    private readonly ISageContextProvider _provider;
    private readonly SageScope? _scope;
    private readonly List<(SageContextItem Item, FlowChip Chip)> _chips = new();
    private readonly List<SagePromptComposer.Turn> _history = new();

    private readonly Border _card = new() { Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 12), CornerRadius = new CornerRadius(6), Visibility = Visibility.Collapsed };
    private readonly FlowTextBox _input = new() { Placeholder = SageUiStrings.InputPlaceholder };
    private readonly FlowButton _send = new() { Variant = FlowButtonVariant.Primary, Margin = new Thickness(8, 0, 0, 0), MinWidth = 84 };
    private readonly TextBlock _asked = new() { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
    private readonly TextBox _answer = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _redacted = new() { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly FlowButton _copy = new() { Content = SageUiStrings.Copy, Icon = FlowIcons.Copy, Variant = FlowButtonVariant.Ghost };
    private readonly FlowButton _again = new() { Content = SageUiStrings.Again, Icon = FlowIcons.Refresh, Variant = FlowButtonVariant.Ghost };
    private readonly WrapPanel _actions = new();

    private CancellationTokenSource? _run;
    private int _runId;
    /// <summary>마지막으로 보낸 질문과 템플릿 — 「다시」가 같은 것을 묻는다.</summary>
    private (string Question, SagePromptTemplate? Template)? _last;
    /// <summary>마지막 묻기가 답을 받아 대화에 한 턴을 더했는지.</summary>
    private bool _lastTurnAdded;

    private SagePanelWindow(ISageContextProvider provider, SageScope? scope)
    {
        _provider = provider;
        _scope = scope;
        Title = SageUiStrings.Title;
        Width = 560;
        Height = 640;
        MinWidth = 420;
        MinHeight = 420;
        ShowMinimizeButton = false;
        TitleBarRight = new FlowBadge { Content = SageUiStrings.LocalBadge, Variant = FlowBadgeVariant.Accent, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };

        var root = new DockPanel { Margin = new Thickness(16) };
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        top.Children.Add(Secondary(new TextBlock { Text = SageUiStrings.Role, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) }));
        _card.SetResourceReference(Border.BackgroundProperty, "SurfaceSubtleBrush");
        top.Children.Add(_card);

        var items = _provider.ContextItems(ScopeOrScreen);
        if (items.Count > 0)
        {
            top.Children.Add(Header(SageUiStrings.ContextHeader));
            var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
            foreach (var item in items) row.Children.Add(Chip(item));
            top.Children.Add(row);
        }
        var templates = _provider.Templates(ScopeOrScreen);
        if (templates.Count > 0)
        {
            top.Children.Add(Header(SageUiStrings.TemplatesHeader));
            var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
            foreach (var template in templates)
            {
                var button = new FlowButton { Content = template.Name, Variant = FlowButtonVariant.Secondary, Margin = new Thickness(0, 0, 6, 6) };
                button.Click += (_, _) => Ask(null, template);
                row.Children.Add(button);
            }
            top.Children.Add(row);
        }
        top.Children.Add(Header(SageUiStrings.AnswerHeader));
        root.Children.Add(top);

        var input = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(input, Dock.Bottom);
        DockPanel.SetDock(_send, Dock.Right);
        input.Children.Add(_send);
        input.Children.Add(_input);
        root.Children.Add(input);

        var status = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(status, Dock.Bottom);
        DockPanel.SetDock(_redacted, Dock.Right);
        status.Children.Add(Secondary(_redacted));
        status.Children.Add(Secondary(_status));
        root.Children.Add(status);

        var answerTools = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(answerTools, Dock.Bottom);
        answerTools.Children.Add(_copy);
        answerTools.Children.Add(_again);
        answerTools.Children.Add(_actions);
        root.Children.Add(answerTools);

        DockPanel.SetDock(_asked, Dock.Top);
        root.Children.Add(_asked);
        _answer.SetResourceReference(BackgroundProperty, "AppBackgroundBrush");
        _answer.SetResourceReference(ForegroundProperty, "TextPrimaryBrush");
        root.Children.Add(_answer);
        Content = root;

        _send.Click += (_, _) =>
        {
            if (_run != null) _run.Cancel();
            else Ask(_input.Text, null);
        };
        _input.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter || _run != null) return;
            e.Handled = true;
            Ask(_input.Text, null);
        };
        _copy.Click += (_, _) =>
        {
            if (FlowClipboard.TrySetText(_answer.Text)) _copy.Content = SageUiStrings.Copied;
        };
        _again.Click += (_, _) =>
        {
            if (_last is not { } last || _run != null) return;
            // 다시 물을 때는 지난 답을 앞선 대화로 치지 않는다.
            if (_lastTurnAdded) _history.RemoveAt(_history.Count - 1);
            Ask(last.Question, last.Template);
        };
        Closed += (_, _) => _run?.Cancel();

        SetIdle();
        ShowAnswer("");
        if (!SageAssistant.IsSageInstalled)
            ShowCard(SageUiStrings.CardNotInstalled, SageUiStrings.CardInstall, () => SageAssistant.OpenInstaller(this));
    }

    /// <summary>
    /// 패널을 띄운다. <paramref name="templateId"/> 가 제공자의 템플릿이면 뜨자마자 그 템플릿으로 묻는다.
    /// </summary>
    public static SagePanelWindow Show(Window owner, ISageContextProvider provider, SageScope? scope, string? templateId = null)
    {
        ArgumentNullException.ThrowIfNull(provider);
        var panel = new SagePanelWindow(provider, scope);
        if (owner is { IsLoaded: true })
        {
            panel.Owner = owner;
            panel.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else panel.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var template = templateId == null ? null : provider.Templates(panel.ScopeOrScreen).FirstOrDefault(t => t.Id == templateId);
        if (template != null) panel.ContentRendered += (_, _) => panel.Ask(null, template);
        panel.Show();
        return panel;
    }

    /// <summary>범위가 없는 패널(제목줄 단추)은 화면 전체를 범위로 삼는다.</summary>
    private SageScope ScopeOrScreen => _scope ?? SageScope.Screen;

    private async void Ask(string? question, SagePromptTemplate? template)
    {
        if (_run != null) return;
        question = question?.Trim() ?? "";
        if (template == null && question.Length == 0)
        {
            _status.Text = SageUiStrings.NoQuestion;
            return;
        }
        var run = _run = new CancellationTokenSource();
        int id = ++_runId;
        _last = (question, template);
        _lastTurnAdded = false;
        _card.Visibility = Visibility.Collapsed;
        _actions.Children.Clear();
        _send.Content = SageUiStrings.Stop;
        _send.Icon = FlowIcons.Stop;
        _again.IsEnabled = false;
        _asked.Text = template != null ? F(SageUiStrings.AskedTemplateFormat, template.Name)
            : F(_history.Count > 0 ? SageUiStrings.AskedFollowUpFormat : SageUiStrings.AskedFormat, question);
        ShowAnswer("");
        try
        {
            var (contexts, images) = await LoadContextAsync(run.Token);
            var (prompt, redacted) = SagePromptComposer.Compose(template?.Instruction ?? question, _scope?.Text ?? "",
                contexts, _history, MaxContextChars);
            _redacted.Text = redacted > 0 ? F(SageUiStrings.RedactedFormat, redacted) : "";
            var request = new SageRequest
            {
                Prompt = prompt,
                ImagesPng = images.Count > 0 ? images : null,
                Shape = template?.Shape ?? SageShape.Free,
                CallerApp = _provider.AppId,
                TemplateId = template?.Id ?? "",
                System = template?.System,
                Temperature = template?.Temperature,
                MaxTokens = template?.MaxTokens,
            };
            // Progress 는 만든 스레드(UI)로 넘겨 준다. 끝난 뒤 늦게 온 알림은 버린다.
            var progress = new Progress<SageProgress>(p => { if (id == _runId && _run != null) OnProgress(p); });
            var result = await SageExecutor.Default.RunAsync(request, progress, run.Token);
            if (id != _runId) return;
            if (result.Ok) OnAnswer(result, template, template?.Name ?? question);
            else OnFailure(result);
        }
        catch (Exception ex)
        {
            // 문맥 항목을 읽다 깨지거나 중단된 경우.
            DiagLog.Warn("SagePanel", $"묻기 실패: {ex.Message}");
            _status.Text = F(SageUiStrings.StatusFailedFormat, ex is OperationCanceledException ? DorraTra.Platform.Resources.SageText.Sage_Cancelled : ex.Message);
        }
        finally
        {
            run.Dispose();
            if (id == _runId)
            {
                _run = null;
                SetIdle();
            }
        }
    }

    /// <summary>켜진 칩의 내용을 읽는다. 글은 문맥 블록, 그림은 첨부가 된다.</summary>
    private async Task<(List<(string Label, string Text, int Chars)> Contexts, List<byte[]> Images)> LoadContextAsync(CancellationToken ct)
    {
        var contexts = new List<(string, string, int)>();
        var images = new List<byte[]>();
        foreach (var (item, chip) in _chips)
        {
            if (!chip.IsSelected) continue;
            _status.Text = F(SageUiStrings.BuildingFormat, item.Label);
            var content = await item.Load(ct);
            if (item.Kind == SageItemKind.Image)
            {
                if (content.ImagePng is { Length: > 0 } png) images.Add(png);
            }
            else contexts.Add((item.Label, content.Text, item.MaxChars));
        }
        return (contexts, images);
    }

    private void OnProgress(SageProgress p)
    {
        _status.Text = p.Stage switch
        {
            SageStage.Connecting => SageUiStrings.StatusConnecting,
            SageStage.Queued => F(SageUiStrings.StatusQueuedFormat, p.QueuePosition),
            SageStage.LoadingModel => SageUiStrings.StatusLoading,
            _ => SageUiStrings.StatusThinking,
        };
        if (p.Accumulated.Length > 0) ShowAnswer(p.Accumulated);
    }

    private void OnAnswer(SageResult result, SagePromptTemplate? template, string question)
    {
        ShowAnswer(Guard(() => template?.Present?.Invoke(result)) ?? result.Answer);
        _history.Add(new SagePromptComposer.Turn(question, result.Answer));
        _lastTurnAdded = true;
        var problem = Guard(() => template?.Check?.Invoke(result));
        _status.Text = string.IsNullOrEmpty(problem)
            ? F(SageUiStrings.StatusDoneFormat, result.Seconds.ToString("0.0", CultureInfo.CurrentCulture))
            : F(SageUiStrings.StatusFailedFormat, problem);
        _status.ToolTip = result.Model is { } model ? $"{result.Via} · {model}" : result.Via;
        if (template == null || !string.IsNullOrEmpty(problem)) return;
        foreach (var action in _provider.ApplyActions(template, ScopeOrScreen).Where(a => a.IsApplicable(result)))
        {
            var button = new FlowButton
            {
                Content = action.Label,
                Variant = action.Id == template.ApplyActionId ? FlowButtonVariant.PrimarySoft : FlowButtonVariant.Secondary,
                Margin = new Thickness(6, 0, 0, 0),
            };
            button.Click += async (_, _) => await ApplyAsync(action, result, button);
            _actions.Children.Add(button);
        }
    }

    private async Task ApplyAsync(SageApplyAction action, SageResult result, FlowButton button)
    {
        if (!FlowMessageBox.Confirm(F(SageUiStrings.ApplyConfirmFormat, action.Label), SageUiStrings.Title, owner: this)) return;
        button.IsEnabled = false;
        string? error = null;
        try
        {
            if (!await action.Apply(result)) error = action.Label;
        }
        catch (Exception ex)
        {
            DiagLog.Warn("SagePanel", $"적용 실패({action.Id}): {ex.Message}");
            error = ex.Message;
        }
        if (error == null) FlowToastHost.Show(SageUiStrings.ApplyDone, FlowToastType.Success);
        else
        {
            FlowToastHost.Show(F(SageUiStrings.ApplyFailedFormat, error), FlowToastType.Error);
            button.IsEnabled = true;
        }
    }

    private void OnFailure(SageResult result)
    {
        _status.Text = F(SageUiStrings.StatusFailedFormat, result.Error);
        switch (result.Failure)
        {
            case SageFailure.NotInstalled:
                ShowCard(SageUiStrings.CardNotInstalled, SageUiStrings.CardInstall, () => SageAssistant.OpenInstaller(this));
                break;
            case SageFailure.NoModel:
                ShowCard(SageUiStrings.CardNoModel, null, null);
                break;
            case SageFailure.ApiDisabled:
                ShowCard(SageUiStrings.CardCliOnly, null, null);
                break;
            case SageFailure.DisabledByPolicy:
                ShowCard(SageUiStrings.CardDisabled, SageUiStrings.CardDismiss, Close);
                break;
        }
    }

    /// <summary>설치·모델·정책처럼 묻기 전에 풀어야 할 일을 알리는 카드.</summary>
    private void ShowCard(string text, string? buttonText, Action? click)
    {
        var body = new DockPanel();
        if (buttonText != null && click != null)
        {
            var button = new FlowButton { Content = buttonText, Variant = FlowButtonVariant.PrimarySoft, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            button.Click += (_, _) => click();
            DockPanel.SetDock(button, Dock.Right);
            body.Children.Add(button);
        }
        body.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        _card.Child = body;
        _card.Visibility = Visibility.Visible;
    }

    /// <summary>문맥 항목 하나의 칩. 민감 항목은 꺼진 채 시작한다.</summary>
    private FlowChip Chip(SageContextItem item)
    {
        var chip = new FlowChip
        {
            Content = F(item.Kind == SageItemKind.Image ? SageUiStrings.ImageChipFormat : SageUiStrings.TextChipFormat, item.Label),
            CanSelect = true,
            IsSelected = !item.Sensitive,
            Margin = new Thickness(0, 0, 6, 6),
        };
        chip.SetBinding(FlowChip.IconProperty, new Binding(nameof(FlowChip.IsSelected))
        {
            Source = chip,
            Converter = ChipOnIcon.Instance,
            ConverterParameter = item.Kind == SageItemKind.Image ? FlowIcons.Image : FlowIcons.FileText,
        });
        chip.SetBinding(FlowChip.VariantProperty, new Binding(nameof(FlowChip.IsSelected)) { Source = chip, Converter = ChipOnVariant.Instance });
        void Tip(object? s, EventArgs e) => chip.ToolTip = chip.IsSelected ? SageUiStrings.ChipOnTip : SageUiStrings.ChipOffTip;
        // AddValueChanged keeps the chip and handler alive from a static table, so it is removed on close.
        var isSelected = DependencyPropertyDescriptor.FromProperty(FlowChip.IsSelectedProperty, typeof(FlowChip));
        isSelected.AddValueChanged(chip, Tip);
        Closed += (_, _) => isSelected.RemoveValueChanged(chip, Tip);
        Tip(null, EventArgs.Empty);
        _chips.Add((item, chip));
        return chip;
    }

    private void ShowAnswer(string text)
    {
        _answer.Text = text.Length > 0 ? text : SageUiStrings.AnswerEmpty;
        _answer.Opacity = text.Length > 0 ? 1 : 0.6;
        _copy.IsEnabled = text.Length > 0;
        _copy.Content = SageUiStrings.Copy;
    }

    private void SetIdle()
    {
        _send.Content = SageUiStrings.Send;
        _send.Icon = FlowIcons.Send;
        _again.IsEnabled = _last != null;
    }

    /// <summary>제공자가 준 함수가 깨져도 패널은 원래 답을 보여 준다.</summary>
    private static string? Guard(Func<string?> call)
    {
        try { return call(); }
        catch (Exception ex)
        {
            DiagLog.Warn("SagePanel", $"템플릿 함수 실패: {ex.Message}");
            return null;
        }
    }

    private static TextBlock Header(string text) =>
        new() { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };

    private static TextBlock Secondary(TextBlock block)
    {
        block.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        return block;
    }

    private static string F(string format, object arg) => string.Format(CultureInfo.CurrentCulture, format, arg);
}
