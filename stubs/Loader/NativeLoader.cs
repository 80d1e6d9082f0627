/*
 * Stand-in for the maker's native loader ("RenriMex loader"). Install publishes the host surface
 * under "renrimex.native.loader" in AppDomain data: a Func<string, Dictionary<string, object>>
 * giving each mod id a spec of plain delegates (the contract is written out in the add-on's
 * NativeKit/DelegateHost.cs). Whatever a mod registers through it lands in the lists below, where
 * the game stand-in reads it: settings, tick handlers, scheduled work, dev and player commands,
 * save data per key and version, and event subscribers. StartFromLoader is the loader's own route
 * into a mod: it reads loader.json in the mod folder and calls the mod's start method with a spec.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace RenriMex.Loader
{
    public static class NativeLoader
    {
        public const string LoaderKey = "renrimex.native.loader";
        private const string DefaultModId = "renrimex.medical";

        public sealed class Setting
        {
            public string ModId { get; internal set; }
            public string Key { get; internal set; }
            public string Label { get; internal set; }
            /// <summary>"toggle", "slider" or "choice".</summary>
            public string Kind { get; internal set; }
            /// <summary>1/0 for a toggle, the number for a slider, the option index for a choice.</summary>
            public double Value { get; internal set; }
            public double Min { get; internal set; }
            public double Max { get; internal set; }
            public bool Integral { get; internal set; }
            public string[] Options { get; internal set; } = Array.Empty<string>();
            public string Tooltip { get; internal set; }
            internal Action OnChanged;
        }

        public sealed class Command
        {
            public string Category { get; internal set; }
            public string Label { get; internal set; }
            public Action Action { get; internal set; }
        }

        private sealed class SaveEntry
        {
            public string Key;
            public int Version;
            public Func<string> Save;
            public Action<bool, int, string> Load;
        }

        private static readonly List<Setting> _settings = new List<Setting>();
        private static readonly List<Action> _tickHandlers = new List<Action>();
        private static readonly List<(int Interval, Action Work)> _scheduled = new List<(int, Action)>();
        private static readonly List<Command> _devCommands = new List<Command>();
        private static readonly List<Command> _playerCommands = new List<Command>();
        private static readonly List<SaveEntry> _saves = new List<SaveEntry>();
        private static readonly Dictionary<string, List<Action<object>>> _subscribers = new Dictionary<string, List<Action<object>>>();
        private static long _tick;

        public static IReadOnlyList<Setting> Settings => _settings;
        public static IReadOnlyList<Command> DevCommands => _devCommands;

        /// <summary>Publishes the host surface; a second call leaves the first in place.</summary>
        public static void Install()
        {
            if (AppDomain.CurrentDomain.GetData(LoaderKey) is Func<string, Dictionary<string, object>>) return;
            AppDomain.CurrentDomain.SetData(LoaderKey, (Func<string, Dictionary<string, object>>)(id => SpecFor(id, null)));
        }

        /// <summary>A fresh spec for one mod; everything it registers goes into the loader's lists.</summary>
        private static Dictionary<string, object> SpecFor(string modId, string route)
        {
            var spec = new Dictionary<string, object>
            {
                ["ModId"] = modId,
                ["AddToggle"] = (Func<string, string, bool, string, Action, Func<double>>)((key, label, def, tip, changed)
                    => AddSetting(modId, key, label, "toggle", 0, 1, true, null, def ? 1 : 0, tip, changed)),
                ["AddSlider"] = (Func<string, string, double, double, double, bool, string, Action, Func<double>>)((key, label, min, max, def, integral, tip, changed)
                    => AddSetting(modId, key, label, "slider", min, max, integral, null, def, tip, changed)),
                ["AddChoice"] = (Func<string, string, string[], int, string, Action, Func<double>>)((key, label, options, def, tip, changed)
                    => AddSetting(modId, key, label, "choice", 0, Math.Max(0, (options?.Length ?? 1) - 1), true, options, def, tip, changed)),
                ["OnGameTick"] = (Action<Action>)(h => { if (h != null) _tickHandlers.Add(h); }),
                ["ScheduleEvery"] = (Action<int, Action>)((every, work) => { if (work != null) _scheduled.Add((Math.Max(1, every), work)); }),
                ["AddDevCommand"] = (Action<string, string, Action>)((cat, label, act) => _devCommands.Add(new Command { Category = cat, Label = label, Action = act })),
                ["AddPlayerCommand"] = (Action<string, string, Action>)((cat, label, act) => _playerCommands.Add(new Command { Category = cat, Label = label, Action = act })),
                ["RegisterSaveData"] = (Action<string, int, Func<string>, Action<bool, int, string>>)((key, version, save, load) =>
                {
                    _saves.RemoveAll(s => s.Key == key);
                    _saves.Add(new SaveEntry { Key = key, Version = version, Save = save, Load = load });
                }),
                ["Subscribe"] = (Action<string, Action<object>>)((evt, h) =>
                {
                    if (evt == null || h == null) return;
                    if (!_subscribers.TryGetValue(evt, out var list)) _subscribers[evt] = list = new List<Action<object>>();
                    list.Add(h);
                }),
                ["Emit"] = (Action<string, object>)((evt, data) => Emit(evt, data)),
            };
            if (route != null) spec["Route"] = route;
            return spec;
        }

        /// <summary>A setting declared again (same mod and key) keeps its stored value.</summary>
        private static Func<double> AddSetting(string modId, string key, string label, string kind, double min, double max,
            bool integral, string[] options, double value, string tooltip, Action changed)
        {
            var s = _settings.FirstOrDefault(x => x.ModId == modId && x.Key == key);
            if (s == null)
            {
                s = new Setting { ModId = modId, Key = key, Value = Fit(value, min, max, integral) };
                _settings.Add(s);
            }
            s.Label = label; s.Kind = kind; s.Min = min; s.Max = max; s.Integral = integral;
            s.Options = options ?? Array.Empty<string>(); s.Tooltip = tooltip; s.OnChanged = changed;
            s.Value = Fit(s.Value, min, max, integral);
            return () => s.Value;
        }

        private static double Fit(double v, double min, double max, bool integral)
        {
            if (integral) v = Math.Round(v);
            return Math.Min(Math.Max(v, min), max);
        }

        /// <summary>
        /// Finds the setting by key, else by label (case-insensitive), parses on/off/true/false, a
        /// number or an option name, clamps (and rounds when integral), stores it and calls the
        /// change callback.
        /// </summary>
        public static bool Set(string keyOrLabel, string value)
        {
            var s = _settings.FirstOrDefault(x => string.Equals(x.Key, keyOrLabel, StringComparison.OrdinalIgnoreCase))
                 ?? _settings.FirstOrDefault(x => string.Equals(x.Label, keyOrLabel, StringComparison.OrdinalIgnoreCase));
            if (s == null || value == null) return false;
            var text = value.Trim();
            double v;
            int option = Array.FindIndex(s.Options, o => string.Equals(o, text, StringComparison.OrdinalIgnoreCase));
            if (option >= 0) v = option;
            else if (text.Equals("on", StringComparison.OrdinalIgnoreCase) || text.Equals("true", StringComparison.OrdinalIgnoreCase)) v = 1;
            else if (text.Equals("off", StringComparison.OrdinalIgnoreCase) || text.Equals("false", StringComparison.OrdinalIgnoreCase)) v = 0;
            else if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v) || double.IsNaN(v)) return false;
            s.Value = Fit(v, s.Min, s.Max, s.Integral);
            try { s.OnChanged?.Invoke(); } catch { }
            return true;
        }

        /// <summary>
        /// One loader tick: every tick handler, then every scheduled job whose interval divides
        /// the tick count. A throwing handler is skipped over.
        /// </summary>
        public static void Tick()
        {
            _tick++;
            foreach (var h in _tickHandlers.ToArray())
                try { h(); } catch { }
            foreach (var (interval, work) in _scheduled.ToArray())
                if (_tick % interval == 0)
                    try { work(); } catch { }
        }

        /// <summary>
        /// Runs the dev command with this exact label, else the one whose label alone starts with,
        /// else contains, the text (case-insensitive). False when none or several match.
        /// </summary>
        public static bool RunDevCommand(string label)
        {
            if (label == null) return false;
            var hit = _devCommands.FirstOrDefault(c => c.Label == label)
                ?? Unique(c => c.Label.Equals(label, StringComparison.OrdinalIgnoreCase))
                ?? Unique(c => c.Label.StartsWith(label, StringComparison.OrdinalIgnoreCase))
                ?? Unique(c => c.Label.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0);
            if (hit == null) return false;
            hit.Action?.Invoke();
            return true;
        }

        private static Command Unique(Func<Command, bool> match)
        {
            var hits = _devCommands.Where(c => c.Label != null && match(c)).Take(2).ToList();
            return hits.Count == 1 ? hits[0] : null;
        }

        /// <summary>Every registered key with its version and data; a save callback that throws leaves its key out.</summary>
        public static Dictionary<string, (int Version, string Data)> SaveAll()
        {
            var saved = new Dictionary<string, (int Version, string Data)>();
            foreach (var s in _saves.ToArray())
                try { saved[s.Key] = (s.Version, s.Save?.Invoke()); } catch { }
            return saved;
        }

        /// <summary>Calls every registered load: (true, version, data) when saved holds the key, else (false, 0, null).</summary>
        public static void LoadAll(Dictionary<string, (int Version, string Data)> saved)
        {
            foreach (var s in _saves.ToArray())
                try
                {
                    if (saved != null && saved.TryGetValue(s.Key, out var e)) s.Load?.Invoke(true, e.Version, e.Data);
                    else s.Load?.Invoke(false, 0, null);
                }
                catch { }
        }

        public static void Emit(string evt, object data = null)
        {
            if (evt == null || !_subscribers.TryGetValue(evt, out var list)) return;
            foreach (var h in list.ToArray())
                try { h(data); } catch { }
        }

        /// <summary>
        /// The loader's own route into a mod. loader.json in the mod folder names the assembly
        /// (relative to the folder), the static start method ("Namespace.Type.Method", taking the
        /// spec), and optionally "id" (default renrimex.medical) and "route" (default "RenriMex
        /// loader").
        /// </summary>
        public static void StartFromLoader(string modFolder)
        {
            Install();
            string assemblyPath, start, id, route;
            using (var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(modFolder, "loader.json"))))
            {
                string Read(string name) => doc.RootElement.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
                assemblyPath = Read("assembly") ?? throw new InvalidDataException("loader.json names no \"assembly\"");
                start = Read("start") ?? throw new InvalidDataException("loader.json names no \"start\"");
                id = Read("id") ?? DefaultModId;
                route = Read("route") ?? "RenriMex loader";
            }
            var file = Path.GetFullPath(Path.Combine(modFolder, assemblyPath));
            var name = Path.GetFileNameWithoutExtension(file);
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                ?? Assembly.LoadFrom(file);
            int dot = start.LastIndexOf('.');
            if (dot <= 0) throw new InvalidDataException("loader.json \"start\" is not Namespace.Type.Method: " + start);
            var type = asm.GetType(start.Substring(0, dot), throwOnError: true);
            var method = type.GetMethod(start.Substring(dot + 1), BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                null, new[] { typeof(Dictionary<string, object>) }, null)
                ?? throw new MissingMethodException(type.FullName, start.Substring(dot + 1) + "(Dictionary<string, object>)");
            method.Invoke(null, new object[] { SpecFor(id, route) });
        }
    }
}
