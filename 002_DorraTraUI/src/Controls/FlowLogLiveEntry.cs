/*
 * Holds the live state of one progress line for data binding. Title, category and cancel
 * capability are fixed, while percent, indeterminate mode, status and cancel availability change
 * only through Report, SetIndeterminate and RequestCancel. Each private setter ignores an
 * unchanged value and otherwise raises PropertyChanged, and percent or mode changes also refresh
 * PercentText. Complete notifies its listeners once so the line can be removed.
 */
using System;
using System.ComponentModel;

namespace DorraTra.UI.Controls;

/// <summary>
/// 하나의 진행 라인을 나타내는 UI 바인딩 대상입니다. UI 스레드에서 생성/갱신해야 합니다.
/// </summary>
public sealed class FlowLogLiveEntry : INotifyPropertyChanged
{
    private double _percent;
    private bool _isIndeterminate;
    private string _status = string.Empty;
    private bool _cancelEnabled = true;

    public FlowLogLiveEntry(string title, string category = "", bool canCancel = false)
    {
        Title = title;
        Category = category;
        CanCancel = canCancel;
    }

    public string Title { get; }
    public string Category { get; }
    public bool CanCancel { get; }

    public double Percent
    {
        get => _percent;
        private set
        {
            // Differences smaller than double.Epsilon count as equal, so in practice only
            // identical values are skipped.
            if (Math.Abs(_percent - value) < double.Epsilon) return;
            _percent = value;
            Raise(nameof(Percent));
            Raise(nameof(PercentText));
        }
    }

    public bool IsIndeterminate
    {
        get => _isIndeterminate;
        private set
        {
            if (_isIndeterminate == value) return;
            _isIndeterminate = value;
            Raise(nameof(IsIndeterminate));
            Raise(nameof(PercentText));
        }
    }

    public string Status
    {
        get => _status;
        private set
        {
            if (string.Equals(_status, value, StringComparison.Ordinal)) return;
            _status = value;
            Raise(nameof(Status));
        }
    }

    public bool CancelEnabled
    {
        get => _cancelEnabled;
        private set
        {
            if (_cancelEnabled == value) return;
            _cancelEnabled = value;
            Raise(nameof(CancelEnabled));
        }
    }

    /// <summary>
    /// The cast truncates, so 42.9 shows as "42%".
    /// </summary>
    public string PercentText => IsIndeterminate ? string.Empty : $"{(int)Percent}%";

    /// <summary>취소 요청 시 발생합니다(UI 스레드).</summary>
    public event Action? CancelRequested;
    /// <summary>완료 시 컨트롤이 해당 줄을 제거하기 위해 발생합니다.</summary>
    public event Action<FlowLogLiveEntry>? Completed;

    public void Report(int percent, string? status)
    {
        // A negative percent leaves the current percent and mode untouched, so Report(-1, "x")
        // updates only the status. Values above 100 are capped, so Report(150, null) stores 100.
        if (percent >= 0)
        {
            IsIndeterminate = false;
            Percent = Math.Min(percent, 100);
        }
        if (status is not null)
        {
            Status = status;
        }
    }

    public void SetIndeterminate(string? status)
    {
        IsIndeterminate = true;
        if (status is not null) Status = status;
    }

    public void Complete()
    {
        // The handler is detached before it is invoked, so a later Complete call notifies nobody.
        var handler = Completed;
        Completed = null;
        handler?.Invoke(this);
    }

    internal void RequestCancel()
    {
        if (!CanCancel || !CancelEnabled) return;
        // Nothing in this class sets CancelEnabled back to true.
        CancelEnabled = false; // 중복 취소 요청 방지
        CancelRequested?.Invoke();
    }

    private void Raise(string name)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public event PropertyChangedEventHandler? PropertyChanged;
}
