/*
 * STAND-IN for the RenriMex loader, the host of native mods (not rebuilt here). It keeps one
 * IModHost2 for each mod id it is started with, and publishes those hosts and its Harmony
 * assembly in AppDomain data, where the NativeKit's SaveData and LoaderCopy find them. Its
 * save-data registry is real: Save collects each registered key's string and version, and Load
 * hands each back to its mod (as not existed for a key the save lacks). Host members that no own
 * code calls throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RenriMex.NativeKit;

namespace RenriMex.Loader
{
    /// <summary>The loader: its mods' hosts and their save data.</summary>
    public sealed class ModLoader
    {
        private readonly Dictionary<string, IModHost> _hosts = new();
        private readonly List<(string Slot, int Version, Func<string> Save, Action<SaveLoad> Load)> _saveData = new();

        public ModLoader(params string[] modIds)
        {
            foreach (string id in modIds)
                _hosts[id] = new ModHost(id, this);
        }

        /// <summary>Publishes the hosts and the loader's Harmony assembly for the mods to find.</summary>
        public void Start()
        {
            AppDomain.CurrentDomain.SetData(SaveData.HostsKey, (IReadOnlyDictionary<string, IModHost>)_hosts);
            AppDomain.CurrentDomain.SetData(LoaderCopy.HarmonyKey, typeof(Harmony).Assembly);
        }

        public void Stop()
        {
            AppDomain.CurrentDomain.SetData(SaveData.HostsKey, null);
            AppDomain.CurrentDomain.SetData(LoaderCopy.HarmonyKey, null);
        }

        /// <summary>Each registered key's string and version, by "mod id/key".</summary>
        public Dictionary<string, (string Data, int Version)> Save()
        {
            var save = new Dictionary<string, (string, int)>();
            foreach (var entry in _saveData)
                save[entry.Slot] = (entry.Save(), entry.Version);
            return save;
        }

        /// <summary>Hands every registered key its stored string back.</summary>
        public void Load(IReadOnlyDictionary<string, (string Data, int Version)> save)
        {
            foreach (var entry in _saveData)
                entry.Load(save.TryGetValue(entry.Slot, out var kept)
                    ? new SaveLoad(kept.Data, kept.Version, true) : new SaveLoad(null, 0, false));
        }

        private sealed class ModHost : IModHost2
        {
            private readonly ModLoader _loader;

            public ModHost(string modId, ModLoader loader)
            {
                ModId = modId;
                _loader = loader;
            }

            public string ModId { get; }

            public void RegisterSaveData(string key, int currentVersion, Func<string> save, Action<SaveLoad> load) =>
                _loader._saveData.Add((ModId + "/" + key, currentVersion, save, load));

            public string Route => throw new NotSupportedException();
            public ISetting AddToggle(string key, string label, bool defaultValue, string tooltip = null, Action onChanged = null) =>
                throw new NotSupportedException();
            public ISetting AddSlider(string key, string label, double min, double max, double defaultValue, bool integral = false,
                string tooltip = null, Action onChanged = null) => throw new NotSupportedException();
            public ISetting AddChoice(string key, string label, string[] options, int defaultIndex, string tooltip = null,
                Action onChanged = null) => throw new NotSupportedException();
            public void OnGameTick(Action handler) => throw new NotSupportedException();
            public void ScheduleEvery(int intervalTicks, Action work) => throw new NotSupportedException();
            public void AddDevCommand(string category, string label, Action action) => throw new NotSupportedException();
            public void AddPlayerCommand(string category, string label, Action action) => throw new NotSupportedException();
            public void PublishCapability<T>(string owner, string name, int version, Func<T> provide, T fallback,
                Func<T, bool> validate = null, string unit = null, Func<T, double> scalar = null, double scalarMin = double.NaN,
                double scalarMax = double.NaN, int refreshEveryTicks = 0) => throw new NotSupportedException();
            public bool TryQuery<T>(string owner, string name, int version, out T value) => throw new NotSupportedException();
            public void Subscribe(string eventName, Action<object> handler) => throw new NotSupportedException();
            public void Emit(string eventName, object data = null) => throw new NotSupportedException();
        }
    }
}
