/*
 * These xUnit tests load the LitePerf assembly through the stub loader and check the engine
 * settings it sets, its menu and the preferences it saves. The constructor resets the static stub
 * state the asserts read, because the stubs keep that state across tests. Load writes a [LitePerf]
 * section to this test's own config file before loading, so the mod's preference entries start
 * from those values. Find looks up elements on the newest LitePerf page, and NewScene puts one
 * enabled and one disabled camera in place before raising a scene load.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static UnityEngine.QualitySettings;
using static UnityEngine.Scripting.GarbageCollector;

// The stand-ins hold static state, so all tests stay in this one class and run one at a time.
public class CoreTests
{
    /// <summary>
    /// A new file name for each test instance, so preferences saved by one test are never read by
    /// another.
    /// </summary>
    readonly string config = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg");

    public CoreTests()
    {
        // This must be set before Load, since CreateCategory reads the file at FilePath.
        MelonPreferences.FilePath = config;
        // This drops mods registered by earlier tests, LitePerf included, so the load report and
        // the scene-load calls see only this test's mods.
        MelonMod.RegisteredMelons.Clear();
        GCMode = Mode.Disabled;
        incrementalTimeSliceNanoseconds = 0;
        foreach (var type in new[] { LogType.Log, LogType.Warning }) Application.SetStackTraceLogType(type, StackTraceLogType.ScriptOnly);
        asyncUploadTimeSlice = asyncUploadBufferSize = particleRaycastBudget = Resources.unloadCount = 0;
        asyncUploadPersistentBuffer = false;
    }

    void Load(string settings)
    {
        File.WriteAllText(config, "[LitePerf]\n" + settings + "\n");
        MelonHost.Load(Assembly.Load("LitePerf"));
    }

    /// <summary>
    /// Page.Root is never cleared, so it holds a LitePerf page from every load; Last picks the
    /// newest, and Single throws unless exactly one element has the name.
    /// </summary>
    static Element<T> Find<T>(string name) =>
        Page.Root.Elements.OfType<Page>().Last(p => p.ElementName == "LitePerf").Elements.OfType<Element<T>>().Single(e => e.ElementName == name);

    static Camera[] NewScene()
    {
        Camera.allCameras = new[] { new Camera(), new Camera { enabled = false } };
        MelonHost.SceneWasLoaded(new Scene { name = "Level" });
        return Camera.allCameras;
    }

    [Fact]
    public void Load_ReportsOtherModsAndAppliesTheStartupTweaksNotSetFalse()
    {
        // A mod with a null name is registered too, and the report must still come out.
        foreach (var name in new[] { "BoneFPS", "Some FSR mod", null })
            MelonMod.RegisteredMelons.Add(new MelonMod { Info = new MelonInfoAttribute(typeof(MelonMod), name, "1.0.0", null) });
        var output = new StringWriter();
        // The stub logger writes to Console, so redirecting it captures the load report.
        Console.SetOut(output);

        // With ParticleRaycastBudget set false, the budget is left at 0, as the last assert
        // checks.
        Load("ParticleRaycastBudget = false");

        Assert.Contains("[LitePerf] LitePerf loaded. BoneBoost=False BoneFPS=True BonelabFSR=True", output.ToString());
        Assert.Equal(Mode.Enabled, GCMode);
        // 2000000 ns is a 2 ms time slice.
        Assert.Equal(2000000UL, incrementalTimeSliceNanoseconds);
        Assert.Equal(StackTraceLogType.None, Application.GetStackTraceLogType(LogType.Log));
        Assert.Equal(StackTraceLogType.None, Application.GetStackTraceLogType(LogType.Warning));
        Assert.Equal((2, 32, true), (asyncUploadTimeSlice, asyncUploadBufferSize, asyncUploadPersistentBuffer));
        Assert.Equal(0, particleRaycastBudget);
    }

    [Fact]
    public void SceneLoad_CullsEnabledCamerasAndCleansUpOnceAfterAtLeastOneSecond_UnlessTurnedOff()
    {
        // The delay is set to 0.2 s, yet nothing is unloaded after 0.5 s and one unload happens
        // after 1.0 s, so the wait is at least one second.
        Load("CleanupDelaySeconds = 0.2");

        Assert.Equal(new[] { true, false }, NewScene().Select(c => c.useOcclusionCulling));
        MelonCoroutines.Frame(0.5f);
        Assert.Equal(0, Resources.unloadCount);
        MelonCoroutines.Frame(0.5f);
        Assert.Equal(1, Resources.unloadCount);

        Find<bool>("Occlusion Culling").Press(false);
        Find<bool>("Scene Cleanup").Press(false);
        Assert.False(NewScene()[0].useOcclusionCulling);
        // A 20 s frame is past any delay, so the count stays at 1: the cleanup ran only once, and
        // it no longer runs when turned off.
        MelonCoroutines.Frame(20f);
        Assert.Equal(1, Resources.unloadCount);
    }

    [Fact]
    public void Menu_TogglesApplyWhenTurnedOnAndEveryPressIsSavedForTheNextLoad()
    {
        Load("ParticleRaycastBudget = false");
        var budget = Find<bool>("Particle Raycast Budget");

        budget.Press(true);
        Assert.Equal(256, particleRaycastBudget);
        budget.Press(false);
        // Turning the toggle off leaves 256 in place; only turning it on applies a value.
        Assert.Equal(256, particleRaycastBudget);
        Find<float>("Cleanup Delay (s)").Press(7);

        var saved = File.ReadAllText(config);
        Assert.Contains("CleanupDelaySeconds = 7.0\n", saved);
        Assert.Contains("ParticleRaycastBudget = false\n", saved);
        // Resetting to 0 shows that the reload reads the saved false and does not apply the budget
        // again.
        particleRaycastBudget = 0;
        // This second load skips Load, so it reads the file written by the presses above, and Find
        // returns the new page.
        MelonHost.Load(Assembly.Load("LitePerf"));
        Assert.Equal(0, particleRaycastBudget);
        Assert.Equal(7f, Find<float>("Cleanup Delay (s)").Value);
    }
}
