using System;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// The save/load and event surface, composing over <see cref="IModHost"/> rather than
    /// widening it - a mod that needs save data opts in with <c>is IModHost2</c>.
    /// </summary>
    public interface IModHost2 : IModHost
    {
        /// <summary>
        /// Store an opaque string under <paramref name="key"/>, with the caller's
        /// <paramref name="currentVersion"/> for its own migration check.
        /// </summary>
        void RegisterSaveData(string key, int currentVersion, Func<string> save, Action<SaveLoad> load);

        /// <summary>
        /// Subscribe to a named event.
        /// </summary>
        void Subscribe(string eventName, Action<object> handler);

        /// <summary>Raise a named event.</summary>
        void Emit(string eventName, object data = null);
    }
}
