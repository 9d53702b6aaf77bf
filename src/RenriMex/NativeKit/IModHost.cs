/*
 * Declares what a native mod may ask of its host. The host provides settings rows returned as
 * ISetting handles, per-tick and interval callbacks, and entries in the developer and player
 * command lists. It also carries named, versioned values that one mod publishes and another reads
 * with TryQuery, keyed by owner, name and version.
 */
using System;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// The contract a native mod calls against.
    /// </summary>
    public interface IModHost
    {
        /// <summary>The mod's own id, used to namespace its settings.</summary>
        string ModId { get; }

        /// <summary>The sidebar route the mod's settings page is docked under.</summary>
        string Route { get; }

        /// <summary>
        /// Each Add call declares one settings row and returns the handle its value is read from
        /// later; onChanged, when given, is the callback for changes.
        /// </summary>
        ISetting AddToggle(string key, string label, bool defaultValue,
            string tooltip = null, Action onChanged = null);
        ISetting AddSlider(string key, string label, double min, double max, double defaultValue,
            bool integral = false, string tooltip = null, Action onChanged = null);
        /// <summary>
        /// A choice holds a position in options, starting at defaultIndex.
        /// </summary>
        ISetting AddChoice(string key, string label, string[] options, int defaultIndex,
            string tooltip = null, Action onChanged = null);

        /// <summary>
        /// Runs <paramref name="handler"/> on every game tick.
        /// </summary>
        void OnGameTick(Action handler);

        /// <summary>
        /// Unlike OnGameTick, work takes an interval in ticks.
        /// </summary>
        void ScheduleEvery(int intervalTicks, Action work);

        /// <summary>
        /// Adds an entry to the developer or the player command list, under a category.
        /// </summary>
        void AddDevCommand(string category, string label, Action action);
        void AddPlayerCommand(string category, string label, Action action);

        /// <summary>
        /// Publishes one named value for other mods to read by owner, name and version.
        ///
        /// <paramref name="provide"/> is what is reported; <paramref name="fallback"/> is what is
        /// reported when no value is available; <paramref name="validate"/> rejects a value shaped
        /// wrongly. <paramref name="refreshEveryTicks"/> re-runs provide() at that interval.
        /// </summary>
        void PublishCapability<T>(string owner, string name, int version, Func<T> provide,
            T fallback, Func<T, bool> validate = null, string unit = null,
            Func<T, double> scalar = null, double scalarMin = double.NaN, double scalarMax = double.NaN,
            int refreshEveryTicks = 0);

        /// <summary>
        /// Reads a named value published by the mod named <paramref name="owner"/>, at the given
        /// version.
        /// </summary>
        bool TryQuery<T>(string owner, string name, int version, out T value);
    }
}
