using System;

namespace DorraTra.UI.Controls
{
    /// <summary>
    /// 설정 화면이 한 항목과 주고받는 약속 — 바뀜 여부, 저장, 되돌리기.
    /// </summary>
    public interface IFlowSettingsEditable
    {
        /// <summary>아직 저장되지 않은 바뀜이 있나.</summary>
        bool IsDirty { get; }

        /// <summary>바꾼 값을 저장소에 쓰고, 기준점을 앞으로 옮긴다.</summary>
        void Commit();

        /// <summary>바뀌지 않은 상태로 되돌린다.</summary>
        void Revert();

        /// <summary>적혀 있으면 저장을 막고 이 글을 보여 준다.</summary>
        string? ValidationError => null;

        /// <summary>이 항목의 몫만 기본값으로 채운다. 아직 저장 전이다.</summary>
        public void FillDefaults() { }
    }

    /// <summary>
    /// <see cref="IFlowSettingsEditable"/>을 대리자로 만드는 구현.
    /// </summary>
    public sealed class FlowSettingsEditable : IFlowSettingsEditable
    {
        private readonly Func<bool> _isDirty;
        private readonly Action _commit;
        private readonly Action _revert;
        private readonly Action? _fillDefaults;
        private readonly Func<string?>? _validate;

        /// <param name="isDirty">아직 저장하지 않은 바뀜이 있나.</param>
        /// <param name="commit">저장하는 동사.</param>
        /// <param name="revert">값과 화면을 되돌리는 동사.</param>
        /// <param name="fillDefaults">기본값으로 채우는 동사 — 기본값이 있는 항목만 넘긴다.</param>
        /// <param name="validate">틀린 값이 있으면 저장을 막고 보여 줄 글. <see cref="IFlowSettingsEditable.ValidationError"/>.</param>
        public FlowSettingsEditable(Func<bool> isDirty, Action commit, Action revert, Action? fillDefaults = null, Func<string?>? validate = null, string? name = null)
        {
            _isDirty = isDirty ?? throw new ArgumentNullException(nameof(isDirty));
            _commit = commit ?? throw new ArgumentNullException(nameof(commit));
            _revert = revert ?? throw new ArgumentNullException(nameof(revert));
            _fillDefaults = fillDefaults;
            _validate = validate;
            Name = name;
        }

        public string? Name { get; }
        public bool StopOnFailure { get; init; }

        public bool IsDirty => _isDirty();
        public string? ValidationError => _validate?.Invoke();
        public void Commit() => _commit();
        public void Revert() => _revert();
        public void FillDefaults() => _fillDefaults?.Invoke();

        /// <summary>
        /// Used in log messages; falls back to the type name when no name was given.
        /// </summary>
        public override string ToString() => Name ?? base.ToString()!;
    }

    /// <summary>
    /// 값 하나짜리 항목 — 저장된 값과 고른 값을 비교한다.
    /// </summary>
    public sealed class FlowSettingsValue<T> : IFlowSettingsEditable
    {
        private readonly Action<T> _commit;
        private readonly Action<T>? _show;
        private readonly System.Collections.Generic.IEqualityComparer<T> _eq;

        public FlowSettingsValue(T saved, Action<T> commit, Action<T>? show = null,
            T defaultValue = default!, bool hasDefault = false,
            System.Collections.Generic.IEqualityComparer<T>? comparer = null)
        {
            Saved = saved;
            Pending = saved;
            _commit = commit ?? throw new ArgumentNullException(nameof(commit));
            _show = show;
            Default = defaultValue;
            HasDefault = hasDefault;
            _eq = comparer ?? System.Collections.Generic.EqualityComparer<T>.Default;
        }

        /// <summary>마지막으로 저장된 값.</summary>
        public T? Saved { get; private set; } = default!;

        /// <summary>화면이 고른 값.</summary>
        public T? Pending { get; set; } = default!;

        /// <summary>기본값으로 채울 때 쓰는 값.</summary>
        public T? Default { get; }
        public bool HasDefault { get; }

