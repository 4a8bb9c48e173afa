// The start: plays MelonLoader's and the game's part for LitePerf, and no more.
using System.Globalization;
using System.Reflection;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using static UnityEngine.QualitySettings;
using static UnityEngine.Scripting.GarbageCollector;

// Each argument is registered as another loaded mod under that name before LitePerf loads, so the
// mod's load report can find it.
foreach (var name in args)
    MelonMod.RegisteredMelons.Add(new MelonMod { Info = new MelonInfoAttribute(typeof(MelonMod), name, "1.0.0", null) });
MelonHost.Load(Assembly.Load("LitePerf"));
// This throws unless the root menu holds exactly one element named LitePerf.
var page = (Page)Page.Root.Elements.Single(p => p.ElementName == "LitePerf");
// Report always returns true, so state is printed before each read; the loop ends when input runs
// out and ReadLine returns null.
while (Report() && Console.ReadLine() is string line)
{
    // The split is at the first '=' only, so "Scene Cleanup = false" gives ["Scene Cleanup",
    // "false"]. A line with no '=' is taken as a scene name.
    var parts = line.Split('=', 2, StringSplitOptions.TrimEntries);
    var element = page.Elements.FirstOrDefault(e => e.ElementName == parts[0]);
    if (parts.Length == 1)
    {
        // New cameras, then 16 s of frames: past the slider's longest delay.
        Camera.allCameras = new[] { new Camera(), new Camera { enabled = false } };
        MelonHost.SceneWasLoaded(new Scene { name = line });
        // 960 frames of 1/60 s make 16 s, and every waiting coroutine is advanced on each frame.
        for (var frame = 0; frame < 16 * 60; frame++) MelonCoroutines.Frame(1 / 60f);
    }
    else if (element is Element<bool> toggle && bool.TryParse(parts[1], out var on)) toggle.Press(on);
    else if (element is Element<float> slider && float.TryParse(parts[1], CultureInfo.InvariantCulture, out var value)) slider.Press(value);
    else Console.WriteLine($"No element \"{parts[0]}\" takes \"{parts[1]}\"; nothing pressed.");
}

bool Report()
{
    Console.WriteLine($"GC={GCMode},{incrementalTimeSliceNanoseconds}ns stackTraces=" +
        $"{Application.GetStackTraceLogType(LogType.Log)},{Application.GetStackTraceLogType(LogType.Warning)} " +
        $"upload={asyncUploadTimeSlice}ms,{asyncUploadBufferSize}MB,persistent:{asyncUploadPersistentBuffer} particles={particleRaycastBudget} " +
        $"occlusion(enabled,disabled)={string.Join(",", Camera.allCameras.Select(c => c.useOcclusionCulling))} unloads={Resources.unloadCount}");
    // The return value only lets Report sit in the loop condition.
    return true;
}
