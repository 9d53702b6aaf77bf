/*
 * Entry point the game calls after loading this Dec: it makes sure Harmony is present, then
 * applies all patches, reporting any startup failure to the mod's own log file.
 */
using System;
using System.Runtime.CompilerServices;

namespace AshAITweaks.Native
{
    /// <summary>
    /// The game's mod-loading seam: once Harmony is available, the mod's patches are applied.
    /// </summary>
    public class Bootstrap : Dec.Dec
    {
        public override void PostLoad(Action<string> reporter)
        {
            try
            {
                if (RenriMex.NativeKit.HarmonyHome.Ensure("AI Tweaks", "ashaitweaks.log"))
                    Start();
            }
            catch (Exception ex)
            {
                RenriMex.NativeKit.HarmonyHome.Report("AI Tweaks", "ashaitweaks.log",
                    "could not start: " + ex);
            }
        }

        /// <summary>
        /// NoInlining keeps Start a separate method, so the types it touches are only resolved once
        /// Ensure has returned true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Start() => AITweaksMod.ApplyAll("game mod loader");
    }
}
