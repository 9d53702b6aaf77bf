/*
 * A handle on the RenriMex loader's own copy of Harmony. The loader publishes that assembly in
 * AppDomain data; TryCreate makes a Harmony instance of it by reflection, and Patch hands it the
 * target with prefix, postfix, transpiler and finalizer wrapped in that copy's HarmonyMethod, so
 * all mods' patches go through the one copy the loader runs.
 */
using System;
using System.Reflection;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// Patches through the loader's Harmony copy, by reflection.
    /// </summary>
    public sealed class LoaderCopy
    {
        /// <summary>AppDomain data key under which the loader publishes its Harmony assembly.</summary>
        public const string HarmonyKey = "renrimex.loader.harmony";

        private readonly object _harmony;
        private readonly Type _harmonyMethod;
        private readonly MethodInfo _patch;

        private LoaderCopy(object harmony, Type harmonyMethod, MethodInfo patch)
        {
            _harmony = harmony;
            _harmonyMethod = harmonyMethod;
            _patch = patch;
        }

        /// <summary>
        /// A handle on the loader's Harmony copy under <paramref name="harmonyId"/>, or null when
        /// no loader runs.
        /// </summary>
        public static LoaderCopy TryCreate(string harmonyId)
        {
            if (!(AppDomain.CurrentDomain.GetData(HarmonyKey) is Assembly copy)) return null;
            Type harmony = copy.GetType("HarmonyLib.Harmony", true);
            Type method = copy.GetType("HarmonyLib.HarmonyMethod", true);
            MethodInfo patch = harmony.GetMethod("Patch", new[] { typeof(MethodBase), method, method, method, method });
            return new LoaderCopy(Activator.CreateInstance(harmony, harmonyId), method, patch);
        }

        /// <summary>
        /// Patches <paramref name="target"/> with { prefix, postfix, transpiler, finalizer }; a null
        /// slot is left out.
        /// </summary>
        public void Patch(MethodBase target, MethodInfo[] patches)
        {
            var args = new object[5];
            args[0] = target;
            for (int i = 0; i < 4 && i < patches.Length; i++)
                if (patches[i] != null) args[i + 1] = Activator.CreateInstance(_harmonyMethod, patches[i]);
            try { _patch.Invoke(_harmony, args); }
            catch (TargetInvocationException ex) when (ex.InnerException != null) { throw ex.InnerException; }
        }
    }
}
