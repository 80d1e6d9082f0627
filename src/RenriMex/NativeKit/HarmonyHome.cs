/*
 * IModHost is the interface through which a mod reaches the native host. It covers settings
 * controls, per-tick and scheduled callbacks, dev and player commands, and publishing or querying
 * versioned capabilities between mods. GamePatchKind lists the kinds of member a game patch can
 * target.
 */
using System;

namespace RenriMex.NativeKit
{
	/// <summary>What a game patch targets.</summary>
	internal enum GamePatchKind { Method, Getter, Setter, Constructor }

	/// <summary>Contract the native side understands.</summary>
	public interface IModHost
	{
		string ModId { get; }
		string Route { get; }

		ISetting AddToggle(string key, string label, bool defaultValue,
			string tooltip = null, Action onChanged = null);
		/// <summary>
		/// The slider is bounded by min and max, and integral limits it to whole values. The
		/// tooltip and change callback are optional.
		/// </summary>
		ISetting AddSlider(string key, string label, double min, double max,
			double defaultValue, bool integral = false, string tooltip = null, Action onChanged = null);
		ISetting AddChoice(string key, string label, string[] options, int defaultIndex,
			string tooltip = null, Action onChanged = null);

		void OnGameTick(Action handler);

		/// <summary>
		/// The interval is counted in game ticks, and work runs once per interval.
		/// </summary>
		void ScheduleEvery(int intervalTicks, Action work);

		void AddDevCommand(string category, string label, Action action);
		void AddPlayerCommand(string category, string label, Action action);

		/// <summary>
		/// Publish this mod's service for OTHER mods, alongside <see cref="TryQuery"/>.
		/// </summary>
		void PublishCapability<T>(string owner, string name, int version,
			Func<T> provide, T fallback, Func<T, bool> validate = null,
			string unit = null, Func<T, double> scalar = null,
			double scalarMin = double.NaN, double scalarMax = double.NaN,
			int refreshEveryTicks = 0);

		/// <summary>
		/// Read a binding another mod publishes.
		/// </summary>
		bool TryQuery<T>(string owner, string name, int version, out T value);
	}
}