        /// <summary>
        /// Uses the comparer given to the constructor, so values its comparer calls equal are not
        /// dirty.
        /// </summary>
        public bool IsDirty => !_eq.Equals(Saved, Pending);

        public void Commit()
        {
            // Skips the write when nothing changed, so an unchanged value never reaches the store.
            if (!IsDirty) return;
            _commit(Pending!);
            // The baseline moves only after the write returns; if the write throws, the value
            // stays dirty.
            Saved = Pending;
        }

        public void Revert()
        {
            Pending = Saved;
            _show?.Invoke(Pending!);
        }

        public void FillDefaults()
        {
            // Items built without hasDefault keep their pending value when defaults are filled.
            if (!HasDefault) return;
            Pending = Default;
            _show?.Invoke(Pending!);
        }

        /// <summary>바뀐 게 없을 때만 바깥에서 온 값을 기준으로 받아들인다. 고르는 중이면 손대지 않는다.</summary>
        /// <remarks>true는 받아들였다는 뜻이지 값이 바뀌었다는 뜻이 아니다.</remarks>
        public bool AcceptExternal(T value)
        {
            if (IsDirty) return false;
            Saved = value;
            Pending = value;
            _show?.Invoke(value);
            return true;
        }
    }

    /// <summary>
    /// 여러 값이 묶인 설정 — 바뀜은 JSON 글로 비교한다.
    /// </summary>
    public sealed class FlowSettingsDraft<T> : IFlowSettingsEditable, System.ComponentModel.INotifyPropertyChanged
        where T : class, new()
    {
        private readonly Func<T> _load;
        private readonly Action<T> _save;
        private readonly Func<T> _defaults;
        private readonly Func<T, string?>? _validate;
        private string _savedJson;
        private T _value;

        /// <param name="load">현재 저장된 값.</param>
        /// <param name="save">저장소에 쓰는 동사.</param>
        /// <param name="defaults">원래대로 값.</param>
        public FlowSettingsDraft(Func<T> load, Action<T> save, Func<T>? defaults = null, Func<T, string?>? validate = null)
        {
            _load = load ?? throw new ArgumentNullException(nameof(load));
            _save = save ?? throw new ArgumentNullException(nameof(save));
            _defaults = defaults ?? (() => new T());
            _validate = validate;
            // Edits a clone, so changes made on screen never touch the loaded object until Commit.
            _value = Clone(_load());
            // The baseline is the serialized text; only public properties count, because fields
            // are excluded.
            _savedJson = Json(_value);
        }

        /// <summary><see cref="Value"/>가 통째로 바뀌었을 때 알린다.</summary>
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>화면이 고치는 값.</summary>
        public T Value
        {
            get => _value;
            private set { _value = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Value))); }
        }

        /// <summary>
        /// Reserializes on every check, so cost grows with object size; equal JSON counts as
        /// unchanged even for different instances.
        /// </summary>
        public bool IsDirty => !string.Equals(Json(_value), _savedJson, StringComparison.Ordinal);

        public string? ValidationError => _validate?.Invoke(_value);

        public void Commit()
        {
            // No dirty check here; the session only calls Commit on dirty parts.
            _save(_value);
            _savedJson = Json(_value);
        }

        public void Revert()
        {
            var v = Clone(_load());
            // Revert reloads from the store rather than from the baseline text, so outside changes
            // saved since then are picked up.
            _savedJson = Json(v);
            Value = v;
        }

        public void FillDefaults() => Value = Clone(_defaults());   // 저장 전 상태

        /// <summary>JSON을 거쳐 깊은 복사를 한다.</summary>
        private static T Clone(T source) => System.Text.Json.JsonSerializer
            .Deserialize<T>(System.Text.Json.JsonSerializer.Serialize(source, JsonOptions), JsonOptions) ?? new T();

        private static string Json(T v) => System.Text.Json.JsonSerializer.Serialize(v, JsonOptions);
        private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
        {
            IncludeFields = false,
            WriteIndented = false,
        };
    }
}
