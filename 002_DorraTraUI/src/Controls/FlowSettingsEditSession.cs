using System;
using System.Collections.Generic;
using System.Linq;
using DorraTra.Core.Diagnostics;
using DorraTra.Core.Logging;

namespace DorraTra.UI.Controls
{
    /// <summary>
    /// 설정 창의 항목들을 묶어 바뀜 표시 · 저장 · 원래대로 · 기본값을 한꺼번에 다룬다.
    /// </summary>
    public sealed class FlowSettingsEditSession
    {
        private readonly List<IFlowSettingsEditable> _parts = [];

        /// <summary>항목.</summary>
        public IReadOnlyList<IFlowSettingsEditable> Parts => _parts;

        /// <summary>바뀜 여부나 틀린 값 글이 달라졌을 때.</summary>
        public event EventHandler? StateChanged;

        /// <summary>저장이 모두 성공했을 때(저장할 것이 없으면 쏘지 않는다).</summary>
        public event EventHandler? Saved;

        public void Add(IFlowSettingsEditable part)
        {
            ArgumentNullException.ThrowIfNull(part);
            // Adding the same part twice is ignored, so it is never committed twice.
            if (!_parts.Contains(part)) _parts.Add(part);
        }
        /// <summary>항목을 정한 자리에 넣는다. 자리는 목록 범위 안으로 맞춘다.</summary>
        public void Insert(int index, IFlowSettingsEditable part)
        {
            ArgumentNullException.ThrowIfNull(part);
            if (_parts.Contains(part)) return;
            _parts.Insert(Math.Clamp(index, 0, _parts.Count), part);
        }
        public bool Remove(IFlowSettingsEditable part) => _parts.Remove(part);
        public void Clear() => _parts.Clear();

        // ── 들여다봄 ──────────────────────────────────────────────
        public bool IsDirty => _parts.Any(SafeDirty);
        public string? ValidationError
        {
            // 검사에서 예외가 나면 그 글을 틀린 값 글로 돌려보낸다.
            get
            {
                foreach (var p in _parts)
                {
                    string? error;
                    // A getter that throws becomes a validation message, which blocks saving
                    // instead of crashing the window.
                    try { error = p.ValidationError; }
                    catch (Exception e) { error = e.Message; }
                    if (!string.IsNullOrWhiteSpace(error)) return error;
                }
                return null;
            }
        }
        /// <summary>
        /// Runs both checks on every call; saving needs changes and no message.
        /// </summary>
        public bool CanSave => IsDirty && ValidationError == null;

        /// <summary>항목의 값이 달라졌을 때 부른다. 상태가 바뀐 때만 <see cref="StateChanged"/>를 쏜다.</summary>
        public void Refresh()
        {
            var dirty = IsDirty;
            var error = ValidationError;
            // Compares against the last state that was announced, so repeated calls without a
            // change raise no event.
            if (dirty == _lastDirty && string.Equals(error, _lastError, StringComparison.Ordinal)) return;      // 바뀐 것이 없으면 알리지 않는다.
            _lastDirty = dirty;
            _lastError = error;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Starts false with no message, so the first Refresh on a clean session stays silent.
        /// </summary>
        private bool _lastDirty;
        private string? _lastError;

        /// <summary>마지막 저장이 실패했거나 막힌 까닭.</summary>
        public string? LastError { get; private set; }

        /// <summary>마지막 저장에서 성공한 항목 수.</summary>
        public int LastCommittedCount { get; private set; }

        // ── 되는 일 ──────────────────────────────────────────────
        public FlowSettingsSaveOutcome Save()
        {
            LastError = null;
            var validationError = ValidationError;
            if (validationError != null)
            {
                LastError = validationError;   // 저장을 막은 글 그대로.
                Refresh();
                return FlowSettingsSaveOutcome.Blocked;
            }
            // The dirty set is taken once before committing, so parts that become clean while
            // saving don't change the loop.
            var dirty = _parts.Where(SafeDirty).ToList();
            if (dirty.Count == 0) { Refresh(); return FlowSettingsSaveOutcome.NothingToSave; }
            var errors = new List<string>();
            // Reset only when a commit is about to run; blocked and empty saves keep the previous
            // count.
            LastCommittedCount = 0;
            foreach (var p in dirty)
            {
                try
                {
                    p.Commit();
                    LastCommittedCount++;
                }
                catch (Exception e)
                {
                    errors.Add(FriendlyExceptionMessage.Describe(e, false));
                    DiagLog.Warn("SettingsShell", $"저장 실패({p}): {e.GetType().Name}: {e.Message}");
                    if (p is FlowSettingsEditable { StopOnFailure: true }) break;   // 이 항목이 실패하면 뒤의 항목은 저장하지 않는다.
                }
            }
            // Refresh runs before Saved is raised, so listeners see the state after the commits.
            Refresh();
            if (errors.Count > 0)
            {
                // Identical messages from several parts are shown once.
                LastError = string.Join(" · ", errors.Distinct());
                return FlowSettingsSaveOutcome.Failed;
            }
            Saved?.Invoke(this, EventArgs.Empty);
            return FlowSettingsSaveOutcome.Saved;
        }

        public void Revert()
        {
            foreach (var p in _parts)
            {
                try { p.Revert(); }
                catch (Exception e) { DiagLog.Warn("SettingsShell", $"되돌리기 실패({p}): {e.Message}"); }
            }
            LastError = null;
            Refresh();
        }

        /// <summary>항목마다 기본값으로 채운다 — 아직 저장하지 않았으니 되돌릴 수 있다.</summary>
        public void FillDefaults()
        {
            foreach (var p in _parts)
            {
                try { p.FillDefaults(); }
                catch (Exception e) { DiagLog.Warn("SettingsShell", $"기본값 채우기 실패({p}): {e.Message}"); }
            }
            Refresh();
        }

        private static bool SafeDirty(IFlowSettingsEditable p)
        {
            try { return p.IsDirty; }
            catch (Exception e)
            {
                DiagLog.Warn("FlowSettingsEditSession", $"바뀜 판정 실패({p}): {e.Message}");
                return true;   // 답할 수 없으면 바뀐 것으로 친다.
            }
        }
    }
}
