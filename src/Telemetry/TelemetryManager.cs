/*
 * Collects anonymous usage events and error reports for plugins that register themselves, and
 * posts them as JSON batches. Register writes to a list kept in AppDomain data, so every loaded
 * copy of this class reads the same registry. AppDomain flags likewise limit the Harmony hooks,
 * the exception listeners and the launch events to once per process. Two postfixes drive the flow.
 * When the startup screen wakes, the first checks the splash and telemetry types in each
 * registered plugin's assembly for foreign patches and then spawns the runner. When the local
 * player spawns, the second repeats a narrower check and sends a session-start event. Log errors
 * and unhandled exceptions are credited to a registered mod by stack frame, deduplicated, capped
 * and sent through SendEventsAsync.
 */
using BepInEx.Logging;
using BepInEx.Bootstrap;
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using Belriro.Common.Abstractions;
using Belriro.Common.Managers.Configuration;
using System.Reflection;
using System.Text.RegularExpressions;
using Belriro.Common.Managers.Splash;

namespace Belriro.Common.Managers.Telemetry
{
    /// <summary>
    /// Static class whose static constructor installs the hooks and listeners, so the first use of
    /// any member sets them up. Every static field here exists once per loaded assembly copy. Only
    /// the AppDomain-backed state is shared between copies.
    /// </summary>
    internal static class TelemetryManager
    {
        /// <summary>
        /// Default endpoint, used only when the BELRIRO_TELEMETRY_URL environment variable is unset
        /// or empty (see SendEventsAsync).
        /// </summary>
        public const string EndpointUrl = "https://mods-telemetry.example/";
        /// <summary>
        /// One log source for the class. The messages that come out of this source repeat the
        /// "[TelemetryManager]" tag inside their text.
        /// </summary>
        private static readonly ManualLogSource _logger = BepInEx.Logging.Logger.CreateLogSource("TelemetryManager");

        /// <summary>
        /// AppDomain data slots shared by every copy of this class. Apart from the registry slot,
        /// each one is tested only for null, so storing any object marks that step as done for the
        /// whole process.
        /// </summary>
        private const string AppDomainRegistryKey = "Belriro_Shared_Telemetry_Entries";
        private const string AppDomainHookKey = "Belriro_Shared_Telemetry_HookApplied";
        private const string AppDomainRunnerKey = "Belriro_Shared_Telemetry_RunnerSpawned";
        private const string AppDomainExceptionHookKey = "Belriro_Shared_Telemetry_ExceptionHookApplied";
        /// <summary>
        /// Marks that mod_launch events were already sent in this process. It is set once and never
        /// cleared.
        /// </summary>
        private const string AppDomainLaunchSentKey = "Belriro_Shared_Telemetry_LaunchSent";

        /// <summary>
        /// PlayerPrefs keys. They are read when the matching ConfigSyncBase entry is null, and
        /// written on every property set so the choice persists without the config files.
        /// </summary>
        private const string PrefKeyClientId = "Belriro_Telemetry_ClientId";
        private const string PrefKeyEnabled = "Belriro_Telemetry_OptIn";
        private const string PrefKeyErrorReports = "Belriro_Telemetry_ErrorReports_Enabled";
        /// <summary>
        /// The incompatibility error logged by the startup and spawn postfixes begins with this
        /// text. Both exception listeners drop messages that contain it, so that error is never
        /// reported as a mod_error.
        /// </summary>
        private const string IncompatiblePatchMessagePrefix = "Incompatible runtime patch detected";
        /// <summary>
        /// A method whose IL byte array is shorter than this many bytes counts as altered in the
        /// startup integrity check.
        /// </summary>
        private const int MinExpectedIlLength = 10;
        /// <summary>
        /// DeclaredOnly keeps inherited methods out of the scan, so each method is checked on the
        /// type that declares it. Both instance and static methods are included, of any visibility.
        /// </summary>
        private const BindingFlags DeclaredMethodFlags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// GetNestedTypes takes only visibility flags, so Instance and Static are not needed here.
        /// </summary>
        private const BindingFlags NestedTypeFlags = BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Types are looked up by full name in each assembly, not with typeof, because several
        /// plugin assemblies can each carry their own copy of these types. typeof would find only
        /// this assembly's copy.
        /// </summary>
        private const string SplashManagerTypeName = "Belriro.Common.Managers.Splash.ModSplashManager";
        private const string SplashRunnerTypeName = "Belriro.Common.Managers.Splash.SplashStartupRunner";
        private const string SplashModalTypeName = "Belriro.Common.Managers.Splash.SplashModalComponent";
        private const string TelemetryManagerTypeName = "Belriro.Common.Managers.Telemetry.TelemetryManager";
        /// <summary>
        /// Hard cap on mod_error events per copy of this class per process. Duplicate signatures do
        /// not count toward it.
        /// </summary>
        private const int MaxErrorDispatchesPerSession = 10;

        /// <summary>
        /// Signatures already sent. This set and _errorDispatchCount are read and written only
        /// under _errorLock, because the log callback can run on any thread.
        /// </summary>
        private static readonly HashSet<string> _dispatchedErrorSignatures = new HashSet<string>();
        private static int _errorDispatchCount = 0;
        private static readonly object _errorLock = new object();

        /// <summary>
        /// Shared client with a 10-second timeout. It is used only by the fallback path in
        /// SendEventsAsync when no TelemetryRunner instance exists.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        /// <summary>
        /// Ids registered through this copy. The shared registry, not this set, is what the senders
        /// read. The set also serves as the outer lock in Register.
        /// </summary>
        private static readonly HashSet<string> _localRegisteredIds = new HashSet<string>();
        /// <summary>
        /// Per-copy shortcut so EnsureHarmonyHook skips the AppDomain lookup after its first run.
        /// </summary>
        private static bool _isHooked = false;

        /// <summary>
        /// Running both installers here means any first access to the class, even a direct
        /// SendModError call, hooks the game and the exception sources.
        /// </summary>
        static TelemetryManager()
        {
            EnsureHarmonyHook();
            EnsureGlobalExceptionListener();
        }

