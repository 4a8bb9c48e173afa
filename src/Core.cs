/*
 * Applies a set of Unity performance settings from a MelonLoader mod, each gated by a saved
 * preference. At startup it creates the preferences, records which other known mods are loaded,
 * and applies the GC, logging, upload and particle settings. It then builds a BoneMenu page whose
 * toggles write the preference, save it and reapply the setting. Each scene load reapplies
 * occlusion culling and can start a delayed asset cleanup. Turning a toggle off only stops later
 * applications and does not restore the engine's earlier value.
 */
using MelonLoader;
using BoneLib;
using BoneLib.BoneMenu;
using UnityEngine;
using UnityEngine.Scripting;
using UnityEngine.SceneManagement;

[assembly: MelonInfo(typeof(LitePerf.Core), "LitePerf", "1.0.0", null)]

namespace LitePerf;

// Performance tweaks. Every change has a toggle in the Bonelab mod menu + settings
// so users can turn off whatever their setup does not like.
public class Core : MelonMod
{
    /// <summary>
    /// Entries persist between runs, and each Apply method reads its entry's current value, so the
    /// menu callbacks and the config file drive the same checks.
    /// </summary>
    private MelonPreferences_Category cfg;
    private MelonPreferences_Entry<bool> eIncrementalGC;
    private MelonPreferences_Entry<bool> eSceneCleanup;
    private MelonPreferences_Entry<bool> eLogSpam;
    private MelonPreferences_Entry<bool> eAsyncUpload;
    private MelonPreferences_Entry<bool> eParticleBudget;
    private MelonPreferences_Entry<bool> eOcclusion;
    private MelonPreferences_Entry<float> eCleanupDelay;

    /// <summary>
    /// Set only by DetectMods and used only in the load message.
    /// </summary>
    private bool hasBoneBoost = false;
    private bool hasBoneFPS = false;
    private bool hasFSR = false;

    public override void OnInitializeMelon()
    {
        cfg = MelonPreferences.CreateCategory("LitePerf");
        eIncrementalGC = cfg.CreateEntry("IncrementalGC", true, "Spread GC work over frames (kills GC spikes)");
        eSceneCleanup = cfg.CreateEntry("SceneCleanup", true, "Free unused assets after level load (saves VRAM/RAM)");
        eLogSpam = cfg.CreateEntry("CutLogSpam", true, "Turn off stack traces on logs (less CPU)");
        eAsyncUpload = cfg.CreateEntry("AsyncUploadTuning", true, "Smoother texture/mesh uploads, fewer hitches");
        eParticleBudget = cfg.CreateEntry("ParticleRaycastBudget", true, "Lower particle collision raycast budget");
        eOcclusion = cfg.CreateEntry("OcclusionCulling", true, "Turn on camera occlusion culling");
        eCleanupDelay = cfg.CreateEntry("CleanupDelaySeconds", 4.0f, "Wait this long after scene load before cleanup");

        // The Apply calls run before BuildMenu, so the settings take effect even if the menu fails
        // to build.
        DetectMods();

        ApplyGC();
        ApplyLogs();
        ApplyAsyncUpload();
        ApplyParticles();

        BuildMenu();

        LoggerInstance.Msg($"LitePerf loaded. BoneBoost={hasBoneBoost} BoneFPS={hasBoneFPS} BonelabFSR={hasFSR}");
    }

    // Builds the Bonelab mod menu page.
    // Wrapped in try so a BoneMenu API naming difference can never crash the mod.
    private void BuildMenu()
    {
        try
        {
            var page = Page.Root.CreatePage("LitePerf", Color.cyan);
            // The callback stores the value, saves it and reapplies only when the toggle is
            // switched on; switching off leaves the current engine setting until restart.
            page.CreateBool("Incremental GC", Color.white, eIncrementalGC.Value, v => { eIncrementalGC.Value = v; Save(); if (v) ApplyGC(); });
            page.CreateBool("Scene Cleanup", Color.white, eSceneCleanup.Value, v => { eSceneCleanup.Value = v; Save(); });
            page.CreateBool("Cut Log Spam", Color.white, eLogSpam.Value, v => { eLogSpam.Value = v; Save(); if (v) ApplyLogs(); });
            page.CreateBool("Async Upload Tuning", Color.white, eAsyncUpload.Value, v => { eAsyncUpload.Value = v; Save(); if (v) ApplyAsyncUpload(); });
            page.CreateBool("Particle Raycast Budget", Color.white, eParticleBudget.Value, v => { eParticleBudget.Value = v; Save(); if (v) ApplyParticles(); });
            page.CreateBool("Occlusion Culling", Color.white, eOcclusion.Value, v => { eOcclusion.Value = v; Save(); if (v) ApplyOcclusion(); });
            // Slider steps by 1 between 1 and 15 seconds, and the value is read when the next
            // cleanup starts.
            page.CreateFloat("Cleanup Delay (s)", Color.yellow, eCleanupDelay.Value, 1f, 1f, 15f, v => { eCleanupDelay.Value = v; Save(); });
        }
        catch (System.Exception e)
        {
            LoggerInstance.Warning("BoneMenu setup failed, using config file only: " + e.Message);
        }
    }

