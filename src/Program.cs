/*
 * Installs a library application for 3ds Max by extracting an embedded zip payload into a home
 * folder, writing three MAXScript hook files into each chosen Max user profile so they run the
 * installed bootstrap Python file, and recording an installation.json receipt. Main reads the
 * edition and localized strings from the payload, then either handles a command-line switch or
 * shows a WinForms dialog. Every install path goes through InstallSelected, which locks the
 * destination, and InstallSelectedCore, which snapshots every file and registry value it may
 * change and puts them back if any step throws. Max targets come from DetectTargets, which probes
 * environment variables, the registry, running processes and Program Files, or from the receipt
 * through ReceiptTargets. Static fields carry the edition, title, strings, language and the
 * Progress callback that Report calls. A caller sets Progress before installing and clears it
 * afterward.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Everything is static: the edition, strings, language and progress callback are process-wide, so
/// only one install runs per process at a time.
/// </summary>
internal class Setup
{
    /// <summary>
    /// Written into settings, the receipt and the uninstall registry entry, and compared with an
    /// update request's version, so ApplyUpdate accepts only requests made for this same installer
    /// version.
    /// </summary>
    const string Version = "1.5.4";
    /// <summary>
    /// Sectors per cluster times bytes per sector gives the cluster size that InstallSelectedCore
    /// uses to round each payload entry up to whole clusters.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern bool GetDiskFreeSpace(string root, out uint sectors, out uint bytes, out uint free, out uint total);
    /// <summary>
    /// When JavaScriptSerializer deserializes into a Dictionary, JSON arrays come back as
    /// non-generic collections, so StringsFrom and ReceiptTargets read them through IEnumerable and
    /// never cast them to string[].
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// UTF-8 without a byte order mark for JSON files; the MAXScript hooks are written separately
    /// with a mark.
    /// </summary>
    static readonly Encoding Utf8 = new UTF8Encoding(false);
    /// <summary>
    /// A registered install rejects any target whose year is outside this list, and the dialog
    /// disables checkboxes for such years.
    /// </summary>
    static readonly int[] SupportedYears = new int[] { 2025, 2026 };
    /// <summary>
    /// A year in this list gets the "tested" compatibility label; a year that is only supported
    /// gets "not_verified".
    /// </summary>
    static readonly int[] TestedYears = new int[] { 2025, 2026 };
    /// <summary>
    /// The order must match the language combo box items in Main, because the same index selects
    /// both the combo entry and the column in each Strings array.
    /// </summary>
    static readonly string[] LanguageCodes = { "en", "ru", "uk", "zh", "es", "de", "fr", "pt" };
    /// <summary>
    /// While null, Report does nothing; the dialog, ApplyUpdate and SelfTest each set it for one
    /// run and clear it in a finally block.
    /// </summary>
    static Action<InstallProgress> Progress;
    /// <summary>
    /// Edition comes from the payload's edition.json, Title is derived from it, and Strings maps
    /// each key to one translation per language code, indexed by Language.
    /// </summary>
    static string Edition; static string Title; static Dictionary<string, string[]> Strings;
    /// <summary>
    /// IndexOf returns -1 for a UI culture not in the list, and Math.Max turns that into 0, so for
    /// example an Italian system falls back to the first entry, English.
    /// </summary>
    static int Language = Math.Max(0, Array.IndexOf(LanguageCodes, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName));

    /// <summary>
    /// A total of 0 means the amount of work is unknown; the dialog then shows a marquee bar
    /// instead of a percentage.
    /// </summary>
    public class InstallProgress { public string stage, detail; public long done, total; }
    /// <summary>
    /// The compatibility value is also used as a Strings key for the label next to the target's
    /// checkbox in the dialog.
    /// </summary>
    public class MaxTarget { public int year; public string root; public string[] profiles; public bool supported, installed, tested; public string compatibility; }

    /// <summary>
    /// The callback runs on the calling thread, which is the worker thread during a dialog install;
    /// the dialog's callback marshals to the UI itself.
    /// </summary>
    static void Report(string stage, long done, long total, string detail = "") {
        if (Progress != null) Progress(new InstallProgress { stage = stage, done = done, total = total, detail = detail });
    }
    /// <summary>
    /// Falls back to the key itself when no strings are loaded or the key is missing, so an
    /// untranslated label shows its key and nothing throws.
    /// </summary>
    static string T(string key) { return Strings != null && Strings.ContainsKey(key) ? Strings[key][Language] : key; }

    /// <summary>
    /// Each call opens a fresh archive over the embedded resource stream, and every caller disposes
    /// it, so several independent reads are possible in one run.
    /// </summary>
    static ZipArchive Payload() { return new ZipArchive(Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"), ZipArchiveMode.Read); }
    /// <summary>
    /// A missing file yields an empty dictionary, so a fresh folder reads as having no settings and
    /// no receipt instead of failing.
    /// </summary>
    static Dictionary<string, object> Read(string file) {
        if (!File.Exists(file)) return new Dictionary<string, object>();
        return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file, Encoding.UTF8));
    }
    /// <summary>
    /// Creates the parent folder first, so callers can write into folders that do not exist yet,
    /// such as a new state or home folder.
    /// </summary>
    static void Write(string file, object obj) { Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllText(file, Json.Serialize(obj), Utf8); }
    /// <summary>
    /// Trims spaces and removes the trailing separator so spellings compare equal: " C:\Lib\ " and
    /// "C:\Lib" both become "C:\Lib". A drive root "C:\" becomes "C:".
    /// </summary>
    static string Full(string value) { return Path.GetFullPath(value.Trim()).TrimEnd(Path.DirectorySeparatorChar); }
    /// <summary>
    /// True only for strict descendants, compared without case; appending the separator stops
    /// "C:\Lib2" from counting as inside "C:\Lib", and the root itself is not its own child.
    /// </summary>
    static bool Child(string path, string root) { return Full(path).StartsWith(Full(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Refuses a drive root as home, because installing and rolling back delete folders under home
    /// such as app and the staging folder.
    /// </summary>
    static void SafeHome(string home) { if (Full(home) == Full(Path.GetPathRoot(home))) throw new Exception(T("root_error")); }
    /// <summary>
    /// Uses forward slashes because the path is embedded in MAXScript string literals in every
    /// hook, and Uninstall looks for this exact text inside hooks.
    /// </summary>
    static string Bootstrap(string home) { return Path.Combine(home, "app", "pelrarix_bootstrap.py").Replace('\\', '/'); }
    /// <summary>
    /// Always three paths per profile, and callers rely on the order: index 0 is the startup script
    /// that TargetMetadata inspects, 1 is the library macro, and 2 is the second macro that
    /// InstallSelectedCore checks for ownership.
    /// </summary>
    static string[] Hooks(string profile) { return new[] { Path.Combine(profile, "scripts", "startup", "PelraRixAI_Library.ms"), Path.Combine(profile, "usermacros", "PelraRixAI_Library.mcr"), Path.Combine(profile, "usermacros", "LanteVanAI_SurfaceStudio.mcr") }; }
    
    /// <summary>
    /// The string test comes first because a string is itself IEnumerable of chars; otherwise a
    /// single path would be split. Non-string elements are dropped, and null gives an empty array.
    /// </summary>
    static string[] StringsFrom(object value) {
        var values = value as System.Collections.IEnumerable;
        if (value is string) return new[] { (string)value };
        return values == null ? new string[0] : values.Cast<object>().OfType<string>().ToArray();
    }
    static string[] ReceiptProfiles(Dictionary<string, object> receipt) {
        object value; var profiles = new List<string>();
        if (receipt.TryGetValue("profiles", out value)) profiles.AddRange(StringsFrom(value));
        if (receipt.TryGetValue("profile", out value) && value is string) profiles.Add((string)value);
        if (receipt.TryGetValue("integration_files", out value)) {
            foreach (string file in StringsFrom(value)) {
                string parent = Path.GetDirectoryName(file);
                if (string.Equals(Path.GetFileName(parent), "usermacros", StringComparison.OrdinalIgnoreCase)) profiles.Add(Path.GetDirectoryName(parent));
                if (string.Equals(Path.GetFileName(parent), "startup", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Path.GetFileName(Path.GetDirectoryName(parent)), "scripts", StringComparison.OrdinalIgnoreCase))
                    profiles.Add(Path.GetDirectoryName(Path.GetDirectoryName(parent)));
            }
        }
        // Blank and relative entries are dropped, and the rest are trimmed and normalized before
        // de-duplication, so " C:\P " and "c:\p\" count as one profile.
        return profiles.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()).Where(Path.IsPathRooted).Select(Full).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
    static string LegacyStartup(string profile) { return Path.Combine(profile, "scripts", "startup", "LanteVanAI_SurfaceStudio.ms"); }
    /// <summary>
    /// Decides whether an existing file with a hook's name may be overwritten: a missing file is
    /// fine, and an existing one must call python.ExecuteFile and point at either an old release
    /// bootstrap or this library's bootstrap with one of the known toggle calls.
    /// </summary>
    static bool LegacyOwned(string file) {
        if (!File.Exists(file)) return true;
        // Backslashes become forward slashes so both path styles match the slash-based patterns
        // below.
        string text = File.ReadAllText(file).Replace('\\', '/');
        return text.Contains("python.ExecuteFile") && (text.Contains("/SurfaceStudio/releases/") && text.Contains("/bootstrap.py")
            || (text.Contains("pelrarix_bootstrap.py") && (text.Contains("pelrarix_suite.show_tiles()") || text.Contains("vtss.toggle()"))));
    }
    /// <summary>
    /// Test installs (register false) keep the UI state inside the profile folder; registered
    /// installs use the VTSS_STATE_ROOT variable when set, otherwise a folder under
    /// LocalApplicationData.
    /// </summary>
    static string StateFile(string profile, bool register) {
        if (!register) return Path.Combine(profile, "TilesState", "ui.json");
        string root = Environment.GetEnvironmentVariable("VTSS_STATE_ROOT") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanteVanAI", "TilesGenerator");
        return Path.Combine(root, "ui.json");
    }
    /// <summary>
    /// Finds UI settings left by the older integration, returning null whenever any step fails to
    /// match. When the old startup script is gone, for example because an earlier run already moved
    /// it, it looks for a backup recorded in the receipt instead.
    /// </summary>
    static Dictionary<string, object> LegacyState(string home, string legacy) {
        if (!File.Exists(legacy)) {
            var receipt = Read(Path.Combine(home, "installation.json"));
            object value;
            // A recorded backup is used only if it lies inside this home's integration_backups
            // folder; legacy_backup names the script file itself, integration_backup names a
            // backup folder.
            if (receipt.TryGetValue("legacy_backup", out value) && value is string && Child((string)value, Path.Combine(home, "integration_backups"))) legacy = (string)value;
            else if (receipt.TryGetValue("integration_backup", out value) && value is string && Child((string)value, Path.Combine(home, "integration_backups"))) legacy = Path.Combine((string)value, "startup", "LanteVanAI_SurfaceStudio.ms");
            else return null;
        }
        if (!File.Exists(legacy) || !LegacyOwned(legacy)) return null;
        // Captures the quoted path after python.ExecuteFile, with or without MAXScript's @
        // verbatim marker.
        var pointer = Regex.Match(File.ReadAllText(legacy), @"python\.ExecuteFile\s+@?""([^""]+)""");
        if (!pointer.Success || !Path.IsPathRooted(pointer.Groups[1].Value)) return null;
        var bootstrap = new DirectoryInfo(Path.GetDirectoryName(pointer.Groups[1].Value));
        // The bootstrap must sit in a folder whose parent is named releases: pointer
        // "C:/S/releases/0.3.0/bootstrap.py" gives folder 0.3.0, parent releases, grandparent
        // C:/S, and so data file C:/S/data/ui.json.
        if (bootstrap.Parent == null || bootstrap.Parent.Name != "releases" || bootstrap.Parent.Parent == null) return null;
        string file = Path.Combine(bootstrap.Parent.Parent.FullName, "data", "ui.json");
        // Files over 1048576 bytes (1 MiB) are ignored instead of parsed.
        if (!File.Exists(file) || new FileInfo(file).Length > 1048576) return null;
        var state = Read(file);
        // Only these settings keys are carried over; everything else in the old file is dropped.
        return state.Where(p => new[] { "language", "theme", "motion", "parameters", "auto_update", "dock_side", "floating", "floating_geometry" }.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
    }

    /// <summary>
    /// Single-profile wrapper. Without registration the year is fixed at 2026 and the root is never
    /// read, which lets the self-test pass a fake root; with registration MaxYear reads the
    /// executable, and a missing one gives 0, which the core then rejects.
    /// </summary>
    static void Install(string destination, string maxRoot, string profile, bool register, bool failForTest = false) {
        InstallSelected(destination, new[] { new MaxTarget { year = register ? MaxYear(maxRoot) : 2026, root = maxRoot, profiles = new[] { profile }, supported = true } }, register, failForTest);
    }
    /// <summary>
    /// Serializes installs per destination. The mutex name holds a SHA-256 of the upper-cased full
    /// path, so two installers aimed at the same folder in different letter case collide within the
    /// user's session.
    /// </summary>
    static void InstallSelected(string destination, MaxTarget[] targets, bool register, bool failForTest = false, int failAfterProfile = -1) {
        string hash;
        using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(Utf8.GetBytes(Full(destination).ToUpperInvariant()))).Replace("-", "");
        using (var mutex = new Mutex(false, "Local\\LanteVanInstall-" + hash)) {
            bool owned = false;
            try {
                // WaitOne(0) does not wait, so a second installer fails at once. An
                // AbandonedMutexException means the previous holder exited without releasing, and
                // ownership still passes to this thread.
                try { owned = mutex.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
                if (!owned) throw new Exception("Another installer is already updating this library.");
                InstallSelectedCore(destination, targets, register, failForTest, failAfterProfile);
            } finally { if (owned) mutex.ReleaseMutex(); }
        }
    }
    /// <summary>
    /// Order of work: validate targets, check disk space, snapshot hooks, settings, receipt and
    /// registry, extract to staging, swap in the app folder, copy files, merge settings, back up
    /// hooks, migrate state, write hooks, write the receipt, then register. Any exception in the
    /// inner try restores the snapshots; the outer finally always removes staging.
    /// </summary>
    static void InstallSelectedCore(string destination, MaxTarget[] targets, bool register, bool failForTest, int failAfterProfile) {
        Report("Preparing", 0, 1);
        if (targets.Length == 0) throw new Exception(T("select_max"));
        foreach (var target in targets)
            if (register && (!SupportedYears.Contains(target.year) || MaxYear(target.root) != target.year)) throw new Exception(T("max_error"));
        // Only the first target's root is stored as max_root in settings.
        string maxRoot = targets[0].root;
        // Profiles from all targets are flattened and de-duplicated in order; the first becomes
        // the main profile, and its position numbers each profile_N backup folder.
        string[] profiles = targets.SelectMany(t => t.profiles ?? new string[0]).Select(Full).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (profiles.Length == 0) throw new Exception(T("max_error"));
        string mainProfile = profiles[0];
        string home = Full(destination);
        SafeHome(home);
        uint sectors, bytes, freeClusters, totalClusters;
        // If the API call fails, 4096 bytes is assumed as the cluster size.
        long cluster = GetDiskFreeSpace(Path.GetPathRoot(home), out sectors, out bytes, out freeClusters, out totalClusters) ? (long)sectors * bytes : 4096;
        long required;
        // Each entry is rounded up to whole clusters, then 209715200 bytes (200 MiB) are added;
        // with 4096-byte clusters, entries of 5000 and 100 bytes need 8192 + 4096 = 12288 bytes
        // before the margin.
        using (var payload = Payload()) required = payload.Entries.Sum(e => (e.Length + cluster - 1) / cluster * cluster) + 209715200;
        if (new DriveInfo(Path.GetPathRoot(home)).AvailableFreeSpace < required) throw new Exception("Not enough free space. Required: " + Math.Ceiling(required / 1048576.0) + " MB.");

        // Staging lives inside home with a random name, so the later Directory.Move into app stays
        // on one volume and two runs never share a folder.
        string staging = Path.Combine(home, ".setup-" + Guid.NewGuid().ToString("N"));
        string app = Path.Combine(home, "app");
        string appBackup = null;
        string[] hooks = profiles.SelectMany(Hooks).ToArray();
        // legacy[i] belongs to profiles[i]; the backup and hook loops below index both arrays
        // together.
        string[] legacy = profiles.Select(LegacyStartup).ToArray();
        // Stops before any change when a profile already has the old startup script or the second
        // macro with content this installer does not recognize.
        foreach (string profile in profiles)
            if (!LegacyOwned(LegacyStartup(profile)) || !LegacyOwned(Hooks(profile)[2])) throw new Exception(T("profile_conflict"));
        // Refuses an app folder that is a link, since install moves it aside and rollback may
        // delete it recursively.
        if (Directory.Exists(app) && (File.GetAttributes(app) & FileAttributes.ReparsePoint) != 0) throw new Exception("The app folder must not be a symbolic link.");
        // Holds the bytes of each hook and old startup file, or null when absent; rollback writes
        // the bytes back or deletes files that did not exist.
        var integration = hooks.Concat(legacy).ToDictionary(p => p, p => File.Exists(p) ? File.ReadAllBytes(p) : null, StringComparer.OrdinalIgnoreCase);
        string settingsFile = Path.Combine(home, "settings.json");
        bool appMoved = false;
        // Files rollback must put back: bytes to rewrite, or null meaning delete. Later steps add
        // the uninstaller, the state file and every top-level file copied from the payload.
        var originals = new Dictionary<string, byte[]>();
        foreach (string name in new[] { "settings.json", "installation.json" }) {
            string file = Path.Combine(home, name);
            originals[file] = File.Exists(file) ? File.ReadAllBytes(file) : null;
        }
        string uninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\PelraRixLibrary-" + Edition;
        bool keyExisted = false, registered = false;
        var registryValues = new Dictionary<string, Tuple<object, RegistryValueKind>>();
        // Registry values are saved with their kinds and without expanding environment names, so
        // an expandable string is restored exactly as stored.
        if (register) {
            string uninstaller = Path.Combine(home, "Uninstall_PelraRix.exe");
            originals[uninstaller] = File.Exists(uninstaller) ? File.ReadAllBytes(uninstaller) : null;
            using (var key = Registry.CurrentUser.OpenSubKey(uninstallKey)) {
                if (key != null) {
                    keyExisted = true;
                    foreach (string name in key.GetValueNames()) registryValues[name] = Tuple.Create(key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), key.GetValueKind(name));
                }
            }
        }
        // Read before anything changes, so profiles, targets and legacy_backup from earlier
        // installs survive into the new receipt.
        var receipt = Read(Path.Combine(home, "installation.json"));
        string stateFile = StateFile(mainProfile, register);
        Dictionary<string, object> legacyState = null;
        // Migration runs only when no state file exists yet, so newer user settings are never
        // overwritten; the first profile that yields old state wins.
        if (!File.Exists(stateFile))
            foreach (string startup in legacy) { legacyState = LegacyState(home, startup); if (legacyState != null) break; }
        // A null entry means rollback deletes the state file this run is about to create.
        if (legacyState != null) originals[stateFile] = null;
        try {
            try {
                Directory.CreateDirectory(staging);
                using (var payload = Payload()) {
                    // The total is the sum of uncompressed entry sizes, which is the unit of the
                    // progress counter below.
                    long done = 0, total = payload.Entries.Sum(e => e.Length);
                    var clock = Stopwatch.StartNew(); long reported = 0;
                    Report("Extracting", 0, total);
                    foreach (var entry in payload.Entries) {
                        // Entries ending in "/" are folder records; folders are created from file
                        // paths instead.
                        if (entry.FullName.EndsWith("/")) continue;
                        string output = Path.GetFullPath(Path.Combine(staging, entry.FullName));
                        // Rejects an entry whose name, such as one holding "../", would resolve
                        // outside staging.
                        if (!Child(output, staging)) throw new Exception("Unsafe installer entry.");
                        Directory.CreateDirectory(Path.GetDirectoryName(output));
                        using (var input = entry.Open())
                        using (var stream = File.Create(output)) {
                            var buffer = new byte[1048576]; int read;
                            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                                stream.Write(buffer, 0, read); done += read;
                                // Reports at most once per 100 ms so the UI or the update status
                                // file is not flooded.
                                if (clock.ElapsedMilliseconds - reported >= 100) { Report("Extracting", done, total, entry.FullName); reported = clock.ElapsedMilliseconds; }
                            }
                        }
                    }
                    // One last report after the loop, since the throttle may have skipped the
                    // final bytes.
                    Report("Extracting", done, total);
                }
                // A payload without the bootstrap is refused before the existing app folder is
                // touched.
                if (!File.Exists(Path.Combine(staging, "app", "pelrarix_bootstrap.py"))) throw new Exception("Incomplete installer payload.");
                // The steps are the app swap, hook backups and one per profile: with two profiles
                // steps is 5, and reports run 0, 1, 2, 3, 4 before "Complete".
                long steps = profiles.Length + 3;
                Report("Installing", 0, steps);
                if (Directory.Exists(app)) {
                    // An existing app folder without the bootstrap is assumed to belong to another
                    // program and is never moved.
                    if (!File.Exists(Path.Combine(app, "pelrarix_bootstrap.py"))) throw new Exception("Destination app folder belongs to another application.");
                    // The previous app is moved to a timestamped folder under app_backups and is
                    // left there after a successful install.
                    appBackup = Path.Combine(home, "app_backups", DateTime.Now.ToString("yyyyMMdd_HHmmss_ffff"));
                    Directory.CreateDirectory(Path.GetDirectoryName(appBackup));
                    Directory.Move(app, appBackup);
                }
                Directory.Move(Path.Combine(staging, "app"), app);
                // Tells rollback that app now holds the new payload and must be deleted before the
                // backup is moved back.
                appMoved = true;
                Report("Installing", 1, steps);
                foreach (string source in Directory.GetFiles(staging)) {
                    string copy = Path.Combine(home, Path.GetFileName(source));
                    // Only the first snapshot of a file is kept, so a file already saved above
                    // keeps its pre-install bytes.
                    if (!originals.ContainsKey(copy)) originals[copy] = File.Exists(copy) ? File.ReadAllBytes(copy) : null;
                    File.Copy(source, copy, true);
                }
                string examples = Path.Combine(staging, "examples");
                if (Directory.Exists(examples)) CopyDirectory(examples, Path.Combine(home, "examples"));
                // Merges into existing settings: user keys such as roots and language survive,
                // while version, max_root and online_enabled are always overwritten.
                var settings = Read(settingsFile);
                if (!settings.ContainsKey("roots")) settings["roots"] = new string[0];
                if (!settings.ContainsKey("language")) settings["language"] = LanguageCodes[Language];
                if (!settings.ContainsKey("download_root")) settings["download_root"] = Path.Combine(home, "assets");
                settings["version"] = Version;
                settings["max_root"] = maxRoot;
                settings["online_enabled"] = Edition == "pelrarix";
                // The other edition drops any catalog_feed_url, so it has no online feed address.
                if (Edition != "pelrarix") settings.Remove("catalog_feed_url");
                Write(settingsFile, settings);
                string bootstrap = Bootstrap(home);
                // The path goes into double-quoted MAXScript strings, where a quote would end the
                // literal.
                if (bootstrap.Contains("\"")) throw new Exception("Quotes are not supported in the installation path.");
                string backups = Path.Combine(home, "integration_backups", DateTime.Now.ToString("yyyyMMdd_HHmmss_ffff"));
                string legacyBackup = null;
                for (int i = 0; i < profiles.Length; i++) {
                    foreach (string file in Hooks(profiles[i]).Concat(new[] { legacy[i] })) {
                        if (integration[file] == null) continue;
                        string backup = Path.Combine(backups, "profile_" + i, Path.GetFileName(Path.GetDirectoryName(file)), Path.GetFileName(file));
                        Directory.CreateDirectory(Path.GetDirectoryName(backup));
                        File.WriteAllBytes(backup, integration[file]);
                        // Remembers the first old startup backup so the receipt can point
                        // LegacyState at it on later runs.
                        if (file == legacy[i] && legacyBackup == null) legacyBackup = backup;
                    }
                }
                object previous;
                // With nothing backed up this run, the previous receipt's pointer is kept, so the
                // old settings stay reachable.
                if (legacyBackup == null && receipt.TryGetValue("legacy_backup", out previous) && previous is string) legacyBackup = (string)previous;
                if (legacyState != null) Write(stateFile, legacyState);
                Report("Installing", 2, steps);
                for (int i = 0; i < profiles.Length; i++) {
                    string[] files = Hooks(profiles[i]);
                    Directory.CreateDirectory(Path.GetDirectoryName(files[0]));
                    Directory.CreateDirectory(Path.GetDirectoryName(files[1]));
                    // The startup hook runs the bootstrap in a try/catch and prints any exception
                    // instead of breaking Max startup; the files get a UTF-8 byte order mark.
                    File.WriteAllText(files[0], "try (python.ExecuteFile @\"" + bootstrap + "\") catch (format \"PelraRix: %\\n\" (getCurrentException()))\n", new UTF8Encoding(true));
                    File.WriteAllText(files[1], "macroScript PelraRixAI_Library category:\"PelraRix\" buttonText:\"" + Title + "\" tooltip:\"" + Title
                        + "\"\n(\non execute do (python.ExecuteFile @\"" + bootstrap + "\"; python.Execute \"import pelrarix_yoga_library; pelrarix_yoga_library.toggle()\")\n)\n", new UTF8Encoding(true));
                    File.WriteAllText(files[2], "macroScript LanteVanAI_SurfaceStudio category:\"LanteVan AI\" buttonText:\"Tiles Generator\" tooltip:\"LanteVan AI Tiles Generator\"\n(\non execute do (python.ExecuteFile @\""
                        + bootstrap + "\"; python.Execute \"import vtss; vtss.toggle()\")\n)\n", new UTF8Encoding(true));
                    // The old startup script is removed only after the new hooks exist; its bytes
                    // are already in integration for rollback.
                    if (File.Exists(legacy[i])) File.Delete(legacy[i]);
                    // Test hook: failing after profile i leaves earlier profiles' new hooks on
                    // disk, so rollback of partly written targets can be checked.
                    if (i == failAfterProfile) throw new Exception("Injected target rollback test.");
                    Report("Installing", i + 3, steps, "3ds Max integration");
                }
                if (failForTest) throw new Exception("Injected installer rollback test.");
                // Profiles from earlier receipts stay listed, so Uninstall and later updates also
                // reach profiles not chosen this time.
                string[] allProfiles = ReceiptProfiles(receipt).Concat(profiles).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                // Written after all hooks, so a failure earlier leaves the old receipt bytes,
                // which rollback also restores.
                Write(Path.Combine(home, "installation.json"), new {
                    version = Version, edition = Edition, home, profile = mainProfile, profiles = allProfiles, targets = MergeTargets(receipt, targets),
                    integration_files = allProfiles.SelectMany(Hooks).ToArray(), integration_backup = backups, legacy_backup = legacyBackup,
                    legacy_state_migrated = legacyState != null, multi_target = true, max_year = targets[0].year });
                Directory.CreateDirectory(Path.Combine(home, "assets"));
                if (register) {
                    string uninstaller = Path.Combine(home, "Uninstall_PelraRix.exe");
                    // The running executable becomes the uninstaller; registered is set before the
                    // registry writes so that a failure during them still triggers the registry
                    // restore.
                    File.Copy(Assembly.GetExecutingAssembly().Location, uninstaller, true);
                    registered = true;
                    using (var key = Registry.CurrentUser.CreateSubKey(uninstallKey)) {
                        key.SetValue("DisplayName", Title);
                        key.SetValue("DisplayVersion", Version);
                        key.SetValue("InstallLocation", home);
                        key.SetValue("Publisher", "PelraRix");
                        // Matches Main's "/uninstall <home>" switch, with both paths quoted.
                        key.SetValue("UninstallString", "\"" + uninstaller + "\" /uninstall \"" + home + "\"");
                        key.SetValue("NoModify", 1);
                        key.SetValue("NoRepair", 1);
                    }
                }
            } catch (Exception failure) {
                // A failing progress callback must not stop the restore that follows.
                try { Report("RollingBack", 0, 0); } catch { }
                foreach (var pair in integration) {
                    if (pair.Value != null) File.WriteAllBytes(pair.Key, pair.Value);
                    else if (File.Exists(pair.Key)) File.Delete(pair.Key);
                }
                foreach (var pair in originals) {
                    if (pair.Value != null) File.WriteAllBytes(pair.Key, pair.Value);
                    else if (File.Exists(pair.Key)) File.Delete(pair.Key);
                }
                // The new app is deleted only if this run moved it in, and only while it lies
                // under home.
                if (appMoved && Directory.Exists(app) && Child(app, home)) Directory.Delete(app, true);
                // The old app comes back only when the app path is now free.
                if (appBackup != null && Directory.Exists(appBackup) && !Directory.Exists(app)) Directory.Move(appBackup, app);
                try {
                    if (registered) {
                        // A key this run created is removed whole; an existing key loses values
                        // added this run and gets every saved value back with its original kind.
                        if (!keyExisted) Registry.CurrentUser.DeleteSubKeyTree(uninstallKey, false);
                        else using (var key = Registry.CurrentUser.CreateSubKey(uninstallKey)) {
                            foreach (string name in key.GetValueNames()) if (!registryValues.ContainsKey(name)) key.DeleteValue(name, false);
                            foreach (var pair in registryValues) key.SetValue(pair.Key, pair.Value.Item1, pair.Value.Item2);
                        }
                    }
                } catch (Exception restore) {
                    // The original failure and the registry error are both kept, since the files
                    // were restored but the registry was not.
                    throw new AggregateException("Files restored, but uninstall registration could not be restored.", failure, restore);
                }
                // Rethrows the original exception so callers see the real cause.
                throw;
            }
        } finally {
            // Runs on success and failure, deleting staging only while it is under home.
            if (Directory.Exists(staging) && Child(staging, home)) Directory.Delete(staging, true);
        }
        // Reached only when the install succeeded; rollback leaves the last stage as RollingBack.
        Report("Complete", 1, 1);
    }

    /// <summary>
    /// Fills the flags in place and returns the same object. The compatibility key runs down a
    /// chain: a tested year gives "tested", supported gives "not_verified", 2027 or later gives
    /// "requires_python313", and older unsupported years such as 2024 give "requires_qt6".
    /// </summary>
    static MaxTarget TargetMetadata(MaxTarget target) {
        target.supported = SupportedYears.Contains(target.year);
        target.tested = TestedYears.Contains(target.year);
        target.compatibility = target.tested ? "tested" : target.supported ? "not_verified" : target.year >= 2027 ? "requires_python313" : "requires_qt6";
        // Installed means at least one profile's startup hook exists and references the bootstrap
        // file.
        target.installed = target.profiles.Any(p => File.Exists(Hooks(p)[0]) && File.ReadAllText(Hooks(p)[0]).Contains("pelrarix_bootstrap.py"));
        return target;
    }
    /// <summary>
    /// Rebuilds targets from the receipt, skipping entries without year, root and profiles; flags
    /// come from TargetMetadata and the current disk, not from stored values.
    /// </summary>
    static MaxTarget[] ReceiptTargets(Dictionary<string, object> receipt) {
        var targets = new List<MaxTarget>();
        object value;
        if (!receipt.TryGetValue("targets", out value)) return targets.ToArray();
        var items = value as System.Collections.IEnumerable;
        if (items == null || value is string) return targets.ToArray();
        foreach (object item in items) {
            var entry = item as Dictionary<string, object>;
            object year, root, profiles;
            if (entry != null && entry.TryGetValue("year", out year) && entry.TryGetValue("root", out root) && entry.TryGetValue("profiles", out profiles))
                targets.Add(TargetMetadata(new MaxTarget { year = Convert.ToInt32(year), root = Full((string)root), profiles = StringsFrom(profiles).Select(Full).ToArray() }));
        }
        return targets.ToArray();
    }
    /// <summary>
    /// Keyed by normalized root, so a selected target replaces the receipt's entry for the same
    /// root but inherits its profiles: receipt R with [A] plus selected R with [B] gives R with [A,
    /// B]. Sorted newest year first, then by root.
    /// </summary>
    static MaxTarget[] MergeTargets(Dictionary<string, object> prior, MaxTarget[] selected) {
        var merged = new Dictionary<string, MaxTarget>(StringComparer.OrdinalIgnoreCase);
        foreach (var target in ReceiptTargets(prior).Concat(selected)) {
            string root = Full(target.root);
            MaxTarget existing;
            if (merged.TryGetValue(root, out existing)) target.profiles = existing.profiles.Concat(target.profiles).Select(Full).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            merged[root] = TargetMetadata(target);
        }
        return merged.Values.OrderByDescending(t => t.year).ThenBy(t => t.root).ToArray();
    }
    /// <summary>
    /// The status is written whole to a side file and then swapped in, so a process polling the
    /// status path does not read a half-written document.
    /// </summary>
    static void WriteAtomic(string path, object value) {
        string temp = path + ".tmp";
        Write(temp, value);
        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
    }
    /// <summary>
    /// Runs a background update described by a request file and reports through a status file;
    /// returns 0 on success and 1 on any failure.
    /// </summary>
    static int ApplyUpdate(string requestPath, string statusPath) {
        string id = "", home = "";
        try {
            var request = Read(requestPath);
            id = Convert.ToString(request["request_id"]);
            home = Full((string)request["home"]);
            // Accepts only schema 1, a 32-character lowercase hex id, and a version equal to this
            // installer's.
            if (Convert.ToInt32(request["schema"]) != 1 || !Regex.IsMatch(id, "^[a-f0-9]{32}$") || (string)request["version"] != Version) throw new Exception("Invalid update request.");
            string cache = Path.Combine(home, "update_cache");
            if (!Child(requestPath, cache) || !Child(statusPath, cache) || !File.Exists(Path.Combine(home, "app", "pelrarix_bootstrap.py"))) throw new Exception("Update paths do not match this installation.");
            var receipt = Read(Path.Combine(home, "installation.json"));
            // The receipt must describe this same home and must not be marked uninstalled.
            if (!receipt.ContainsKey("home") || Full((string)receipt["home"]) != home || receipt.ContainsKey("uninstalled")) throw new Exception("Installation receipt does not match this library.");
            // Targets whose Max executable has disappeared are skipped instead of failing the
            // whole update.
            var targets = ReceiptTargets(receipt).Where(t => File.Exists(Path.Combine(t.root, "3dsmax.exe"))).ToArray();
            if (targets.Length == 0) throw new Exception("No installed Max targets are available.");
            // Every progress report overwrites the status file with ok true and the current stage
            // and counters.
            Progress = p => WriteAtomic(statusPath, new { schema = 1, request_id = id, version = Version, stage = p.stage, done = p.done, total = p.total, detail = p.detail, ok = true });
            InstallSelected(home, targets, true);
            return 0;
        } catch (Exception e) {
            // A failure status is written only when home and a valid id were read and the status
            // path is in the cache folder; otherwise only the exit code reports the failure.
            if (home != "" && Regex.IsMatch(id, "^[a-f0-9]{32}$") && Child(statusPath, Path.Combine(home, "update_cache"))) {
                try { WriteAtomic(statusPath, new { schema = 1, request_id = id, version = Version, stage = "Failed", done = 0, total = 0, error = e.Message, ok = false }); } catch { }
            }
            return 1;
        } finally { Progress = null; }
    }
    /// <summary>
    /// Recursive copy that overwrites files already present and keeps extra files in the target.
    /// </summary>
    static void CopyDirectory(string from, string to) {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
        foreach (string folder in Directory.GetDirectories(from)) CopyDirectory(folder, Path.Combine(to, Path.GetFileName(folder)));
    }
    /// <summary>
    /// Removes hooks and the app folder but keeps assets, settings, user files and the state file;
    /// the receipt stays, marked uninstalled, which later makes ApplyUpdate refuse the folder.
    /// </summary>
    static void Uninstall(string destination, bool register) {
        string home = Full(destination);
        SafeHome(home);
        var receipt = Read(Path.Combine(home, "installation.json"));
        if (!receipt.ContainsKey("home") || Full((string)receipt["home"]) != home) throw new Exception("Installation receipt does not match this folder.");
        // A hook is deleted only if it contains this home's bootstrap path, so hooks pointing at
        // another library folder stay.
        foreach (string hook in ReceiptProfiles(receipt).SelectMany(Hooks))
            if (File.Exists(hook) && File.ReadAllText(hook).Contains(Bootstrap(home))) File.Delete(hook);
        string app = Path.Combine(home, "app");
        // The app folder is removed only when it holds the bootstrap, the same ownership test
        // install uses.
        if (Directory.Exists(app) && Child(app, home) && File.Exists(Path.Combine(app, "pelrarix_bootstrap.py"))) Directory.Delete(app, true);
        receipt["uninstalled"] = true;
        Write(Path.Combine(home, "installation.json"), receipt);
        if (register) Registry.CurrentUser.DeleteSubKeyTree("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\PelraRixLibrary-" + Edition, false);
    }
    /// <summary>
    /// Derives the release year from the executable's major version: major 27 gives 27 + 1998 =
    /// 2025. Returns 0 for a missing file, another product name, a year outside 2010 to 2099, or
    /// any exception.
    /// </summary>
    static int MaxYear(string root) {
        try {
            string exe = Path.Combine(root, "3dsmax.exe");
            if (!File.Exists(exe)) return 0;
            var info = FileVersionInfo.GetVersionInfo(exe);
            if (!(info.ProductName ?? "").Contains("3ds Max")) return 0;
            int year = info.FileMajorPart + 1998;
            return year >= 2010 && year <= 2099 ? year : 0;
        } catch { return 0; }
    }
    /// <summary>
    /// Uses the app data override variable when it expands to a rooted path with no "%" left.
    /// Otherwise it returns existing per-language profile folders for the year; failing that,
    /// folders for languages installed with Max, or ENU, even though those folders do not exist
    /// yet.
    /// </summary>
    static string[] ResolveProfiles(int year, string maxRoot) {
        string custom = Environment.GetEnvironmentVariable("ADSK_3DSMAX_APPDATA_DIR");
        if (!string.IsNullOrWhiteSpace(custom)) {
            custom = Environment.ExpandEnvironmentVariables(custom);
            if (Path.IsPathRooted(custom) && !custom.Contains("%")) return new[] { Full(custom) };
        }
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Autodesk", "3dsMax", year + " - 64bit");
        string[] languages = { "ENU", "DEU", "FRA", "JPN", "KOR", "CHS", "PTB" };
        string[] existing = languages.Select(l => Path.Combine(root, l)).Where(Directory.Exists).ToArray();
        if (existing.Length > 0) return existing;
        // Language folders in the Max install are checked in lower case: a root with only "deu"
        // gives the DEU profile path alone.
        string[] installed = languages.Where(l => Directory.Exists(Path.Combine(maxRoot, l.ToLowerInvariant()))).ToArray();
        return (installed.Length > 0 ? installed : new[] { "ENU" }).Select(l => Path.Combine(root, l)).ToArray();
    }
    /// <summary>
    /// Gathers Max installs from several sources, all fed through consider; the first find of a
    /// root wins, and errors from one source or candidate are swallowed so the others still run.
    /// </summary>
    static MaxTarget[] DetectTargets() {
        var found = new Dictionary<string, MaxTarget>(StringComparer.OrdinalIgnoreCase);
        Action<string> consider = path => {
            try {
                if (string.IsNullOrWhiteSpace(path)) return;
                // Quotes are stripped and variables expanded; a path to the executable itself is
                // cut back to its folder.
                path = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
                if (string.Equals(Path.GetFileName(path), "3dsmax.exe", StringComparison.OrdinalIgnoreCase)) path = Path.GetDirectoryName(path);
                int year = MaxYear(path);
                if (year == 0) return;
                string root = Full(path);
                if (found.ContainsKey(root)) return;
                found[root] = TargetMetadata(new MaxTarget { year = year, root = root, profiles = ResolveProfiles(year, root) });
            } catch { }
        };
        // Variables named like ADSK_3DSMAX_x64_2025 in the process, user and machine scopes hold
        // install folders.
        foreach (var scope in new[] { EnvironmentVariableTarget.Process, EnvironmentVariableTarget.User, EnvironmentVariableTarget.Machine }) {
            try {
                foreach (System.Collections.DictionaryEntry variable in Environment.GetEnvironmentVariables(scope))
                    if (Regex.IsMatch((string)variable.Key, @"^ADSK_3DSMAX_x64_\d{4}$", RegexOptions.IgnoreCase)) consider(variable.Value as string);
            } catch { }
        }
        // Both hives in both registry views, so installs recorded by 32-bit or 64-bit writers are
        // found.
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser }) {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 }) {
                try {
                    using (var baseKey = RegistryKey.OpenBaseKey(hive, view)) {
                        using (var maxKey = baseKey.OpenSubKey("SOFTWARE\\Autodesk\\3dsMax")) {
                            if (maxKey != null)
                                foreach (string name in maxKey.GetSubKeyNames())
                                    using (var release = maxKey.OpenSubKey(name)) {
                                        if (release != null) { consider(release.GetValue("Installdir") as string); consider(release.GetValue("InstallDir") as string); }
                                    }
                        }
                        using (var uninstall = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall")) {
                            if (uninstall != null)
                                foreach (string name in uninstall.GetSubKeyNames()) {
                                    try {
                                        using (var entry = uninstall.OpenSubKey(name)) {
                                            if (entry == null) continue;
                                            // Only uninstall entries whose display name starts
                                            // with the product name and a year are used; each
                                            // gives its install location, a "3ds Max <year>"
                                            // subfolder of it, and the executable named in
                                            // DisplayIcon.
                                            var product = Regex.Match(entry.GetValue("DisplayName", "") as string ?? "", @"^Autodesk 3ds Max (20\d\d)(?:\s|$)");
                                            if (!product.Success) continue;
                                            string location = entry.GetValue("InstallLocation") as string;
                                            consider(location);
                                            if (!string.IsNullOrWhiteSpace(location)) consider(Path.Combine(location, "3ds Max " + product.Groups[1].Value));
                                            // Pulls the exe path out of an icon value:
                                            // "\"C:\X\3dsmax.exe\",0" gives C:\X\3dsmax.exe.
                                            var icon = Regex.Match(entry.GetValue("DisplayIcon", "") as string ?? "", "^\"?(.+?\\.exe)\"?(?:,-?\\d+)?$", RegexOptions.IgnoreCase);
                                            if (icon.Success) consider(icon.Groups[1].Value);
                                        }
                                    } catch { }
                                }
                        }
                    }
                } catch { }
            }
        }
        foreach (var process in Process.GetProcessesByName("3dsmax"))
            using (process) { try { consider(process.MainModule.FileName); } catch { } }
        foreach (string programFiles in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }) {
            try {
                string autodesk = Path.Combine(programFiles, "Autodesk");
                if (Directory.Exists(autodesk)) foreach (string folder in Directory.GetDirectories(autodesk, "3ds Max *")) consider(folder);
            } catch { }
        }
        // Newest year first; the dialog's default choice of the first supported target relies on
        // this order.
        return found.Values.OrderByDescending(t => t.year).ThenBy(t => t.root).ToArray();
    }
    /// <summary>
    /// Prefers the registered install folder if it still holds the bootstrap; otherwise a folder
    /// under Documents named for the edition.
    /// </summary>
    static string DetectHome() {
        using (var key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\PelraRixLibrary-" + Edition)) {
            if (key != null) {
                string location = key.GetValue("InstallLocation", "") as string;
                if (!string.IsNullOrEmpty(location) && File.Exists(Path.Combine(location, "app", "pelrarix_bootstrap.py"))) return location;
            }
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Edition == "pelrarix" ? "PelraRix_Library" : "PelraRix_Library_Local");
    }
    /// <summary>
    /// Runs the installer end to end inside a new folder with registration off, then writes result
    /// JSON files and throws if any check failed. The home name mixes Cyrillic and Chinese
    /// characters to exercise non-ASCII paths.
    /// </summary>
    static void SelfTest(string target) {
        var progressEvents = new List<InstallProgress>();
        Progress = p => progressEvents.Add(p);
        string root = Full(target);
        if (Directory.Exists(root)) throw new Exception("Self-test requires a new folder.");
        string home = Path.Combine(root, "Библиотека 测试");
        string profile = Path.Combine(root, "profile");
        string legacyStartup = LegacyStartup(profile);
        string legacyMacro = Hooks(profile)[2];
        Directory.CreateDirectory(Path.GetDirectoryName(legacyStartup));
        Directory.CreateDirectory(Path.GetDirectoryName(legacyMacro));
        string studio = Path.Combine(root, "SurfaceStudio");
        string legacyScript = "try (python.ExecuteFile @\"" + Path.Combine(studio, "releases", "0.3.0", "bootstrap.py").Replace('\\', '/') + "\") catch ()";
        Write(Path.Combine(studio, "data", "ui.json"), new { parameters = new { size = 777 }, theme = "dark" });
        File.WriteAllText(legacyStartup, legacyScript);
        File.WriteAllText(legacyMacro, "macroScript LanteVanAI_SurfaceStudio category:\"LanteVan AI\" (" + legacyScript + ")");
        bool firstRollback = false;
        // A forced failure on an empty home must leave no app, no settings and no state file, and
        // the old script unchanged.
        try { Install(home, "test-max", profile, false, true); }
        catch {
            firstRollback = !Directory.Exists(Path.Combine(home, "app")) && File.ReadAllText(legacyStartup) == legacyScript
                && !File.Exists(Path.Combine(home, "settings.json")) && !File.Exists(StateFile(profile, false));
        }
        Install(home, "test-max", profile, false);
        string asset = Path.Combine(home, "assets", "keep.txt");
        File.WriteAllText(asset, "USER ASSET");
        var personal = new Dictionary<string, byte[]>();
        // Personal files placed in home must survive later installs and the uninstall byte for
        // byte.
        foreach (string name in new[] { "connections.json", "connected_catalog.json", "direct_links.json", "user_categories.json", "downloaded.json", "personal_library/catalog.json", "personal_library/previews/chair.jpg" }) {
            string file = Path.Combine(home, name.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "PERSONAL CONTENT " + name);
            personal[file] = File.ReadAllBytes(file);
        }
        // Migration moved the old startup script into a backup and replaced the second macro with
        // the new toggle call.
        bool legacyMigrated = !File.Exists(legacyStartup) && File.ReadAllText(legacyMacro).Contains("vtss.toggle()")
            && Directory.GetFiles(Path.Combine(home, "integration_backups"), "LanteVanAI_SurfaceStudio.ms", SearchOption.AllDirectories).Length > 0;
        // The migrated state carries the old size 777 and the old data file still exists; the
        // state is then overwritten with 999 to check that later runs keep it.
        bool stateMigrated = File.ReadAllText(StateFile(profile, false)).Contains("777") && File.Exists(Path.Combine(studio, "data", "ui.json"));
        Write(StateFile(profile, false), new { parameters = new { size = 999 }, theme = "light" });
        var settings = Read(Path.Combine(home, "settings.json"));
        settings["roots"] = new[] { "USER_ROOT" };
        Write(Path.Combine(home, "settings.json"), settings);
        byte[] receiptBytes = File.ReadAllBytes(Path.Combine(home, "installation.json"));
        bool updateRollback = false;
        // A forced failure over an existing install must keep the app and restore the receipt
        // bytes exactly.
        try { Install(home, "test-max", profile, false, true); }
        catch {
            updateRollback = File.Exists(Path.Combine(home, "app", "pelrarix_bootstrap.py"))
                && File.ReadAllBytes(Path.Combine(home, "installation.json")).SequenceEqual(receiptBytes) && File.ReadAllText(asset) == "USER ASSET";
        }
        string english = Path.Combine(root, "2025", "ENU");
        string german = Path.Combine(root, "2025", "DEU");
        // Two targets, three profiles: [profile, english, german] after flattening.
        var targets = new[] { new MaxTarget { year = 2026, root = "test-max", profiles = new[] { profile } }, new MaxTarget { year = 2025, root = "test-max-2025", profiles = new[] { english, german } } };
        bool targetRollback = false;
        // Failing after profile index 1 (english) must remove the new english and german hooks and
        // restore the first profile's hooks.
        try { InstallSelected(home, targets, false, false, 1); }
        catch {
            targetRollback = File.ReadAllBytes(Path.Combine(home, "installation.json")).SequenceEqual(receiptBytes)
                && !Hooks(english).Any(File.Exists) && !Hooks(german).Any(File.Exists) && Hooks(profile).All(File.Exists);
        }
        InstallSelected(home, targets, false);
        string[] allProfiles = { profile, english, german };
        bool multiTarget = allProfiles.All(p => Hooks(p).All(File.Exists));
        var receipt = Read(Path.Combine(home, "installation.json"));
        // Pads receipt paths with spaces, checking that ReceiptProfiles trims them into the same
        // three profiles.
        receipt["profile"] = " " + profile + " ";
        receipt["profiles"] = allProfiles.Select(p => " " + p + " ").ToArray();
        receipt["integration_files"] = allProfiles.SelectMany(Hooks).Select(p => " " + p + " ").ToArray();
        Write(Path.Combine(home, "installation.json"), receipt);
        Install(home, "test-max", profile, false);
        bool receiptProfiles = ReceiptProfiles(Read(Path.Combine(home, "installation.json"))).Length == 3 && ReceiptTargets(Read(Path.Combine(home, "installation.json"))).Length == 2;
        var savedTargets = (System.Collections.IEnumerable)Read(Path.Combine(home, "installation.json"))["targets"];
        // Both saved years, 2026 and 2025, are in TestedYears, so every stored target must read as
        // supported, tested and installed.
        bool metadata = savedTargets.Cast<Dictionary<string, object>>().All(t => (bool)t["supported"] && (bool)t["tested"] && (bool)t["installed"] && (string)t["compatibility"] == "tested");
        bool emptyRejected = false;
        // No targets must fail before anything is written.
        try { InstallSelected(home, new MaxTarget[0], false); } catch { emptyRejected = true; }
        bool unsupportedRejected = false;
        // Year 2024 with registration on must be rejected by the year check before any change.
        try { InstallSelected(home, new[] { new MaxTarget { year = 2024, root = "test-max", profiles = new[] { profile } } }, true); } catch { unsupportedRejected = true; }
        bool userDataKept = File.ReadAllText(asset) == "USER ASSET" && File.ReadAllText(Path.Combine(home, "settings.json")).Contains("USER_ROOT");
        bool personalKept = personal.All(p => File.Exists(p.Key) && File.ReadAllBytes(p.Key).SequenceEqual(p.Value));
        bool hooksInstalled = Hooks(profile).All(File.Exists);
        bool editionInstalled = File.Exists(Path.Combine(home, "app", "resources", "edition.json"));
        // Uninstall without registration leaves the registry untouched.
        Uninstall(home, false);
        bool uninstalled = File.Exists(asset) && !allProfiles.SelectMany(Hooks).Any(File.Exists) && !Directory.Exists(Path.Combine(home, "app"));
        bool stateKept = File.ReadAllText(StateFile(profile, false)).Contains("999");
        bool personalKeptAfterUninstall = personal.All(p => File.Exists(p.Key) && File.ReadAllBytes(p.Key).SequenceEqual(p.Value));
        // Progress must include a finished extraction, a rollback and a completion, and never
        // report done above a nonzero total.
        bool progressValid = progressEvents.Any(p => p.stage == "Extracting" && p.total > 0 && p.done == p.total)
            && progressEvents.Any(p => p.stage == "RollingBack") && progressEvents.Any(p => p.stage == "Complete")
            && progressEvents.All(p => p.done >= 0 && p.total >= 0 && (p.total == 0 || p.done <= p.total));
        Write(Path.Combine(root, "progress.json"), new { ok = progressValid, events = progressEvents.Count, stages = progressEvents.Select(p => p.stage).Distinct().ToArray() });
        if (!progressValid) throw new Exception("Progress self-test failed.");
        Write(Path.Combine(root, "target_metadata.json"), new { receipt = metadata, reloaded = ReceiptTargets(Read(Path.Combine(home, "installation.json"))).All(t => t.supported && t.tested && t.compatibility == "tested") });
        if (!metadata) throw new Exception("Target metadata self-test failed.");
        Write(Path.Combine(root, "result.json"), new {
            edition = Edition, hooks = hooksInstalled, edition_file = editionInstalled, legacy_migrated = legacyMigrated, state_migrated = stateMigrated, state_kept = stateKept,
            first_rollback = firstRollback, update_rollback = updateRollback, user_data_kept = userDataKept, uninstalled, multi_target = multiTarget, target_rollback = targetRollback,
            receipt_profiles = receiptProfiles, empty_rejected = emptyRejected, unsupported_rejected = unsupportedRejected, personal_kept = personalKept, personal_kept_after_uninstall = personalKeptAfterUninstall });
        if (!userDataKept || !hooksInstalled || !editionInstalled || !uninstalled || !legacyMigrated || !firstRollback || !updateRollback || !stateMigrated || !stateKept
            || !multiTarget || !targetRollback || !receiptProfiles || !emptyRejected || !unsupportedRejected || !personalKept || !personalKeptAfterUninstall)
            throw new Exception("Self-test failed.");
    }

    /// <summary>
    /// WinForms and the folder browser dialog need a single-threaded apartment.
    /// </summary>
    [STAThread]
    static int Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Edition and strings are read from the payload before any switch runs, so every mode uses
        // the same title and translations.
        using (var payload = Payload())
        using (var reader = new StreamReader(payload.GetEntry("app/resources/edition.json").Open()))
            Edition = (string)Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd())["edition"];
        Title = Edition == "pelrarix" ? "LanteVan AI · Library + Tiles" : "PelraRix Library Local";
        using (var payload = Payload())
        using (var reader = new StreamReader(payload.GetEntry("app/resources/setup_strings.json").Open()))
            Strings = Json.Deserialize<Dictionary<string, string[]>>(reader.ReadToEnd());
        if (args.Length == 2 && args[0] == "/detect") { Write(args[1], DetectTargets()); return 0; }
        if (args.Length == 3 && args[0] == "/apply-update") return ApplyUpdate(args[1], args[2]);
        // /install-versions <home> <years>, for example "2025,2026": every requested year must be
        // detected and supported, or nothing is installed; errors go to a text file in the temp
        // folder.
        if (args.Length == 3 && args[0] == "/install-versions") {
            try {
                int[] years = args[2].Split(',').Select(int.Parse).Distinct().ToArray();
                MaxTarget[] targets = DetectTargets().Where(t => years.Contains(t.year) && t.supported).ToArray();
                if (years.Any(y => !targets.Any(t => t.year == y))) throw new Exception(T("max_error"));
                InstallSelected(args[1], targets, true); return 0;
            } catch (Exception e) { File.WriteAllText(Path.Combine(Path.GetTempPath(), "LanteVan_Setup_error.txt"), e.ToString()); return 1; }
        }
        // /selftest <new folder>: a failure is written to failure.txt in that folder.
        if (args.Length == 2 && args[0] == "/selftest") {
            try { SelfTest(args[1]); return 0; }
            catch (Exception e) { Directory.CreateDirectory(args[1]); File.WriteAllText(Path.Combine(args[1], "failure.txt"), e.ToString()); return 1; }
        }
        // /install <home> <max root> <profile>: single-profile registered install.
        if (args.Length == 4 && args[0] == "/install") {
            try { Install(args[1], args[2], args[3], true); return 0; }
            catch (Exception e) { File.WriteAllText(Path.Combine(Path.GetTempPath(), "LanteVan_Setup_error.txt"), e.ToString()); return 1; }
        }
        // /uninstall <home>, the command written to the uninstall registry entry; it asks for
        // confirmation first.
        if (args.Length == 2 && args[0] == "/uninstall") {
            if (MessageBox.Show("Remove " + Title + "? Your assets and settings will be kept.", Title, MessageBoxButtons.OKCancel) != DialogResult.OK) return 0;
            try { Uninstall(args[1], true); MessageBox.Show(T("removed"), Title); return 0; }
            catch (Exception e) { MessageBox.Show(e.Message, Title); return 1; }
        }
        var form = new Form {
            Text = Title + " · " + T("setup") + " " + Version, ClientSize = new Size(760, 660), StartPosition=FormStartPosition.CenterScreen, Font=new Font("Segoe UI",10f),
            BackColor=Color.FromArgb(248,249,250), ForeColor=Color.FromArgb(29,32,36), FormBorderStyle=FormBorderStyle.FixedDialog, MaximizeBox=false
        };
        var layout = new TableLayoutPanel{Dock=DockStyle.Fill, Padding=new Padding(24), ColumnCount=2, RowCount=10}; form.Controls.Add(layout);
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,166));
        // Fixed row heights, with -1 marking the one row that takes the remaining space, which is
        // the Max version list.
        foreach(float h in new float[]{50,38,28,36,42,-1,76,40,44,12}) layout.RowStyles.Add(h<0 ? new RowStyle(SizeType.Percent,100) : new RowStyle(SizeType.Absolute,h));
        var title = new Label{Text="LanteVan AI", AutoSize=true, Font=new Font("Segoe UI",22f,FontStyle.Bold)}; layout.Controls.Add(title,0,0);
        // Item order matches LanguageCodes, so the index can be stored in Language directly.
        var languages = new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList, Dock=DockStyle.Fill}; languages.Items.AddRange(new object[]{"English","Русский","Українська","中文","Español","Deutsch","Français","Português"}); languages.SelectedIndex=Language; layout.Controls.Add(languages,1,0);
        // Each action re-applies one translated text; all run when the language changes.
        var localize = new List<Action>();
        var description = new Label{Text=T("description"), Dock=DockStyle.Fill, ForeColor=Color.FromArgb(86,94,104)}; layout.Controls.Add(description,0,1); layout.SetColumnSpan(description,2); localize.Add(()=>description.Text=T("description"));
        var libraryLabel = new Label{Text=T("library"), Dock=DockStyle.Fill}; layout.Controls.Add(libraryLabel,0,2); layout.SetColumnSpan(libraryLabel,2); localize.Add(()=>libraryLabel.Text=T("library"));
        var destination = new TextBox{Name="LibraryFolder", Dock=DockStyle.Fill, Text=DetectHome()}; layout.Controls.Add(destination,0,3);
        var browse = new Button{Text=T("browse"), Dock=DockStyle.Fill}; layout.Controls.Add(browse,1,3); localize.Add(()=>browse.Text=T("browse"));
        browse.Click += delegate { using (var d = new FolderBrowserDialog{SelectedPath=destination.Text}) if(d.ShowDialog(form)==DialogResult.OK) destination.Text=d.SelectedPath; };
        var versionsLabel = new Label{Text=T("versions"), Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleLeft, Font=new Font(form.Font,FontStyle.Bold)}; layout.Controls.Add(versionsLabel,0,4); localize.Add(()=>versionsLabel.Text=T("versions"));
        var refresh = new Button{Text=T("refresh"), Dock=DockStyle.Fill}; layout.Controls.Add(refresh,1,4); localize.Add(()=>refresh.Text=T("refresh"));
        var list = new Panel{Dock=DockStyle.Fill, AutoScroll=true, BackColor=Color.White, BorderStyle=BorderStyle.FixedSingle}; layout.Controls.Add(list,0,5); layout.SetColumnSpan(list,2);
        var rows = new TableLayoutPanel{Dock=DockStyle.Top, AutoSize=true, ColumnCount=2, Padding=new Padding(12,4,12,4)};
        rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,55)); rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,45)); list.Controls.Add(rows);
        var account = new Label{Text=T("account"), Dock=DockStyle.Fill, Padding=new Padding(0,14,0,0), ForeColor=Color.FromArgb(86,94,104)}; layout.Controls.Add(account,0,6); layout.SetColumnSpan(account,2); localize.Add(()=>account.Text=T("account"));
        var status = new Label{Name="TransferStatus", Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleLeft}; layout.Controls.Add(status,0,7); layout.SetColumnSpan(status,2);
        var install = new Button{Name="Install", Text=T("install"), Dock=DockStyle.Fill, BackColor=Color.FromArgb(181,255,226), FlatStyle=FlatStyle.Flat, Enabled=false}; install.FlatAppearance.BorderSize=0;
        layout.Controls.Add(install,0,8); layout.SetColumnSpan(install,2); localize.Add(()=>install.Text=T("install"));
        var progress = new ProgressBar { Style = ProgressBarStyle.Blocks, Maximum=1000, Dock=DockStyle.Fill, Visible=false }; layout.Controls.Add(progress,0,9); layout.SetColumnSpan(progress,2);
        ToolTip tip = new ToolTip();
        var choices = new List<CheckBox>(); var rowLabels = new List<Label>();
        MaxTarget[] detected = new MaxTarget[0];
        // Install is enabled only while at least one enabled (supported) checkbox is checked.
        Action updateSelection = () => install.Enabled = choices.Any(c => c.Enabled && c.Checked);
        // Each row label keeps its string key in Tag, such as a compatibility value or "no_max",
        // so it can be translated again later.
        Action translateRows = () => { foreach(var row in rowLabels) row.Text = T((string)row.Tag); };
        localize.Add(translateRows);
        
        // Rebuilds the version list. On a rescan the previously checked roots stay checked; on the
        // first scan installed targets are checked, or, if none is installed, the first supported
        // one, which is the newest year.
        Action scan = delegate {
            string[] previous = choices.Where(c=>c.Checked).Select(c=>((MaxTarget)c.Tag).root).ToArray();
            // The first scan starts with no detected targets, so only later scans restore earlier
            // choices.
            bool restore=detected.Length>0;
            detected = DetectTargets();
            rows.SuspendLayout();
            // Old row controls are disposed, not only removed, so repeated refreshes do not leak
            // window handles.
            foreach (Control child in rows.Controls.Cast<Control>().ToArray()) child.Dispose();
            rows.Controls.Clear(); rows.RowStyles.Clear(); rows.RowCount = 0; choices.Clear(); rowLabels.Clear();
            bool anyInstalled = detected.Any(t => t.supported && t.installed); var first = detected.FirstOrDefault(t => t.supported);
            foreach (var target in detected) {
                rows.RowCount++; rows.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); int rowIndex = rows.RowCount - 1;
                var checkbox = new CheckBox { Name="Max"+target.year, Text="3ds Max "+target.year, Dock=DockStyle.Fill, Enabled=target.supported, Tag=target,
                    Checked = target.supported && (restore ? previous.Contains(target.root) : anyInstalled ? target.installed : target == first) };
                checkbox.CheckedChanged += delegate { updateSelection(); }; choices.Add(checkbox);
                rows.Controls.Add(checkbox, 0, rowIndex);
                tip.SetToolTip(checkbox, target.root);
                var compatibility = new Label{Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleRight, ForeColor=Color.FromArgb(105,113,121), Tag=target.compatibility};
                rowLabels.Add(compatibility); rows.Controls.Add(compatibility,1,rowIndex); tip.SetToolTip(compatibility, target.root + (target.installed ? "\n" + T("already_installed") : ""));
            }
            // With no Max found, one spanning label shows the "no_max" text.
            if (detected.Length == 0) {
                rows.RowCount = 1; var none = new Label{Dock=DockStyle.Fill, Height=70, Tag="no_max"}; rowLabels.Add(none);
                rows.Controls.Add(none,0,0); rows.SetColumnSpan(none,2);
            }
            translateRows();
            rows.ResumeLayout(); updateSelection();
        };
        refresh.Click += delegate { scan(); }; scan();
        languages.SelectedIndexChanged += delegate { Language=languages.SelectedIndex; form.Text=Title+" · "+T("setup")+" "+Version; foreach(var a in localize) a(); };
        // Destination and targets are read on the UI thread before the install moves to a worker
        // thread; the form cannot be closed while it runs.
        install.Click += async delegate {
            string dest = destination.Text; var targets = choices.Where(c => c.Enabled && c.Checked).Select(c => (MaxTarget)c.Tag).ToArray();
            layout.Enabled = false; form.ControlBox = false; install.Text = T("installing");
            progress.Visible = true; string stage = ""; DateTime started = DateTime.UtcNow; long initial = 0;
            Progress = delegate(InstallProgress p) {
                // Progress comes from the worker thread, so updates are posted to the UI thread
                // with BeginInvoke.
                form.BeginInvoke((Action)delegate {
                    if (stage != p.stage) {
                        // A new stage resets the speed baseline, so the time estimate uses only
                        // bytes from the current stage.
                        stage = p.stage; started = DateTime.UtcNow; initial = p.done;
                    }
                    progress.Style = p.total > 0 ? ProgressBarStyle.Blocks : ProgressBarStyle.Marquee;
                    // Scales to the bar's 0 to 1000 range: 25 of 100 bytes gives 250.
                    if (p.total > 0) progress.Value = Math.Max(0, Math.Min(progress.Maximum, (int)(1000.0 * p.done / p.total)));
                    // Stage names map to keys such as "stage_extracting".
                    status.Text = T("stage_" + p.stage.ToLowerInvariant());
                    if (p.stage == "Extracting" && p.total > 0) {
                        status.Text += " · " + (p.done / 1048576.0).ToString("F1") + " / " + (p.total / 1048576.0).ToString("F1") + " MiB";
                        double seconds = (DateTime.UtcNow - started).TotalSeconds;
                        double speed = seconds > 0 ? (p.done - initial) / seconds : 0;
                        // Remaining bytes over measured speed: 40 MiB left at 10 MiB/s shows 4
                        // seconds; shown only after one second and while bytes remain.
                        if (seconds >= 1 && speed > 0 && p.done < p.total) status.Text += " · " + string.Format(T("eta_seconds"), Math.Ceiling((p.total - p.done) / speed));
                    }
                });
            };
            // On success the form closes; on failure the controls come back and the button state
            // is recomputed from the checkboxes.
            try { await Task.Run(delegate { InstallSelected(dest, targets, true); }); MessageBox.Show(form, T("done"), Title); form.Close(); }
            catch (Exception ex) { MessageBox.Show(form, ex.Message, Title); layout.Enabled = true; form.ControlBox = true; install.Text = T("install"); progress.Visible = false; updateSelection(); }
            finally { Progress = null; }
        };
        Application.Run(form); return 0;
    }
}