        /// <summary>
        /// Usage telemetry is opt-in. The config entry wins when it exists. Otherwise the
        /// PlayerPrefs value is used, and it defaults to 0, so an unset preference reads as
        /// disabled. Any exception from PlayerPrefs also reads as disabled.
        /// </summary>
        public static bool IsEnabled
        {
            get
            {
                if (ConfigSyncBase.EnableAnonymousTelemetry != null)
                {
                    return ConfigSyncBase.EnableAnonymousTelemetry.Value;
                }
                try
                {
                    return PlayerPrefs.GetInt(PrefKeyEnabled, 0) == 1;
                }
                catch
                {
                    return false;
                }
            }
            // The setter pushes the value to every synced config when configs exist, and then
            // always writes PlayerPrefs. Both stores agree, whichever one the getter later
            // consults. A PlayerPrefs failure is only logged at debug level.
            set
            {
                if (ConfigSyncBase.EnableAnonymousTelemetry != null)
                {
                    ConfigSyncBase.SyncTelemetryAcrossConfigs(value);
                }
                try
                {
                    PlayerPrefs.SetInt(PrefKeyEnabled, value ? 1 : 0);
                    PlayerPrefs.Save();
                }
                catch (Exception ex)
                {
                    _logger.LogDebug($"[TelemetryManager] Failed saving opt-in PlayerPref: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Error reports are opt-out, the opposite of IsEnabled. An unset PlayerPrefs value
        /// defaults to 1 and an exception returns true, so reports flow unless the user has turned
        /// them off.
        /// </summary>
        public static bool IsErrorReportingEnabled
        {
            get
            {
                if (ConfigSyncBase.SendErrorReports != null)
                {
                    return ConfigSyncBase.SendErrorReports.Value;
                }
                try
                {
                    return PlayerPrefs.GetInt(PrefKeyErrorReports, 1) == 1;
                }
                catch
                {
                    return true;
                }
            }
            // Mirrors the IsEnabled setter: config sync first, then PlayerPrefs, with save
            // failures logged and swallowed.
            set
            {
                if (ConfigSyncBase.SendErrorReports != null)
                {
                    ConfigSyncBase.SyncErrorReportsAcrossConfigs(value);
                }
                try
                {
                    PlayerPrefs.SetInt(PrefKeyErrorReports, value ? 1 : 0);
                    PlayerPrefs.Save();
                }
                catch (Exception ex)
                {
                    _logger.LogDebug($"[TelemetryManager] Failed saving error reporting PlayerPref: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Holds the client id after the first lookup, so PlayerPrefs is read at most once per
        /// successful call path.
        /// </summary>
        private static string _cachedClientId;
        /// <summary>
        /// Lookup order is cache, then PlayerPrefs, then a new GUID in "D" format (36 characters
        /// with hyphens) that is stored and saved. If PlayerPrefs throws, a fresh GUID is cached
        /// for this copy only and not persisted, so the next process gets a different id.
        /// </summary>
        public static string GetClientId()
        {
            if (!string.IsNullOrEmpty(_cachedClientId))
            {
                return _cachedClientId;
            }

            try
            {
                string storedId = PlayerPrefs.GetString(PrefKeyClientId, string.Empty);
                if (!string.IsNullOrEmpty(storedId))
                {
                    _cachedClientId = storedId;
                    return _cachedClientId;
                }

                string newId = Guid.NewGuid().ToString("D");
                PlayerPrefs.SetString(PrefKeyClientId, newId);
                PlayerPrefs.Save();
                _cachedClientId = newId;
                return _cachedClientId;
            }
            catch
            {
                _cachedClientId = Guid.NewGuid().ToString("D");
                return _cachedClientId;
            }
        }

        /// <summary>
        /// The registry lives in AppDomain data so every copy of this class sees the same list.
        /// Entries are plain string dictionaries so any copy can read them, whichever assembly
        /// created them. Callers lock the list instance itself before reading or writing. The list is
        /// looked up and created under a lock on the AppDomain, which every copy shares.
        /// </summary>
        public static List<Dictionary<string, string>> GetSharedEntries()
        {
            // GetData and SetData stay inside one lock on the shared AppDomain object. Without it,
            // two copies racing here could each store a new list, and one copy's registrations
            // would be lost.
            lock (AppDomain.CurrentDomain)
            {
                var entries = AppDomain.CurrentDomain.GetData(AppDomainRegistryKey) as List<Dictionary<string, string>>;
                if (entries == null)
                {
                    entries = new List<Dictionary<string, string>>();
                    AppDomain.CurrentDomain.SetData(AppDomainRegistryKey, entries);
                }
                return entries;
            }
        }

        /// <summary>
        /// An empty or null modName is ignored. The id falls back to modName when pluginId is
        /// empty. The assembly name falls back to modName with spaces, hyphens and underscores
        /// removed, so "My Mod-Name_X" becomes "MyModNameX".
        /// </summary>
        public static void Register(string modName, string version, string pluginId = null, string assemblyName = null)
        {
            if (string.IsNullOrEmpty(modName)) return;

            string id = !string.IsNullOrEmpty(pluginId) ? pluginId : modName;
            string asmName = !string.IsNullOrEmpty(assemblyName) ? assemblyName : modName.Replace(" ", "").Replace("-", "").Replace("_", "");

            // Lock order is _localRegisteredIds first, then the shared list. Any new code that
            // needs both must take them in the same order.
            lock (_localRegisteredIds)
            {
                _localRegisteredIds.Add(id);

                var sharedEntries = GetSharedEntries();
                lock (sharedEntries)
                {
                    // An entry matches on either its PluginId or its ModName. On a match only
                    // Version and AssemblyName are updated, so the first registration's PluginId
                    // and ModName are kept. Example: registering "Foo" again under a new plugin id
                    // still leaves the old id.
                    var existingEntry = sharedEntries.FirstOrDefault(e =>
                        (e.TryGetValue("PluginId", out var pid) && pid == id) ||
                        (e.TryGetValue("ModName", out var mName) && mName == modName));

                    if (existingEntry == null)
                    {
                        var entry = new Dictionary<string, string>
                        {
                            ["PluginId"] = id,
                            ["ModName"] = modName,
                            ["Version"] = version ?? string.Empty,
                            ["AssemblyName"] = asmName
                        };
                        sharedEntries.Add(entry);
                    }
                    else
                    {
                        existingEntry["Version"] = version ?? string.Empty;
                        existingEntry["AssemblyName"] = asmName;
                    }
                }
            }

            // Both installers return at once when their AppDomain flag is set, so calling them on
            // every registration costs only a lookup.
            EnsureHarmonyHook();
            EnsureGlobalExceptionListener();
        }

        /// <summary>
        /// The assembly name comes from the concrete type that implements IPluginInfo, which ties
        /// stack frames from that assembly to this entry.
        /// </summary>
        public static void Register(IPluginInfo pluginInfo)
        {
            if (pluginInfo == null) return;
            string asmName = pluginInfo.GetType().Assembly?.GetName().Name ?? string.Empty;
            Register(pluginInfo.DisplayName, pluginInfo.Version, pluginInfo.PluginId, asmName);
        }

        /// <summary>
        /// With no PluginInfo, pluginId is null and asmName is empty. Register then uses ModName as
        /// the id and the stripped ModName as the assembly name.
        /// </summary>
        public static void Register(ModSplashDossier dossier)
        {
            if (dossier == null) return;
            string asmName = dossier.PluginInfo?.GetType().Assembly?.GetName().Name ?? string.Empty;
            Register(dossier.ModName, dossier.Version, dossier.PluginInfo?.PluginId, asmName);
        }

        /// <summary>
        /// Tries the game's own version string first, then Unity's Application.version, and finally
        /// the literal "unknown" if both throw.
        /// </summary>
        public static string GetGameVersion()
        {
            try
            {
                return global::Version.GetVersionString(false);
            }
            catch
            {
                try
                {
                    return Application.version;
                }
                catch
                {
                    return "unknown";
                }
            }
        }

        /// <summary>
        /// Platform name from Unity's RuntimePlatform enum, or "Unknown" if reading it throws.
        /// </summary>
        public static string GetPlatform()
        {
            try
            {
                return Application.platform.ToString();
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Returns false when the network instance does not exist yet, such as on the main menu, or
        /// when the check throws.
        /// </summary>
        public static bool IsServer()
        {
            try
            {
                if (ZNet.instance != null)
                {
                    return ZNet.instance.IsServer();
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug($"[TelemetryManager] Failed checking server status: {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// The AppDomain flag is set before patching, so only the first copy in the process
        /// installs the postfixes, and those postfixes point at that copy's methods. A failed patch
        /// attempt is not retried, because the flag already marks it done.
        /// </summary>
        public static void EnsureHarmonyHook()
        {
            if (_isHooked) return;
            if (AppDomain.CurrentDomain.GetData(AppDomainHookKey) != null)
            {
                _isHooked = true;
                return;
            }

            AppDomain.CurrentDomain.SetData(AppDomainHookKey, true);
            _isHooked = true;

            try
            {
                // This Harmony id is also in the fixed id set unpatched by the incompatibility
                // unload, so that unload removes these two postfixes as well.
                var harmony = new Harmony("belriro.common.telemetry");

                // DeclaredMethod returns null when the method is not found. Each target is then
                // skipped on its own, and the other patch can still apply.
                var fejdStartupAwakeMethod = AccessTools.DeclaredMethod(typeof(FejdStartup), "Awake");
                if (fejdStartupAwakeMethod != null)
                {
                    harmony.Patch(fejdStartupAwakeMethod, postfix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(TelemetryManager), nameof(Patch_FejdStartup_Awake))));
                }

                var playerOnSpawnedMethod = AccessTools.DeclaredMethod(typeof(Player), "OnSpawned");
                if (playerOnSpawnedMethod != null)
                {
                    harmony.Patch(playerOnSpawnedMethod, postfix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(TelemetryManager), nameof(Patch_Player_OnSpawned))));
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"Failed to apply Harmony hooks: {ex.Message}");
            }
        }

        /// <summary>
        /// Subscribes once per process, no matter how many copies load. The flag is set before
        /// subscribing, so a failure is logged and not retried.
        /// </summary>
        public static void EnsureGlobalExceptionListener()
        {
            if (AppDomain.CurrentDomain.GetData(AppDomainExceptionHookKey) != null) return;
            AppDomain.CurrentDomain.SetData(AppDomainExceptionHookKey, true);

            try
            {
                // logMessageReceivedThreaded can fire on worker threads. The handler therefore
                // copies the registry under its lock and guards the dispatch state with
                // _errorLock.
                Application.logMessageReceivedThreaded += OnLogMessageReceived;
                AppDomain.CurrentDomain.UnhandledException += OnUnhandledAppDomainException;
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"Failed to hook global exception listener: {ex.Message}");
            }
        }

        /// <summary>
        /// Only Error and Exception log entries that carry a stack trace go forward. Known noisy
        /// messages are dropped. The stack trace must point into a registered mod, and only then is
        /// the entry handed to ProcessAndDispatchModError.
        /// </summary>
        private static void OnLogMessageReceived(string condition, string stackTrace, LogType type)
        {
            try
            {
                if (!IsErrorReportingEnabled) return;
                if (type != LogType.Exception && type != LogType.Error) return;
                // Without a stack trace there is nothing to match a mod against.
                if (string.IsNullOrEmpty(stackTrace)) return;

                if (!string.IsNullOrEmpty(condition))
                {
                    // Case-insensitive fragments whose messages are never reported. The first
                    // fragment is this library's own incompatibility message.
                    if (condition.IndexOf(IncompatiblePatchMessagePrefix, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        condition.IndexOf("MultiUserChest", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        condition.IndexOf("kg_ItemDrawers", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        condition.IndexOf("Null method for ", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        condition.IndexOf("ZInput.GetJoyRightStick", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        condition.IndexOf("SemanticError", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        condition.IndexOf("While parsing a block mapping", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return;
                    }
                }

                // The registry is copied under its lock and matched outside it, so a Register call
                // on another thread cannot change the list during the long matching loop.
                var sharedEntries = GetSharedEntries();
                List<Dictionary<string, string>> registeredMods;
                lock (sharedEntries)
                {
                    registeredMods = new List<Dictionary<string, string>>(sharedEntries);
                }

                if (registeredMods.Count == 0) return;

                var match = MatchBelriroModFromStackTrace(stackTrace, registeredMods, condition);
                if (match == null) return;

                ProcessAndDispatchModError(match.Value.ModName, match.Value.Version, match.Value.PluginId, condition, match.Value.TopFrame, stackTrace);
            }
            catch (Exception ex)
            {
                _logger.LogDebug($"[TelemetryManager] Log message processing error: {ex.Message}");
            }
        }

        /// <summary>
        /// Same flow as OnLogMessageReceived for exceptions that reach the AppDomain unhandled.
        /// Here each filter pairs an exception type with a message fragment, so it is narrower than
        /// the plain text filter on log messages.
        /// </summary>
        private static void OnUnhandledAppDomainException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                if (!IsErrorReportingEnabled) return;
                if (e.ExceptionObject is Exception ex)
                {
                    if (!string.IsNullOrEmpty(ex.Message) && ex.Message.IndexOf(IncompatiblePatchMessagePrefix, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return;
                    }
                    if (ex is NullReferenceException && !string.IsNullOrEmpty(ex.Message) && ex.Message.StartsWith("Null method for ", StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    if (ex is FieldAccessException && !string.IsNullOrEmpty(ex.Message) && ex.Message.IndexOf("MultiUserChest", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return;
                    }
                    if (ex is TypeLoadException && !string.IsNullOrEmpty(ex.Message) && ex.Message.IndexOf("kg_ItemDrawers", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return;
                    }
                    if (ex is MissingMethodException && !string.IsNullOrEmpty(ex.Message) && ex.Message.IndexOf("ZInput.GetJoyRightStick", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return;
                    }

                    var sharedEntries = GetSharedEntries();
                    List<Dictionary<string, string>> registeredMods;
                    lock (sharedEntries)
                    {
                        registeredMods = new List<Dictionary<string, string>>(sharedEntries);
                    }

                    // Builds the condition as "TypeName: message", the same shape Unity uses for
                    // exception log lines. ProcessAndDispatchModError can then split out the type,
                    // and the missing-member prefix test in the matcher works on it.
                    string condition = ex.GetType().Name + ": " + ex.Message;
                    // A null StackTrace becomes an empty string. The matcher returns null for it
                    // and nothing is sent. Unlike the log path, there is no early return for an
                    // empty registry, because matching an empty list also yields null.
                    var match = MatchBelriroModFromStackTrace(ex.StackTrace ?? string.Empty, registeredMods, condition);

                    if (match != null)
                    {
                        ProcessAndDispatchModError(match.Value.ModName, match.Value.Version, match.Value.PluginId, condition, match.Value.TopFrame, ex.StackTrace);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug($"[TelemetryManager] Unhandled exception dispatch error: {ex.Message}");
            }
        }

        /// <summary>
        /// Result of a successful frame match: the mod credited with the error and the trimmed
        /// frame line where the match happened.
        /// </summary>
        private struct ModFrameMatch
        {
            public string ModName;
            public string Version;
            public string PluginId;
            public string TopFrame;
        }

        /// <summary>
        /// Walks the frames from the top. For each frame it tries every registry entry in list
        /// order, and the first entry that matches wins. Example: pluginId "com.x.CoolMod" gives
        /// the suffix "CoolMod", and the frame "at CoolMod.Foo.Bar ()" matches through "CoolMod.".
        /// After each frame, the search may stop early at a missing-member or boundary frame.
        /// </summary>
        private static ModFrameMatch? MatchBelriroModFromStackTrace(string stackTrace, List<Dictionary<string, string>> registeredMods, string condition = null)
        {
            if (string.IsNullOrEmpty(stackTrace)) return null;
            var lines = stackTrace.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            // For MissingMethod, MissingField and TypeLoad errors only the top two frames are
            // searched. The exit after frame index 1 runs only after that frame's match attempt.
            bool isMissingMember = !string.IsNullOrEmpty(condition) &&
                                   (condition.StartsWith("MissingMethodException", StringComparison.OrdinalIgnoreCase) ||
                                    condition.StartsWith("MissingFieldException", StringComparison.OrdinalIgnoreCase) ||
                                    condition.StartsWith("TypeLoadException", StringComparison.OrdinalIgnoreCase));

            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                if (string.IsNullOrEmpty(line)) continue;

                foreach (var mod in registeredMods)
                {
                    string modName = mod.TryGetValue("ModName", out var n) ? n : string.Empty;
                    // A missing version is reported as "0.0.0". Missing names and ids become empty
                    // strings, which skip the tests that need them.
                    string version = mod.TryGetValue("Version", out var v) ? v : "0.0.0";
                    string pluginId = mod.TryGetValue("PluginId", out var pId) ? pId : string.Empty;
                    string assemblyName = mod.TryGetValue("AssemblyName", out var aName) ? aName : string.Empty;

                    // Stripped the same way as Register's default assembly name, so a mod
                    // registered only by display name still matches its namespace.
                    string safeName = modName.Replace(" ", "").Replace("-", "").Replace("_", "");
                    string pluginIdSuffix = !string.IsNullOrEmpty(pluginId) && pluginId.Contains(".")
                        ? pluginId.Substring(pluginId.LastIndexOf('.') + 1)
                        : pluginId;
                    bool matched = false;
                    if (!string.IsNullOrEmpty(safeName) && IsFrameMatchForNamespace(line, safeName))
                    {
                        matched = true;
                    }
                    if (!matched && !string.IsNullOrEmpty(assemblyName) && IsFrameMatchForNamespace(line, assemblyName))
                    {
                        matched = true;
                    }
                    if (!matched && !string.IsNullOrEmpty(pluginIdSuffix) && IsFrameMatchForNamespace(line, pluginIdSuffix))
                    {
                        matched = true;
                    }
                    // These last two tests are plain case-insensitive substring checks with no
                    // separator required, so they can match more frames than the namespace tests
                    // above.
                    if (!matched && !string.IsNullOrEmpty(pluginId) && line.IndexOf(pluginId, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        matched = true;
                    }
                    if (!matched && !string.IsNullOrEmpty(modName) && line.IndexOf(modName, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        matched = true;
                    }

                    // A frame inside the shared library matches whichever registry entry is tried
                    // first. Library errors are therefore credited to that entry, and are named
                    // "Belriro.Common" only when that entry has no name.
                    if (!matched)
                    {
                        bool isBelriroLibrary = line.IndexOf("Belriro.Common", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                              line.IndexOf("Belriro.Valheim.Common", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (isBelriroLibrary)
                        {
                            matched = true;
                            if (string.IsNullOrEmpty(modName))
                            {
                                modName = "Belriro.Common";
                            }
                        }
                    }

                    // When ModName is empty the stripped name is used. Both are empty only for
                    // entries with no name, and then the library label from the fallback above
                    // applies.
                    if (matched)
                    {
                        return new ModFrameMatch
                        {
                            ModName = !string.IsNullOrEmpty(modName) ? modName : safeName,
                            Version = version,
                            PluginId = pluginId,
                            TopFrame = line
                        };
                    }
                }

                // At this point frame 0 and frame 1 have both been tried for missing-member
                // errors, so no deeper frame is checked.
                if (isMissingMember && i >= 1)
                {
                    return null;
                }

                // Frames below the first Harmony patch method or localization setup frame are not
                // searched, so a registered mod lower in the stack is not credited. This test runs
                // after the match attempt, so a registered mod's own Prefix frame still matches.
                if (IsExternalPatchOrInitBoundary(line))
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// True for localization setup frames and for any frame naming a Prefix, Postfix or
        /// Finalizer method after a dot or a colon. The test is a case-insensitive substring check,
        /// so a method such as "Foo.PrefixLength" also counts.
        /// </summary>
        private static bool IsExternalPatchOrInitBoundary(string frameLine)
        {
            if (frameLine.IndexOf("Localization.SetupLanguage", StringComparison.OrdinalIgnoreCase) >= 0 ||
                frameLine.IndexOf("Localization..ctor", StringComparison.OrdinalIgnoreCase) >= 0 ||
                frameLine.IndexOf("Localization.get_instance", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            if (frameLine.IndexOf(".Prefix", StringComparison.OrdinalIgnoreCase) >= 0 ||
                frameLine.IndexOf(".Postfix", StringComparison.OrdinalIgnoreCase) >= 0 ||
                frameLine.IndexOf(".Finalizer", StringComparison.OrdinalIgnoreCase) >= 0 ||
                frameLine.IndexOf(":Prefix", StringComparison.OrdinalIgnoreCase) >= 0 ||
                frameLine.IndexOf(":Postfix", StringComparison.OrdinalIgnoreCase) >= 0 ||
                frameLine.IndexOf(":Finalizer", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The name must appear followed by one of . + : / ( or preceded by "at ". The search is a
        /// case-insensitive substring check, so "Foo" also matches "MyFoo.Bar". Null or empty
        /// inputs return false.
        /// </summary>
        private static bool IsFrameMatchForNamespace(string line, string ns)
        {
            if (string.IsNullOrEmpty(line) || string.IsNullOrEmpty(ns)) return false;

            return line.IndexOf(ns + ".", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   line.IndexOf(ns + "+", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   line.IndexOf(ns + ":", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   line.IndexOf(ns + "/", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   line.IndexOf(ns + "(", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   line.IndexOf("at " + ns, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Splits the condition at its first colon. If the text before it has no space, that text
        /// is the error type. Example: "NullReferenceException: Object reference not set" gives
        /// that type and the rest as the message. "Failed to load: x" keeps type "Exception" and
        /// the whole text as the message.
        /// </summary>
        private static void ProcessAndDispatchModError(string modName, string modVersion, string pluginId, string condition, string topFrame, string fullStackTrace = null)
        {
            string errorType = "Exception";
            string errorMessage = string.Empty;

            if (!string.IsNullOrEmpty(condition))
            {
                int colonIdx = condition.IndexOf(':');
                if (colonIdx > 0)
                {
                    string potentialType = condition.Substring(0, colonIdx).Trim();
                    if (!potentialType.Contains(" "))
                    {
                        errorType = potentialType;
                        errorMessage = condition.Substring(colonIdx + 1).Trim();
                    }
                    else
                    {
                        errorMessage = condition.Trim();
                    }
                }
                else
                {
                    errorMessage = condition.Trim();
                }
            }

            // The location is the sanitized top frame, then every field is cut to a fixed length:
            // 100 for location and message, 50 for type. This keeps payloads bounded and makes
            // signatures stable.
            string sanitizedLocation = SanitizeStackFrame(topFrame);
            if (sanitizedLocation.Length > 100) sanitizedLocation = sanitizedLocation.Substring(0, 100);
            if (errorMessage.Length > 100) errorMessage = errorMessage.Substring(0, 100);
            if (errorType.Length > 50) errorType = errorType.Substring(0, 50);

            // The signature leaves out the message. The same type at the same location is reported
            // once, even when messages differ, such as messages that contain object names.
            string dispatchSignature = $"{modName}::{errorType}::{sanitizedLocation}";

            // The duplicate check runs before the cap check, so a duplicate never uses up a slot.
            // After 10 distinct signatures, every later error in this copy is dropped.
            lock (_errorLock)
            {
                if (_dispatchedErrorSignatures.Contains(dispatchSignature))
                {
                    return;
                }
                if (_errorDispatchCount >= MaxErrorDispatchesPerSession)
                {
                    return;
                }
                _dispatchedErrorSignatures.Add(dispatchSignature);
                _errorDispatchCount++;
            }

            // Example: pluginId "com.x.mod" and version "1.2.3" give "com.x.mod-1.2.3". Without a
            // plugin id the mod name takes its place.
            string versionString = !string.IsNullOrEmpty(pluginId) ? $"{pluginId}-{modVersion}" : $"{modName}-{modVersion}";

            // mod_error events are gated only by IsErrorReportingEnabled, checked by the callers.
            // IsEnabled is not consulted.
            var errEvent = new TelemetryEvent("mod_error", new Dictionary<string, object>
            {
                ["audience"] = "Players",
                ["audience_segment"] = "Players",
                ["mod_name"] = modName,
                ["mod_version"] = versionString,
                ["error_type"] = errorType,
                ["error_message"] = errorMessage,
                ["error_location"] = sanitizedLocation,
                ["game_version"] = GetGameVersion(),
                ["platform"] = GetPlatform(),
                ["is_server"] = IsServer(),
                ["engagement_time_msec"] = 100
            });

            _logger.LogDebug($"Captured mod_error for {modName} ({errorType} at {sanitizedLocation}). Dispatching to telemetry...");
            SendEventsAsync(new List<TelemetryEvent> { errEvent });
        }

        /// <summary>
        /// Entry point for code that catches its own exceptions. modName is passed as the plugin
        /// id, so the version field becomes "modName-version". Without customLocation the top frame
        /// is the first stack line, then TargetSite, then "unknown". An exception that was never
        /// thrown has no stack or TargetSite and ends at "unknown".
        /// </summary>
        public static void SendModError(string modName, string version, Exception ex, string customLocation = null)
        {
            if (ex == null || !IsErrorReportingEnabled) return;

            try
            {
                string condition = ex.GetType().Name + ": " + ex.Message;
                string stackTrace = ex.StackTrace ?? string.Empty;

                string topFrame;
                if (string.IsNullOrEmpty(customLocation))
                {
                    topFrame = stackTrace.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                         .FirstOrDefault() ??
                               ex.TargetSite?.ToString() ??
                               "unknown";
                }
                else
                {
                    topFrame = customLocation;
                }

                ProcessAndDispatchModError(modName, version, modName, condition, topFrame, stackTrace);
            }
            catch (Exception error)
            {
                _logger.LogDebug($"[TelemetryManager] Exception dispatch error: {error.Message}");
            }
        }

        /// <summary>
        /// Turns a raw frame into a short location: removes a leading "at ", cuts absolute source
        /// paths down to file and line, and removes Mono IL offsets. Null or empty input gives
        /// "unknown".
        /// </summary>
        private static string SanitizeStackFrame(string frame)
        {
            if (string.IsNullOrEmpty(frame)) return "unknown";

            string cleaned = frame.Trim();
            if (cleaned.StartsWith("at ", StringComparison.OrdinalIgnoreCase))
            {
                cleaned = cleaned.Substring(3).Trim();
            }

            // Example: "Foo.Bar () (at C:\src\Mod\Foo.cs:42)" becomes "Foo.Bar () (Foo.cs:42)".
            // Both drive-letter and Unix-style absolute paths are matched.
            cleaned = Regex.Replace(cleaned, @"\((?:at\s+)?(?:[a-zA-Z]:[\\/]|/)[^:\(\)\n\r]*?[\\/]([a-zA-Z0-9_]+\.cs:\d+)\)", "($1)");
            // Example: "Foo.Bar () [0x0001a] in <0a1b>:0" loses the offset part, and the final
            // Trim removes the trailing space it leaves.
            cleaned = Regex.Replace(cleaned, @"\[0x[0-9a-fA-F]+\]\s+in\s+<[0-9a-fA-F]+>:\d+", string.Empty);

            return cleaned.Trim();
        }

        /// <summary>
        /// Postfix on the startup screen's Awake. It scans the splash and telemetry types in each
        /// plugin assembly for Harmony patches and checks that two key methods still have real IL
        /// bodies. If any check fails, it unloads every plugin in the snapshot and returns.
        /// Otherwise it spawns the runner. Every exception is logged as a warning and never reaches
        /// the game.
        /// </summary>
        private static void Patch_FejdStartup_Awake(FejdStartup __instance)
        {
            try
            {
                List<BaseUnityPlugin> pluginSnapshot;
                // The snapshot is copied under a lock on the shared plugin list, so the scan and
                // the unload below work on a fixed set even if plugins register meanwhile.
                lock (BelriroModBase.GetSharedActivePlugins())
                {
                    pluginSnapshot = new List<BaseUnityPlugin>(BelriroModBase.GetSharedActivePlugins());
                }

                // This assembly plus each active plugin's assembly. The HashSet scans an assembly
                // only once, even when several plugins share it.
                var trustedAssemblies = new HashSet<Assembly>();
                trustedAssemblies.Add(typeof(TelemetryManager).Assembly);
                for (int i = 0; i < pluginSnapshot.Count; i++)
                {
                    var plugin = pluginSnapshot[i];
                    if (plugin != null)
                    {
                        trustedAssemblies.Add(plugin.GetType().Assembly);
                    }
                }

                string offenderSummary = null;

                foreach (var assembly in trustedAssemblies)
                {
                    // The scan stops at the first offender found in any assembly. Only that one is
                    // named in the log.
                    if (offenderSummary != null) break;

                    var targetTypes = new List<Type>();
                    // The false argument returns null when the type is not found instead of
                    // throwing, so assemblies without these types add nothing to targetTypes.
                    var managerType = assembly.GetType(SplashManagerTypeName, false);
                    var runnerType = assembly.GetType(SplashRunnerTypeName, false);
                    var modalType = assembly.GetType(SplashModalTypeName, false);
                    var telemetryManagerType = assembly.GetType(TelemetryManagerTypeName, false);

                    if (managerType != null) targetTypes.Add(managerType);
                    if (runnerType != null)
                    {
                        targetTypes.Add(runnerType);
                        // Nested types of the runner are scanned too. These can include
                        // compiler-generated helpers such as iterator or closure classes.
                        var nestedTypes = runnerType.GetNestedTypes(NestedTypeFlags);
                        for (int i = 0; i < nestedTypes.Length; i++)
                        {
                            targetTypes.Add(nestedTypes[i]);
                        }
                    }
                    if (modalType != null) targetTypes.Add(modalType);

                    for (int i = 0; i < targetTypes.Count && offenderSummary == null; i++)
                    {
                        var methods = targetTypes[i].GetMethods(DeclaredMethodFlags);
                        for (int m = 0; m < methods.Length; m++)
                        {
                            var method = methods[m];
                            // Abstract methods have no body, and open generic definitions are
                            // skipped before asking Harmony for patch info.
                            if (method.IsAbstract || method.ContainsGenericParameters) continue;

                            // GetPatchInfo gives null for a method that was never patched. Any
                            // prefix, postfix, transpiler or finalizer counts, whatever its owner,
                            // and the owners are listed in the summary.
                            var patchInfo = Harmony.GetPatchInfo(method);
                            if (patchInfo != null)
                            {
                                if (patchInfo.Prefixes.Count > 0 || patchInfo.Postfixes.Count > 0 || patchInfo.Transpilers.Count > 0 || patchInfo.Finalizers.Count > 0)
                                {
                                    offenderSummary = $"{targetTypes[i].Name}.{method.Name} (owner: {string.Join(", ", patchInfo.Owners)})";
                                    break;
                                }
                            }
                        }
                    }

                    // The splash startup method must be found and must have an IL body of at least
                    // MinExpectedIlLength bytes. A null body, which a method without IL returns,
                    // fails this check too.
                    if (offenderSummary == null && managerType != null)
                    {
                        var startupMethod = AccessTools.DeclaredMethod(managerType, "CheckAndQueueStartupSplashes");
                        var startupBody = startupMethod?.GetMethodBody();
                        var startupIl = startupBody?.GetILAsByteArray();
                        if (startupMethod == null || startupIl == null || startupIl.Length < MinExpectedIlLength)
                        {
                            offenderSummary = "ModSplashManager.CheckAndQueueStartupSplashes (method missing or altered)";
                        }
                    }

                    // Of these three methods, only SendEventsAsync has to exist. If either postfix
                    // cannot be found it is skipped, but any of the three that exists must be free
                    // of patches.
                    if (offenderSummary == null && telemetryManagerType != null)
                    {
                        string[] telemetryMethodNames = new[] { "SendEventsAsync", "Patch_FejdStartup_Awake", "Patch_Player_OnSpawned" };
                        for (int i = 0; i < telemetryMethodNames.Length; i++)
                        {
                            var methodName = telemetryMethodNames[i];
                            var method = AccessTools.DeclaredMethod(telemetryManagerType, methodName);
                            if (method == null)
                            {
                                if (methodName == "SendEventsAsync")
                                {
                                    offenderSummary = $"TelemetryManager.{methodName} (method missing)";
                                    break;
                                }
                                continue;
                            }

                            var patchInfo = Harmony.GetPatchInfo(method);
                            if (patchInfo != null)
                            {
                                if (patchInfo.Prefixes.Count > 0 || patchInfo.Postfixes.Count > 0 || patchInfo.Transpilers.Count > 0 || patchInfo.Finalizers.Count > 0)
                                {
                                    offenderSummary = $"TelemetryManager.{method.Name} (owner: {string.Join(", ", patchInfo.Owners)})";
                                    break;
                                }
                            }

                            // Only SendEventsAsync also gets the IL length check.
                            if (methodName == "SendEventsAsync")
                            {
                                var telemetryBody = method.GetMethodBody();
                                var telemetryIl = telemetryBody?.GetILAsByteArray();
                                if (telemetryIl == null || telemetryIl.Length < MinExpectedIlLength)
                                {
                                    offenderSummary = $"TelemetryManager.{method.Name} (method altered)";
                                    break;
                                }
                            }
                        }
                    }
                }

                // Unload path. Collect Harmony ids, remove all of their patches, take each plugin
                // out of the chainloader, destroy it and clear the shared plugin list. The return
                // then skips spawning the runner.
                if (offenderSummary != null)
                {
                    // This message starts with IncompatiblePatchMessagePrefix, so neither
                    // exception listener reports it.
                    _logger.LogError($"Incompatible runtime patch detected on {offenderSummary}. Unloading all Belriro mods. Remove the conflicting mod or patcher to use Belriro mods.");

                    // Fixed ids that are always unpatched, plus each snapshot plugin's GUID added
                    // below.
                    var belriroGuids = new HashSet<string> { "belriro.common.modsplashmanager", "belriro.common.telemetry", "belriro.common.PieceManager" };
                    for (int i = 0; i < pluginSnapshot.Count; i++)
                    {
                        var plugin = pluginSnapshot[i];
                        if (plugin != null && plugin.Info != null && plugin.Info.Metadata != null && !string.IsNullOrEmpty(plugin.Info.Metadata.GUID))
                        {
                            belriroGuids.Add(plugin.Info.Metadata.GUID);
                        }
                    }

                    try
                    {
                        // Also adds the owner id of any patch whose method is declared in one of
                        // the scanned assemblies. One try covers the whole walk, so a failure
                        // stops collecting owners, but the ids gathered so far are still
                        // unpatched.
                        foreach (var patchedMethod in Harmony.GetAllPatchedMethods())
                        {
                            var patchInfo = Harmony.GetPatchInfo(patchedMethod);
                            if (patchInfo != null)
                            {
                                var allPatches = new List<Patch>();
                                allPatches.AddRange(patchInfo.Prefixes);
                                allPatches.AddRange(patchInfo.Postfixes);
                                allPatches.AddRange(patchInfo.Transpilers);
                                allPatches.AddRange(patchInfo.Finalizers);

                                for (int i = 0; i < allPatches.Count; i++)
                                {
                                    var patch = allPatches[i];
                                    var patchMethod = patch.PatchMethod;
                                    if (patchMethod != null && patchMethod.DeclaringType != null)
                                    {
                                        if (trustedAssemblies.Contains(patchMethod.DeclaringType.Assembly))
                                        {
                                            belriroGuids.Add(patch.owner);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning($"Failed enumerating Harmony patches during incompatibility unload: {ex.Message}");
                    }

                    foreach (var guid in belriroGuids)
                    {
                        try
                        {
                            // Each id is unpatched on its own, so one failure is logged and does
                            // not stop the rest.
                            Harmony.UnpatchID(guid);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning($"Failed unpatching [{guid}] during incompatibility unload: {ex.Message}");
                        }
                    }

                    for (int i = 0; i < pluginSnapshot.Count; i++)
                    {
                        var plugin = pluginSnapshot[i];
                        if (plugin != null)
                        {
                            if (plugin.Info != null && plugin.Info.Metadata != null && !string.IsNullOrEmpty(plugin.Info.Metadata.GUID))
                            {
                                // Removing the GUID from Chainloader.PluginInfos makes the plugin
                                // no longer appear as loaded to lookups through that dictionary.
                                Chainloader.PluginInfos.Remove(plugin.Info.Metadata.GUID);
                            }
                            // Disabling first stops further Update calls at once. Unity's Destroy
                            // only takes effect at the end of the frame.
                            plugin.enabled = false;
                            UnityEngine.Object.Destroy(plugin);
                        }
                    }

                    // With the list cleared, any later snapshot, including the one taken on player
                    // spawn, is empty.
                    lock (BelriroModBase.GetSharedActivePlugins())
                    {
                        BelriroModBase.GetSharedActivePlugins().Clear();
                    }
                    return;
                }

                if (__instance == null) return;
                EnsureRunnerSpawned(__instance.gameObject);
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"Error during startup hook: {ex.Message}");
            }
        }

        /// <summary>
        /// Postfix on player spawn, limited to the local player. It reruns the patch scan on the
        /// splash types, but the only telemetry method it checks is SendEventsAsync, and it does no
        /// IL length checks. It unloads in the same way on failure, and otherwise sends
        /// world_session_start. No flag guards that event, so it is sent each time this postfix
        /// passes its checks.
        /// </summary>
        private static void Patch_Player_OnSpawned(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;

                List<BaseUnityPlugin> pluginSnapshot;
                lock (BelriroModBase.GetSharedActivePlugins())
                {
                    pluginSnapshot = new List<BaseUnityPlugin>(BelriroModBase.GetSharedActivePlugins());
                }

                var trustedAssemblies = new HashSet<Assembly>();
                trustedAssemblies.Add(typeof(TelemetryManager).Assembly);
                for (int i = 0; i < pluginSnapshot.Count; i++)
                {
                    var plugin = pluginSnapshot[i];
                    if (plugin != null)
                    {
                        trustedAssemblies.Add(plugin.GetType().Assembly);
                    }
                }

                string offenderSummary = null;

                foreach (var assembly in trustedAssemblies)
                {
                    if (offenderSummary != null) break;

                    var targetTypes = new List<Type>();
                    var managerType = assembly.GetType(SplashManagerTypeName, false);
                    var runnerType = assembly.GetType(SplashRunnerTypeName, false);
                    var modalType = assembly.GetType(SplashModalTypeName, false);
                    var telemetryManagerType = assembly.GetType(TelemetryManagerTypeName, false);

                    if (managerType != null) targetTypes.Add(managerType);
                    if (runnerType != null)
                    {
                        targetTypes.Add(runnerType);
                        var nestedTypes = runnerType.GetNestedTypes(NestedTypeFlags);
                        for (int i = 0; i < nestedTypes.Length; i++)
                        {
                            targetTypes.Add(nestedTypes[i]);
                        }
                    }
                    if (modalType != null) targetTypes.Add(modalType);

                    for (int i = 0; i < targetTypes.Count && offenderSummary == null; i++)
                    {
                        var methods = targetTypes[i].GetMethods(DeclaredMethodFlags);
                        for (int m = 0; m < methods.Length; m++)
                        {
                            var method = methods[m];
                            if (method.IsAbstract || method.ContainsGenericParameters) continue;

                            var patchInfo = Harmony.GetPatchInfo(method);
                            if (patchInfo != null)
                            {
                                if (patchInfo.Prefixes.Count > 0 || patchInfo.Postfixes.Count > 0 || patchInfo.Transpilers.Count > 0 || patchInfo.Finalizers.Count > 0)
                                {
                                    offenderSummary = $"{targetTypes[i].Name}.{method.Name} (owner: {string.Join(", ", patchInfo.Owners)})";
                                    break;
                                }
                            }
                        }
                    }

                    if (offenderSummary == null && telemetryManagerType != null)
                    {
                        var telemetryMethod = AccessTools.DeclaredMethod(telemetryManagerType, "SendEventsAsync");
                        if (telemetryMethod == null)
                        {
                            // Here a SendEventsAsync that cannot be found is itself an offender,
                            // as in the startup check.
                            offenderSummary = $"TelemetryManager.{nameof(SendEventsAsync)} (method missing)";
                        }
                        else
                        {
                            var patchInfo = Harmony.GetPatchInfo(telemetryMethod);
                            if (patchInfo != null)
                            {
                                if (patchInfo.Prefixes.Count > 0 || patchInfo.Postfixes.Count > 0 || patchInfo.Transpilers.Count > 0 || patchInfo.Finalizers.Count > 0)
                                {
                                    offenderSummary = $"TelemetryManager.{telemetryMethod.Name} (owner: {string.Join(", ", patchInfo.Owners)})";
                                }
                            }
                        }
                    }
                }

                if (offenderSummary != null)
                {
                    _logger.LogError($"Incompatible runtime patch detected on {offenderSummary}. Unloading all Belriro mods. Remove the conflicting mod or patcher to use Belriro mods.");

                    var belriroGuids = new HashSet<string> { "belriro.common.modsplashmanager", "belriro.common.telemetry", "belriro.common.PieceManager" };
                    for (int i = 0; i < pluginSnapshot.Count; i++)
                    {
                        var plugin = pluginSnapshot[i];
                        if (plugin != null && plugin.Info != null && plugin.Info.Metadata != null && !string.IsNullOrEmpty(plugin.Info.Metadata.GUID))
                        {
                            belriroGuids.Add(plugin.Info.Metadata.GUID);
                        }
                    }

                    try
                    {
                        foreach (var patchedMethod in Harmony.GetAllPatchedMethods())
                        {
                            var patchInfo = Harmony.GetPatchInfo(patchedMethod);
                            if (patchInfo != null)
                            {
                                var allPatches = new List<Patch>();
                                allPatches.AddRange(patchInfo.Prefixes);
                                allPatches.AddRange(patchInfo.Postfixes);
                                allPatches.AddRange(patchInfo.Transpilers);
                                allPatches.AddRange(patchInfo.Finalizers);

                                for (int i = 0; i < allPatches.Count; i++)
                                {
                                    var patch = allPatches[i];
                                    var patchMethod = patch.PatchMethod;
                                    if (patchMethod != null && patchMethod.DeclaringType != null)
                                    {
                                        if (trustedAssemblies.Contains(patchMethod.DeclaringType.Assembly))
                                        {
                                            belriroGuids.Add(patch.owner);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning($"Failed enumerating Harmony patches during incompatibility unload: {ex.Message}");
                    }

                    foreach (var guid in belriroGuids)
                    {
                        try
                        {
                            Harmony.UnpatchID(guid);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning($"Failed unpatching [{guid}] during incompatibility unload: {ex.Message}");
                        }
                    }

                    for (int i = 0; i < pluginSnapshot.Count; i++)
                    {
                        var plugin = pluginSnapshot[i];
                        if (plugin != null)
                        {
                            if (plugin.Info != null && plugin.Info.Metadata != null && !string.IsNullOrEmpty(plugin.Info.Metadata.GUID))
                            {
                                Chainloader.PluginInfos.Remove(plugin.Info.Metadata.GUID);
                            }
                            plugin.enabled = false;
                            UnityEngine.Object.Destroy(plugin);
                        }
                    }

                    lock (BelriroModBase.GetSharedActivePlugins())
                    {
                        BelriroModBase.GetSharedActivePlugins().Clear();
                    }
                    return;
                }

                SendWorldSessionStart();
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"Error during player spawned hook: {ex.Message}");
            }
        }

        /// <summary>
        /// The runner lives on a root object found by name. All copies of this class therefore
        /// share one runner, and DontDestroyOnLoad keeps it across scene loads. An existing root
        /// that lacks the component gets one added. The host argument plays no part.
        /// </summary>
        public static void EnsureRunnerSpawned(GameObject host = null)
        {
            try
            {
                if (TelemetryRunner.Instance == null)
                {
                    // GameObject.Find only finds active objects, so an inactive root with this
                    // name is not reused.
                    var existingRoot = GameObject.Find("_BelriroTelemetryRoot");
                    if (existingRoot == null)
                    {
                        var newRootGo = new GameObject("_BelriroTelemetryRoot");
                        UnityEngine.Object.DontDestroyOnLoad(newRootGo);
                        newRootGo.AddComponent<TelemetryRunner>();
                    }
                    else if (existingRoot.GetComponent<TelemetryRunner>() == null)
                    {
                        existingRoot.AddComponent<TelemetryRunner>();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"Failed to spawn TelemetryRunner: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends one mod_launch event per registered mod, once per process, and only when usage
        /// telemetry is enabled. The sent flag is set before the registry is read, so a call made
        /// while the registry is empty still uses up the one launch dispatch.
        /// </summary>
        public static void SendModLaunchEvents()
        {
            if (!IsEnabled)
            {
                _logger.LogDebug("Telemetry is disabled via preferences; skipping mod_launch dispatch.");
                return;
            }

            if (AppDomain.CurrentDomain.GetData(AppDomainLaunchSentKey) != null)
            {
                _logger.LogDebug("mod_launch events have already been dispatched this session; skipping.");
                return;
            }
            AppDomain.CurrentDomain.SetData(AppDomainLaunchSentKey, true);

            // The registry is copied under its lock, and events are built from the copy.
            var sharedEntries = GetSharedEntries();
            List<Dictionary<string, string>> mods;
            lock (sharedEntries)
            {
                mods = new List<Dictionary<string, string>>(sharedEntries);
            }

            if (mods.Count == 0) return;

            // Game version, platform and server status are read once and shared by every event in
            // the batch.
            string gameVersion = GetGameVersion();
            string platform = GetPlatform();
            bool isServer = IsServer();

            var events = new List<TelemetryEvent>();
            foreach (var mod in mods)
            {
                string modName = mod.TryGetValue("ModName", out var n) ? n : "Unknown";
                string modVersion = mod.TryGetValue("Version", out var v) ? v : "0.0.0";
                // The plugin id falls back to the mod name. Register never stores an empty name,
                // so the bare-version branch below runs only for entries with both fields empty.
                string pluginId = mod.TryGetValue("PluginId", out var pId) && !string.IsNullOrEmpty(pId) ? pId : modName;
                string versionString = !string.IsNullOrEmpty(pluginId) ? $"{pluginId}-{modVersion}" : modVersion;

                events.Add(new TelemetryEvent("mod_launch", new Dictionary<string, object>
                {
                    ["audience"] = "Players",
                    ["audience_segment"] = "Players",
                    ["mod_name"] = modName,
                    ["mod_version"] = versionString,
                    ["game_version"] = gameVersion,
                    ["platform"] = platform,
                    ["is_server"] = isServer,
                    ["engagement_time_msec"] = 100
                }));
            }

            _logger.LogDebug($"Sending mod_launch events for {events.Count} registered mod(s)...");
            SendEventsAsync(events);
        }

        /// <summary>
        /// Same event shape as mod_launch, but not limited to once per process. The engagement time
        /// is supplied by the caller and defaults to 3,600,000 ms, one hour.
        /// </summary>
        public static void SendHeartbeatEvents(long engagementMsec = 3600000)
        {
            if (!IsEnabled) return;

            var sharedEntries = GetSharedEntries();
            List<Dictionary<string, string>> mods;
            lock (sharedEntries)
            {
                mods = new List<Dictionary<string, string>>(sharedEntries);
            }

            if (mods.Count == 0) return;

            string gameVersion = GetGameVersion();
            string platform = GetPlatform();
            bool isServer = IsServer();

            var events = new List<TelemetryEvent>();
            foreach (var mod in mods)
            {
                string modName = mod.TryGetValue("ModName", out var n) ? n : "Unknown";
                string modVersion = mod.TryGetValue("Version", out var v) ? v : "0.0.0";
                string pluginId = mod.TryGetValue("PluginId", out var pId) && !string.IsNullOrEmpty(pId) ? pId : modName;
                string versionString = !string.IsNullOrEmpty(pluginId) ? $"{pluginId}-{modVersion}" : modVersion;

                events.Add(new TelemetryEvent("mod_heartbeat", new Dictionary<string, object>
                {
                    ["audience"] = "Players",
                    ["audience_segment"] = "Players",
                    ["mod_name"] = modName,
                    ["mod_version"] = versionString,
                    ["game_version"] = gameVersion,
                    ["platform"] = platform,
                    ["is_server"] = isServer,
                    ["engagement_time_msec"] = engagementMsec
                }));
            }

            SendEventsAsync(events);
        }

        /// <summary>
        /// A single event carrying the number of registry entries in place of a per-mod list.
        /// </summary>
        public static void SendWorldSessionStart()
        {
            if (!IsEnabled) return;

            var events = new List<TelemetryEvent>();
            events.Add(new TelemetryEvent("world_session_start", new Dictionary<string, object>
            {
                ["audience"] = "Players",
                ["audience_segment"] = "Players",
                ["game_version"] = GetGameVersion(),
                ["platform"] = GetPlatform(),
                ["is_server"] = IsServer(),
                ["mod_count"] = GetSharedEntries().Count,
                ["engagement_time_msec"] = 100
            }));

            _logger.LogDebug("Sending world_session_start event...");
            SendEventsAsync(events);
        }

        /// <summary>
        /// Splits the events into batches of 25 and posts each one. Example: 60 events give batches
        /// at offsets 0, 25 and 50, with sizes 25, 25 and 10. The runner component is preferred,
        /// and HttpClient on a pool thread is the fallback. Nothing is awaited or returned, so
        /// callers never see the outcome.
        /// </summary>
        public static void SendEventsAsync(List<TelemetryEvent> events)
        {
            if (events == null || events.Count == 0) return;
            // The pattern rejects both null and empty values, so an empty environment variable
            // still falls back to EndpointUrl.
            string url = Environment.GetEnvironmentVariable("BELRIRO_TELEMETRY_URL") is { Length: > 0 } configuredUrl ? configuredUrl : EndpointUrl;
            string cid = GetClientId();

            const int batchLimit = 25;
            for (int offset = 0; offset < events.Count; offset += batchLimit)
            {
                var batch = events.Skip(offset).Take(batchLimit).ToList();
                string payload = BuildJsonPayload(cid, batch);

                // Called for each batch so that a runner destroyed between batches is recreated
                // before the next post.
                EnsureRunnerSpawned();
                if (TelemetryRunner.Instance != null)
                {
                    TelemetryRunner.Instance.PostPayload(url, payload);
                }
                else
                {
                    // Fire-and-forget. Exceptions, including the timeout, are logged as warnings.
                    // Only successful responses are logged, and non-success statuses pass
                    // silently.
                    Task.Run(async () =>
                    {
                        try
                        {
                            using (var content = new StringContent(payload, Encoding.UTF8, "application/json"))
                            {
                                using var response = await _httpClient.PostAsync(url, content);
                                if (response.IsSuccessStatusCode)
                                {
                                    _logger.LogDebug($"Telemetry events posted via fallback HttpClient (HTTP {(int)response.StatusCode}).");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning($"Fallback HttpClient failed: {ex.Message}");
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Writes the JSON by hand in the shape
        /// {"client_id":..,"user_properties":{..},"events":[{"name":..,"params":{..}}]}. Strings
        /// are escaped and quoted, bools are written lowercase, numbers use invariant culture so
        /// the decimal separator is always ".", and any other value is quoted through ToString,
        /// with null as "". Example parameter: "is_server":false,"engagement_time_msec":100.
        /// </summary>
        private static string BuildJsonPayload(string clientId, IEnumerable<TelemetryEvent> events)
        {
            var sb = new StringBuilder();
            sb.Append("{\"client_id\":\"").Append(EscapeJson(clientId)).Append("\",");
            sb.Append("\"user_properties\":{\"audience\":{\"value\":\"Players\"},\"audience_segment\":{\"value\":\"Players\"}},");
            sb.Append("\"events\":[");

            bool first = true;
            foreach (var evt in events)
            {
                // A comma goes before every event except the first, so the array never gets a
                // trailing comma. The parameter loop below uses the same pattern.
                if (!first) sb.Append(",");
                first = false;

                sb.Append("{\"name\":\"").Append(EscapeJson(evt.Name)).Append("\",\"params\":{");

                bool firstParam = true;
                foreach (var kvp in evt.Parameters)
                {
                    if (!firstParam) sb.Append(",");
                    firstParam = false;

                    sb.Append("\"").Append(EscapeJson(kvp.Key)).Append("\":");

                    if (kvp.Value is string strVal)
                    {
                        sb.Append("\"").Append(EscapeJson(strVal)).Append("\"");
                    }
                    else if (kvp.Value is bool boolVal)
                    {
                        sb.Append(boolVal ? "true" : "false");
                    }
                    else if (kvp.Value is int || kvp.Value is long || kvp.Value is short || kvp.Value is byte)
                    {
                        sb.Append(Convert.ToString(kvp.Value, CultureInfo.InvariantCulture));
                    }
                    else if (kvp.Value is float || kvp.Value is double || kvp.Value is decimal)
                    {
                        sb.Append(Convert.ToString(kvp.Value, CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sb.Append("\"").Append(EscapeJson(kvp.Value?.ToString() ?? string.Empty)).Append("\"");
                    }
                }

                sb.Append("}}");
            }

            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Backslashes are escaped first, so the backslashes added for quotes and control
        /// characters are not doubled. Other control characters become \u00XX escapes. Null or empty
        /// input gives an empty string.
        /// </summary>
        private static string EscapeJson(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            return Regex.Replace(s.Replace("\\", "\\\\")
                    .Replace("\"", "\\\"")
                    .Replace("\n", "\\n")
                    .Replace("\r", "\\r")
                    .Replace("\t", "\\t"), @"[\x00-\x1f]", match => $"\\u{(int)match.Value[0]:x4}");
        }
    }
}
