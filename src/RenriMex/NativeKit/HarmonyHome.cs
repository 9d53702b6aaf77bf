/*
 * Makes sure Harmony is there before a native mod touches any of its types: it is either loaded
 * in the process already or lies beside the mod (0Harmony.dll), and is then loaded from there.
 * Report writes a mod's startup trouble to its own log file in the temp folder, since the mod's
 * normal log may not work yet.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// Finds Harmony for a native mod, and reports to the mod's log file when it cannot.
    /// </summary>
    public static class HarmonyHome
    {
        private const string HarmonyAssembly = "0Harmony";

        /// <summary>
        /// True when Harmony is loaded, or loadable from beside the calling mod; otherwise the
        /// reason is reported to <paramref name="logFile"/> and false is returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Ensure(string modName, string logFile)
        {
            string beside = null;
            try
            {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                    if (asm.GetName().Name == HarmonyAssembly) return true;
                beside = Path.Combine(Path.GetDirectoryName(Assembly.GetCallingAssembly().Location) ?? "",
                    HarmonyAssembly + ".dll");
                if (File.Exists(beside)) { Assembly.LoadFrom(beside); return true; }
            }
            catch (Exception ex)
            {
                Report(modName, logFile, "Harmony could not be loaded from " + beside + ": " + ex.Message);
                return false;
            }
            Report(modName, logFile, $"Harmony ({HarmonyAssembly}.dll) is neither loaded nor beside the mod " +
                $"at {beside}; {modName} does not start.");
            return false;
        }

        /// <summary>
        /// Appends one time-stamped line to <paramref name="logFile"/> in the temp folder; never throws.
        /// </summary>
        public static void Report(string modName, string logFile, string message)
        {
            try
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), logFile),
                    DateTime.Now.ToString("HH:mm:ss") + "  [" + modName + "] " + message + Environment.NewLine);
            }
            catch { }
        }
    }
}
