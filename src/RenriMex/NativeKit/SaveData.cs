/*
 * Registers a mod's save data with the RenriMex loader. The loader publishes its hosts in
 * AppDomain data by mod id; Register finds the mod's IModHost2 there and hands its save and load
 * callbacks on. Without a running loader, or without a host for the mod, it throws.
 */
using System;
using System.Collections.Generic;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// Save-data registration through the loader's <see cref="IModHost2"/>.
    /// </summary>
    public static class SaveData
    {
        /// <summary>AppDomain data key under which the loader publishes its hosts by mod id.</summary>
        public const string HostsKey = "renrimex.loader.hosts";

        /// <summary>
        /// Keeps <paramref name="save"/>'s string under <paramref name="key"/> in each save, and hands
        /// it back to <paramref name="load"/> as (data, version, existed) when a save is loaded.
        /// </summary>
        public static void Register(string modId, string key, int version, Func<string> save,
            Action<string, int, bool> load, Action<string> log)
        {
            if (!(AppDomain.CurrentDomain.GetData(HostsKey) is IReadOnlyDictionary<string, IModHost> hosts))
                throw new InvalidOperationException("no RenriMex loader is running");
            if (!hosts.TryGetValue(modId, out IModHost host) || !(host is IModHost2 host2))
                throw new InvalidOperationException("the RenriMex loader has no save-data host for " + modId);
            host2.RegisterSaveData(key, version, save, l => load(l.Data, l.Version, l.Existed));
            log?.Invoke($"save data '{key}' (version {version}) registered with the RenriMex loader.");
        }
    }
}
