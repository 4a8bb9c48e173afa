// Stand-in for UnityEngine, the game engine, which can't be had here: only what LitePerf uses.
// Settings are plain static state that the mod sets and a host can read back; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Color { public static Color cyan, white, yellow; }

    public enum LogType { Warning, Log }
    public enum StackTraceLogType { None, ScriptOnly }

    public static class Application
    {
        static readonly Dictionary<LogType, StackTraceLogType> types = new();
        public static void SetStackTraceLogType(LogType logType, StackTraceLogType type) => types[logType] = type;
        public static StackTraceLogType GetStackTraceLogType(LogType logType) => types.GetValueOrDefault(logType, StackTraceLogType.ScriptOnly);
    }

    public static class QualitySettings
    {
        public static int asyncUploadTimeSlice, asyncUploadBufferSize, particleRaycastBudget;
        public static bool asyncUploadPersistentBuffer;
    }

    public class Camera
    {
        // The cameras of the loaded scene; the game replaces them when it loads another.
        public static Camera[] allCameras = new Camera[0];
        public bool enabled = true, useOcclusionCulling;
    }

    public class WaitForSeconds
    {
        public readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
    }

    public static class Resources
    {
        public static int unloadCount;
        public static void UnloadUnusedAssets() => unloadCount++;
    }
}

namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        public enum Mode { Disabled, Enabled }
        public static Mode GCMode;
        public static ulong incrementalTimeSliceNanoseconds;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public int buildIndex; public string name; }
}
