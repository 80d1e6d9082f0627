/*
 * Defines what a mod asks of its host: settings that return ISetting handles, tick handlers and
 * repeating schedules, dev and player commands, and published and queried capabilities. Through
 * IModHost2 it adds versioned save data and an event bus. GamePatchKind tells the patch loader
 * which kind of member a patch attribute targets.
 */
using System;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// MedicalMod.PatchTargets resolves Getter and Setter as property accessors, Constructor by
    /// argument types, and Method, or any other value, by member name and arguments.
    /// </summary>
    internal enum GamePatchKind
    {
        Method = 0,
        Getter = 1,
        Setter = 2,
        Constructor = 3,
    }

    public interface IModHost
    {
        string ModId { get; }
        string Route { get; }

        ISetting AddToggle(string key, string label, bool defaultValue, string tooltip = null, Action onChanged = null);
        ISetting AddSlider(string key, string label, double min, double max, double defaultValue, bool integral = false, string tooltip = null, Action onChanged = null);
        ISetting AddChoice(string key, string label, string[] options, int defaultIndex, string tooltip = null, Action onChanged = null);

        void OnGameTick(Action handler);
        void ScheduleEvery(int intervalTicks, Action work);

        void AddDevCommand(string category, string label, Action action);
        void AddPlayerCommand(string category, string label, Action action);

        void PublishCapability<T>(string owner, string name, int version, Func<T> provide, T fallback,
            Func<T, bool> validate = null, string unit = null,
            Func<T, double> scalar = null, double scalarMin = double.NaN, double scalarMax = double.NaN,
            int refreshEveryTicks = 0);

        bool TryQuery<T>(string owner, string name, int version, out T value);
    }

    /// <summary>Host with save data and events, passed to <see cref="AshMedical.MedicalMod.Start"/>.</summary>
    public interface IModHost2 : IModHost
    {
        /// <summary>Save round-trip, key-scoped.</summary>
        void RegisterSaveData(string key, int currentVersion, Func<string> save, Action<SaveLoad> load);

        /// <summary>The mod's event bus.</summary>
        void Subscribe(string eventName, Action<object> handler);
        void Emit(string eventName, object data = null);
    }

    /// <summary>
    /// MedicalSettings reads toggles through Bool and sliders through Number, once on declaring and
    /// again from each onChanged callback.
    /// </summary>
    public interface ISetting
    {
        bool Bool { get; }
        double Number { get; }
        int Int { get; }
        int Index { get; }
    }
}
