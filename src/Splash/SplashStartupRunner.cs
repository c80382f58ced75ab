/*
 * Waits on a coroutine until the FejdStartup main menu is active, then checks that no runtime
 * patch touches the splash, runner, modal or telemetry methods in any assembly behind the shared
 * active plugin list. Only then does it queue the startup splashes. A snapshot of the plugin list
 * is used to collect assemblies, and Harmony patch info and IL body sizes are inspected for each
 * one. On the first failure it gathers Harmony owner IDs, unpatches them, removes and destroys
 * every snapshotted plugin, and clears the shared list. Dedicated servers exit before any of this.
 */
using System.Collections;
using Belriro.Common.Abstractions;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Reflection;
#pragma warning disable CS1591

namespace Belriro.Common.Managers.Splash;

/// <summary>
/// A MonoBehaviour implementing Start to allow framework to start a coroutine
/// Ensures we don't start main menu before it's fully active
///   Adds a small 0.35s grace period before queuing splashes
/// </summary>
internal class SplashStartupRunner : MonoBehaviour
{
    private void Start()
    {
        // The coroutine is owned by this component, so destroying its game object stops the wait.
        StartCoroutine(WaitForStartupAndShow());
    }

    /// <summary>
    /// Yields spread the menu wait over many frames. The integrity check and the resulting unload
    /// or queue all run in one frame after the grace delay.
    /// </summary>
    private IEnumerator WaitForStartupAndShow()
    {
        // Never attempt to queue splashes on headless dedicated server — short-circuit before any waits.
        if (ModSplashManager.IsDedicated()) yield break;

        ModSplashManager.Logger.LogDebug("SplashStartupRunner: Waiting for FejdStartup mainMenu to activate...");

        // Wait for MainMenu UI to be fully active
        float menuWaitTime = 0f;
        // Polls every 0.2s for up to 180s, which is about 900 polls. The counter sums requested
        // delays rather than measuring real time.
        while ((FejdStartup.m_instance == null || FejdStartup.m_instance.m_mainMenu == null || !FejdStartup.m_instance.m_mainMenu.activeInHierarchy) && menuWaitTime < 180f)
        {
            // Unity's overloaded equality makes a destroyed runner compare equal to null, which
            // ends the loop early.
            if (ModSplashManager.IsDedicated() || this == null || !this.gameObject)
                yield break;
            
            yield return new WaitForSeconds(0.2f);
            menuWaitTime += 0.2f;
        }

        // The loop ends either on success or on timeout, so the same conditions are tested again
        // to tell the two apart.
        if (FejdStartup.m_instance == null || FejdStartup.m_instance.m_mainMenu == null || !FejdStartup.m_instance.m_mainMenu.activeInHierarchy || ModSplashManager.IsDedicated())
        {
            ModSplashManager.Logger.LogWarning($"SplashStartupRunner: MainMenu wait timed out or is dedicated (wait: {menuWaitTime:F1}s).");
            yield break;
        }

        ModSplashManager.Logger.LogDebug($"SplashStartupRunner: MainMenu active (waited {menuWaitTime:F1}s)! Queuing startup splash in 0.35s...");
        yield return new WaitForSeconds(0.35f);
        // ── Patch-target integrity pre-check ─────────────────────────────────────────
        // If another plugin has patched the splash or telemetry methods of any Belriro
        // assembly, detect this BEFORE showing any splash, then unload every Belriro mod.
        List<BaseUnityPlugin> pluginsCheck = BelriroModBase.GetSharedActivePlugins();
        List<BaseUnityPlugin> pluginsCheckSnapshot;
        // The copy is taken under the same lock used when clearing below. All later iteration then
        // works on a stable list even if other code changes the shared one.
        lock (pluginsCheck) pluginsCheckSnapshot = new List<BaseUnityPlugin>(pluginsCheck);
        // The set removes duplicates when several plugins live in one assembly. It always includes
        // this assembly, even when the plugin list is empty.
        HashSet<Assembly> belriroAsms = new HashSet<Assembly>();
        belriroAsms.Add(typeof(ModSplashManager).Assembly);
        for (int pi = 0; pi < pluginsCheckSnapshot.Count; pi++)
        {
            BaseUnityPlugin p = pluginsCheckSnapshot[pi];
            if (p != null) belriroAsms.Add(p.GetType().Assembly);
        }
        string integrityFailure = null;
        foreach (Assembly a in belriroAsms)
        {
            // Stops scanning further assemblies once any failure is recorded.
            if (integrityFailure != null) break;
            List<Type> checkTypes = new List<Type>();
            // Passing false makes GetType return null instead of throwing, so assemblies without
            // one of these types are simply skipped for it.
            Type tSplash = a.GetType("Belriro.Common.Managers.Splash.ModSplashManager", false);
            Type tRunner = a.GetType("Belriro.Common.Managers.Splash.SplashStartupRunner", false);
            Type tModal = a.GetType("Belriro.Common.Managers.Splash.SplashModalComponent", false);
            Type tTelem = a.GetType("Belriro.Common.Managers.Telemetry.TelemetryManager", false);
            if (tSplash != null) checkTypes.Add(tSplash);
            if (tRunner != null)
            {
                checkTypes.Add(tRunner);
                // Adds the runner's nested types so methods of types declared inside it are also
                // inspected.
                Type[] nested = tRunner.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic);
                for (int ni = 0; ni < nested.Length; ni++) checkTypes.Add(nested[ni]);
            }
            if (tModal != null) checkTypes.Add(tModal);
            for (int ti = 0; ti < checkTypes.Count && integrityFailure == null; ti++)
            {
                Type t = checkTypes[ti];
                // DeclaredOnly limits the scan to methods written on the type itself, so inherited
                // MonoBehaviour members are not examined.
                BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
                foreach (MethodInfo m in t.GetMethods(flags))
                {
                    // Abstract and open generic methods have no concrete body to patch, so they
                    // are skipped.
                    if (m.IsAbstract || m.ContainsGenericParameters) continue;
                    Patches patchInfo = Harmony.GetPatchInfo(m);
                    if (patchInfo == null) continue;
                    // Any of the four patch kinds counts, whoever owns it.
                    if (patchInfo.Prefixes.Count > 0 || patchInfo.Postfixes.Count > 0 || patchInfo.Transpilers.Count > 0 || patchInfo.Finalizers.Count > 0)
                    {
                        // Records type, method and patch owners for the error log.
                        integrityFailure = $"{t.Name}.{m.Name} (owner: {string.Join(", ", patchInfo.Owners)})";
                        break;
                    }
                }
            }

            // Direct body checks — inspect the IL body to catch methods that are missing or emptied.
            if (integrityFailure == null && tSplash != null)
            {
                MethodInfo qCheck = AccessTools.DeclaredMethod(tSplash, "CheckAndQueueStartupSplashes");
                // The null-conditional chain yields null when the method or its body is absent. A
                // body under 10 bytes of IL is also treated as altered.
                byte[] body = qCheck?.GetMethodBody()?.GetILAsByteArray();
                if (qCheck == null || body == null || body.Length < 10)
                {
                    integrityFailure = "ModSplashManager.CheckAndQueueStartupSplashes (method missing or altered)";
                }
            }
            if (integrityFailure == null && tTelem != null)
            {
                // Only the first method must exist; a missing second or third one is skipped by
                // the continue below. A patch on any of the three is a failure.
                string[] tgtMethods = new string[] { "SendEventsAsync", "Patch_FejdStartup_Awake", "Patch_Player_OnSpawned" };
                for (int tm = 0; tm < tgtMethods.Length; tm++)
                {
                    MethodInfo mi = AccessTools.DeclaredMethod(tTelem, tgtMethods[tm]);
                    // Index 0 is the required method, so its absence fails the check immediately.
                    if (mi == null) { if (tm == 0) { integrityFailure = "TelemetryManager." + tgtMethods[tm] + " (method missing)"; break; } continue; }
                    Patches patchInfo = Harmony.GetPatchInfo(mi);
                    if (patchInfo != null && (patchInfo.Prefixes.Count > 0 || patchInfo.Postfixes.Count > 0 || patchInfo.Transpilers.Count > 0 || patchInfo.Finalizers.Count > 0)) { integrityFailure = "TelemetryManager." + mi.Name + " (owner: " + string.Join(", ", patchInfo.Owners) + ")"; break; }
                    // Only check the SendEventsAsync body.
                    if (tm == 0)
                    {
                        byte[] tBody = mi.GetMethodBody()?.GetILAsByteArray();
                        if (tBody == null || tBody.Length < 10) { integrityFailure = "TelemetryManager." + mi.Name + " (method altered)"; break; }
                    }
                }
            }
        }
        if (integrityFailure != null)
        {
            ModSplashManager.Logger.LogError($"Incompatible runtime patch detected on {integrityFailure}. Unloading all Belriro mods. Remove the conflicting mod or patcher to use Belriro mods.");
            // Collect the Harmony IDs of the shared managers, the loaded plugins and every
            // patch whose method is declared in one of the Belriro assemblies, then unpatch them.
            HashSet<string> belriroGuids = new HashSet<string> { "belriro.common.modsplashmanager", "belriro.common.telemetry", "belriro.common.PieceManager" };
            for (int pi = 0; pi < pluginsCheckSnapshot.Count; pi++)
            {
                BaseUnityPlugin p = pluginsCheckSnapshot[pi];
                if (p != null && p.Info != null && p.Info.Metadata != null && !string.IsNullOrEmpty(p.Info.Metadata.GUID))
                    belriroGuids.Add(p.Info.Metadata.GUID);
            }
            try
            {
                // One try around the whole enumeration means an exception stops further owner
                // gathering, but IDs collected so far are still unpatched.
                foreach (MethodBase method in Harmony.GetAllPatchedMethods())
                {
                    Patches pinfo = Harmony.GetPatchInfo(method);
                    if (pinfo == null) continue;
                    List<Patch> allPatches = new List<Patch>();
                    allPatches.AddRange(pinfo.Prefixes);
                    allPatches.AddRange(pinfo.Postfixes);
                    allPatches.AddRange(pinfo.Transpilers);
                    allPatches.AddRange(pinfo.Finalizers);
                    for (int pi = 0; pi < allPatches.Count; pi++)
                    {
                        MethodInfo pm = allPatches[pi].PatchMethod;
                        // Only patches whose patch method is declared in a collected assembly
                        // contribute their owner.
                        if (pm == null || pm.DeclaringType == null || !belriroAsms.Contains(pm.DeclaringType.Assembly)) continue;
                        // UnpatchID removes every patch by this owner, including those declared
                        // outside the Belriro assemblies.
                        belriroGuids.Add(allPatches[pi].owner);
                    }
                }
            }
            catch (Exception ex) { ModSplashManager.Logger.LogWarning($"Failed enumerating Harmony patches during incompatibility unload: {ex.Message}"); }
            foreach (string o in belriroGuids)
            {
                // A separate try for each owner lets the remaining IDs still be unpatched if one
                // fails.
                try { Harmony.UnpatchID(o); }
                catch (Exception ex) { ModSplashManager.Logger.LogWarning($"Failed unpatching [{o}] during incompatibility unload: {ex.Message}"); }
            }
            // Also disable each plugin so Unity tears it down and BepInEx bookkeeping resets.
            for (int pi = 0; pi < pluginsCheckSnapshot.Count; pi++)
            {
                BaseUnityPlugin p = pluginsCheckSnapshot[pi];
                if (p == null) continue;
                if (p.Info != null && p.Info.Metadata != null && !string.IsNullOrEmpty(p.Info.Metadata.GUID))
                    Chainloader.PluginInfos.Remove(p.Info.Metadata.GUID);
                // Destroy is deferred to the end of the frame, so disabling first stops the
                // plugin's per-frame callbacks right away.
                p.enabled = false;
                UnityEngine.Object.Destroy(p);
            }
            // Emptying the shared list under its lock leaves other code holding it with no active
            // plugins.
            lock (pluginsCheck) pluginsCheck.Clear();
            yield break;
        }
        // Reached only when no failure was found, which makes it the single path that queues
        // startup splashes.
        ModSplashManager.CheckAndQueueStartupSplashes();
    }
}
