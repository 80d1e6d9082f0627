/*
 * Adapts a spec, a dictionary of plain BCL delegates named after the IModHost2 members, to the
 * host interface. The loader builds the spec, so neither side needs the other's types. Contract:
 *   "ModId", "Route": string
 *   "AddToggle": Func<string, string, bool, string, Action, Func<double>>
 *       (key, label, default, tooltip, onChanged) → getter of the current value (1/0)
 *   "AddSlider": Func<string, string, double, double, double, bool, string, Action, Func<double>>
 *       (key, label, min, max, default, integral, tooltip, onChanged) → getter of the value
 *   "AddChoice": Func<string, string, string[], int, string, Action, Func<double>>
 *       (key, label, options, defaultIndex, tooltip, onChanged) → getter of the index
 *   "OnGameTick": Action<Action>            "ScheduleEvery": Action<int, Action>
 *   "AddDevCommand", "AddPlayerCommand": Action<string, string, Action> (category, label, action)
 *   "RegisterSaveData": Action<string, int, Func<string>, Action<bool, int, string>>
 *       (key, version, save, load(existed, version, data))
 *   "Subscribe": Action<string, Action<object>>    "Emit": Action<string, object>
 * A missing or mistyped entry is logged once and its member does nothing; a setting then keeps
 * its default. Capabilities never go through the loader: they live in the shared dictionary
 * (see Shared).
 */
using System;
using System.Collections.Generic;

namespace RenriMex.NativeKit;

public class DelegateHost : IModHost2
{
    private readonly Dictionary<string, object> _spec;
    private readonly Action<string> _log;
    private readonly HashSet<string> _missing = new();

    public DelegateHost(Dictionary<string, object> spec, Action<string> log)
    {
        _spec = spec ?? new Dictionary<string, object>();
        _log = log ?? (_ => { });
    }

    public string ModId => Entry<string>(nameof(ModId)) ?? "";
    public string Route => Entry<string>(nameof(Route)) ?? "unknown route";

    /// <summary>
    /// The spec entry of type D, or null (logged once per key) when it is absent or of another
    /// type.
    /// </summary>
    private D Entry<D>(string key) where D : class
    {
        _spec.TryGetValue(key, out var v);
        if (v is D d) return d;
        bool first;
        lock (_missing) first = _missing.Add(key);
        if (first)
            _log(v == null
                ? $"[host] the host has no {key}; that part does nothing"
                : $"[host] the host's {key} is a {v.GetType().Name}, not a {typeof(D).Name}; that part does nothing");
        return null;
    }

    public ISetting AddToggle(string key, string label, bool defaultValue, string tooltip = null, Action onChanged = null)
        => new Setting(Entry<Func<string, string, bool, string, Action, Func<double>>>(nameof(AddToggle))
            ?.Invoke(key, label, defaultValue, tooltip, onChanged), defaultValue ? 1 : 0);

    public ISetting AddSlider(string key, string label, double min, double max, double defaultValue, bool integral = false,
        string tooltip = null, Action onChanged = null)
        => new Setting(Entry<Func<string, string, double, double, double, bool, string, Action, Func<double>>>(nameof(AddSlider))
            ?.Invoke(key, label, min, max, defaultValue, integral, tooltip, onChanged), defaultValue);

    public ISetting AddChoice(string key, string label, string[] options, int defaultIndex, string tooltip = null, Action onChanged = null)
        => new Setting(Entry<Func<string, string, string[], int, string, Action, Func<double>>>(nameof(AddChoice))
            ?.Invoke(key, label, options, defaultIndex, tooltip, onChanged), defaultIndex);

    public void OnGameTick(Action handler) => Entry<Action<Action>>(nameof(OnGameTick))?.Invoke(handler);

    public void ScheduleEvery(int intervalTicks, Action work) => Entry<Action<int, Action>>(nameof(ScheduleEvery))?.Invoke(intervalTicks, work);

    public void AddDevCommand(string category, string label, Action action)
        => Entry<Action<string, string, Action>>(nameof(AddDevCommand))?.Invoke(category, label, action);

    public void AddPlayerCommand(string category, string label, Action action)
        => Entry<Action<string, string, Action>>(nameof(AddPlayerCommand))?.Invoke(category, label, action);

    public void RegisterSaveData(string key, int currentVersion, Func<string> save, Action<SaveLoad> load)
        => Entry<Action<string, int, Func<string>, Action<bool, int, string>>>(nameof(RegisterSaveData))
            ?.Invoke(key, currentVersion, save, (existed, version, data) => load?.Invoke(new SaveLoad(existed, version, data)));

    public void Subscribe(string eventName, Action<object> handler)
        => Entry<Action<string, Action<object>>>(nameof(Subscribe))?.Invoke(eventName, handler);

    public void Emit(string eventName, object data = null) => Entry<Action<string, object>>(nameof(Emit))?.Invoke(eventName, data);

    /// <summary>
    /// Stores a provider under owner/name@version in the shared capability dictionary. It yields
    /// provide() when that does not throw, passes validate and lies within [scalarMin, scalarMax]
    /// (each bound only when given), and the fallback otherwise. unit and refreshEveryTicks are
    /// not used: the value is produced afresh on every read.
    /// </summary>
    public void PublishCapability<T>(string owner, string name, int version, Func<T> provide, T fallback,
        Func<T, bool> validate = null, string unit = null, Func<T, double> scalar = null,
        double scalarMin = double.NaN, double scalarMax = double.NaN, int refreshEveryTicks = 0)
    {
        Func<object> get = () =>
        {
            try
            {
                if (provide == null) return fallback;
                var v = provide();
                if (validate != null && !validate(v)) return fallback;
                if (scalar != null)
                {
                    var s = scalar(v);
                    if (double.IsNaN(s) || s < scalarMin || s > scalarMax) return fallback;
                }
                return v;
            }
            catch { return fallback; }
        };
        var caps = Shared.Get<Dictionary<string, Func<object>>>(Shared.CapabilitiesKey);
        lock (caps) caps[Shared.CapabilityKey(owner, name, version)] = get;
    }

    public bool TryQuery<T>(string owner, string name, int version, out T value)
        => Shared.TryRead(owner, name, version, out value);

    /// <summary>
    /// Reads the host's getter on every access; without one it answers the default.
    /// </summary>
    private sealed class Setting : ISetting
    {
        private readonly Func<double> _get;
        private readonly double _default;

        public Setting(Func<double> get, double defaultValue) { _get = get; _default = defaultValue; }

        public double Number => _get?.Invoke() ?? _default;
        public bool Bool => Number != 0;
        public int Int => (int)Math.Round(Number);
        public int Index => (int)Number;
    }
}