    private void Save()
    {
        // Save errors are swallowed so a menu callback cannot throw, and the new value still holds
        // in memory for this session.
        try { MelonPreferences.Save(); } catch { }
    }

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        // Runs on every load because a new scene can bring new cameras. Only cameras present at
        // that moment are changed.
        ApplyOcclusion();
        if (eSceneCleanup.Value)
            MelonCoroutines.Start(CleanupRoutine());
    }

    private void DetectMods()
    {
        foreach (var melon in MelonTypeBase<MelonMod>.RegisteredMelons)
        {
            // Null names become empty, and matching is a lowercase substring test. So "fsr" flags
            // any mod whose name contains those letters, such as "MyFSRTweaks".
            string n = (melon.Info.Name ?? "").ToLowerInvariant();
            if (n.Contains("boneboost")) hasBoneBoost = true;
            if (n.Contains("bonefps")) hasBoneFPS = true;
            if (n.Contains("bonelabfsr") || n.Contains("bonelab fsr") || n.Contains("fsr")) hasFSR = true;
        }
    }

    // Keeps the GC enabled and gives it a per-frame time slice
    private void ApplyGC()
    {
        if (!eIncrementalGC.Value) return;
        try
        {
            GarbageCollector.GCMode = GarbageCollector.Mode.Enabled;
            // 2,000,000 nanoseconds is 2 ms of incremental collection per frame.
            GarbageCollector.incrementalTimeSliceNanoseconds = 2000000; // 2ms GC slice per frame
        }
        catch (System.Exception e)
        {
            LoggerInstance.Warning("Incremental GC not available: " + e.Message);
        }
    }

    private void ApplyLogs()
    {
        if (!eLogSpam.Value) return;
        try
        {
            // Only Log and Warning lose stack traces, while Error and Exception logs keep them.
            Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
            Application.SetStackTraceLogType(LogType.Warning, StackTraceLogType.None);
        }
        catch (System.Exception e)
        {
            LoggerInstance.Warning("Log tweak failed: " + e.Message);
        }
    }

    // Spread texture/mesh uploads over more frames
    private void ApplyAsyncUpload()
    {
        if (!eAsyncUpload.Value) return;
        try
        {
            // The time slice is in milliseconds per frame and the buffer size is in megabytes. The
            // persistent buffer keeps the upload ring buffer allocated rather than freeing it when
            // idle.
            QualitySettings.asyncUploadTimeSlice = 2;
            QualitySettings.asyncUploadBufferSize = 32;
            QualitySettings.asyncUploadPersistentBuffer = true;
        }
        catch (System.Exception e)
        {
            LoggerInstance.Warning("Async upload tweak failed: " + e.Message);
        }
    }

    private void ApplyParticles()
    {
        if (!eParticleBudget.Value) return;
        try
        {
            QualitySettings.particleRaycastBudget = 256;
        }
        catch (System.Exception e)
        {
            LoggerInstance.Warning("Particle tweak failed: " + e.Message);
        }
    }

    private void ApplyOcclusion()
    {
        if (!eOcclusion.Value) return;
        try
        {
            // Cameras that are disabled or destroyed are left untouched.
            foreach (var cam in Camera.allCameras)
                if (cam != null && cam.enabled)
                    cam.useOcclusionCulling = true;
        }
        catch (System.Exception e)
        {
            LoggerInstance.Warning("Occlusion tweak failed: " + e.Message);
        }
    }

    // Free unused assets once the level has settled after a load
    private System.Collections.IEnumerator CleanupRoutine()
    {
        // Clamps the wait to at least 1 second, so a configured 0 or -3 waits 1 second and 4 waits
        // 4.
        yield return new WaitForSeconds(Mathf.Max(1f, eCleanupDelay.Value));
        try
        {
            // The unload is started but not awaited. GC.Collect(0) then collects only the youngest
            // managed generation.
            Resources.UnloadUnusedAssets();
            System.GC.Collect(0);
        }
        catch (System.Exception e)
        {
            LoggerInstance.Warning("Cleanup failed: " + e.Message);
        }
    }
}
