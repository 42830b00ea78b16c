/*
 * A thin static wrapper over the BepInEx log source. While Source is null, every message is
 * dropped without error, and Plugin.Awake sets it before anything else runs.
 */
using BepInEx.Logging;

namespace RemoteStorage
{
    internal static class Log
    {
        public static ManualLogSource Source;

        public static void Info(string msg) { if (Source != null) Source.LogInfo(msg); }
        public static void Warn(string msg) { if (Source != null) Source.LogWarning(msg); }
        public static void Error(string msg) { if (Source != null) Source.LogError(msg); }
    }
}
