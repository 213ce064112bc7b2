// Runs the built LanteVan_Setup.exe through stubs/run.sh as its user does, each test in a fresh folder with its own HOME.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Xunit;

public class JobTests : IDisposable
{
    /// <summary>
    /// Goes four parent levels up from the test output directory to the folder that holds
    /// stubs/run.sh, so the tests can find run.sh wherever the build places them.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary folder, and
    /// Dispose removes it afterwards.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("lantevan-").FullName;
    string Profile => Path.Combine(dir, "profile");
    string Library => Path.Combine(dir, "Library");
    /// <summary>
    /// This is where Mono's file-based registry keeps the current user's uninstall key under the
    /// redirected HOME, so the test can check the Windows registration as a plain XML file.
    /// </summary>
    string Registration => Path.Combine(dir, "home", ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "pelrarixlibrary-pelrarix", "values.xml");
    /// <summary>
    /// The three hook files the setup writes into the profile: one startup script and two macro
    /// files. AssertHooks requires each of them to point at the installed bootstrap.
    /// </summary>
    string[] Hooks => new[] { Path.Combine(Profile, "scripts", "startup", "PelraRixAI_Library.ms"), Path.Combine(Profile, "usermacros", "PelraRixAI_Library.mcr"), Path.Combine(Profile, "usermacros", "LanteVanAI_SurfaceStudio.mcr") };

    public void Dispose() { Directory.Delete(dir, true); }

    /// <summary>
    /// Starts run.sh under bash without waiting for it. HOME, the profile variable and TMPDIR all
    /// point into this test's folder, so installs, registry writes and LanteVan_Setup_error.txt
    /// stay isolated.
    /// </summary>
    Process Start(params string[] args) {
        var info = new ProcessStartInfo("bash") { UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(Root, "stubs", "run.sh"));
        foreach (string arg in args) info.ArgumentList.Add(arg);
        info.Environment["HOME"] = Path.Combine(dir, "home"); info.Environment["ADSK_3DSMAX_APPDATA_DIR"] = Profile; info.Environment["TMPDIR"] = dir;
        // HOME is replaced above, so dotnet would otherwise look for its own home inside the empty
        // test folder.
        info.Environment["DOTNET_CLI_HOME"] = Environment.GetEnvironmentVariable("DOTNET_CLI_HOME") ?? Environment.GetEnvironmentVariable("HOME"); // where run.sh builds, dotnet keeps its own home
        return Process.Start(info);
    }
    static int Exit(Process process) {
        // Waits at most 180000 ms (three minutes). On timeout it kills the whole process tree
        // before failing, so a stuck dialog can't keep the run alive.
        if (!process.WaitForExit(180000)) { process.Kill(true); Assert.Fail("timed out"); }
        return process.ExitCode;
    }
    int Run(params string[] args) { return Exit(Start(args)); }
    /// <summary>
    /// Wrapping xdotool in timeout 60 means a --sync search that never matches ends after 60 s with
    /// empty output. Callers then see "" and their assertion fails instead of hanging.
    /// </summary>
    static string Xdotool(params string[] args) {
        var info = new ProcessStartInfo("timeout") { RedirectStandardOutput = true };
        info.ArgumentList.Add("60"); info.ArgumentList.Add("xdotool"); foreach (string arg in args) info.ArgumentList.Add(arg);
        using (var process = Process.Start(info)) { string output = process.StandardOutput.ReadToEnd().Trim(); process.WaitForExit(); return output; }
    }
    static JsonElement Json(string file) { return JsonDocument.Parse(File.ReadAllText(file)).RootElement; }
    void AssertHooks(string library) {
        Assert.All(Hooks, hook => Assert.Contains(library + "/app/pelrarix_bootstrap.py", File.ReadAllText(hook)));
        Assert.True(File.Exists(Path.Combine(library, "app", "pelrarix_bootstrap.py")));
    }
    /// <summary>
    /// For each expected dialog, waits for a window whose name ends in "Tiles", pauses 1.5 s so it
    /// can take focus, then presses Return to accept it.
    /// </summary>
    void Answer(int dialogs) {
        for (int i = 0; i < dialogs; i++) { Assert.NotEqual("", Xdotool("search", "--sync", "--name", "Tiles$")); Thread.Sleep(1500); Xdotool("key", "Return"); Thread.Sleep(500); }
    }

    [Fact]
    public void WindowShowsVersionsSwitchesLanguageAndInstalls() {
        var setup = Start();
        try {
            // The main window's title must end with the setup version 1.5.4, the same version
            // ApplyUpdateReinstallsIntoReceiptTargets requests.
            string window = Xdotool("search", "--sync", "--name", "Setup 1.5.4$");
            Assert.NotEqual("", window);
            Thread.Sleep(1500);
            Assert.NotEqual("", Xdotool("search", "--name", "^3ds Max 2026$"));
            Assert.NotEqual("", Xdotool("search", "--name", "^3ds Max 2025$"));
            Assert.NotEqual("", Xdotool("search", "--name", "^Tested$"));
            // Clicks at (650, 38) inside the window, then Down and Return pick the next language
            // entry. The checks below then expect a Russian title and no remaining "Install"
            // label.
            Xdotool("mousemove", "--window", window, "650", "38", "click", "1"); Thread.Sleep(1000); Xdotool("key", "Down", "Return"); Thread.Sleep(1000);
            Assert.Contains("Установка", Xdotool("getwindowname", window));
            Assert.Equal("", Xdotool("search", "--name", "^Install$"));
            // Clicks at (380, 600) in the window. The single confirmation dialog that follows is
            // answered by Answer(1).
            Xdotool("mousemove", "--window", window, "380", "600", "click", "1");
            Answer(1);
            Assert.Equal(0, Exit(setup));
        } finally { if (!setup.HasExited) setup.Kill(true); }
        // With no arguments the library goes to PelraRix_Library under the redirected HOME.
        AssertHooks(Path.Combine(dir, "home", "PelraRix_Library"));
    }

    [Fact]
    public void InstallVersionsInstallsBothDetectedYears() {
        Assert.Equal(0, Run("/install-versions", Library, "2025,2026"));
        AssertHooks(Library);
        var targets = Json(Path.Combine(Library, "installation.json")).GetProperty("targets").EnumerateArray();
        // The years were passed as 2025,2026, but the receipt lists them newest first: 2026, then
        // 2025.
        Assert.Equal(new[] { 2026, 2025 }, targets.Select(t => t.GetProperty("year").GetInt32()));
        Assert.Contains(Library, File.ReadAllText(Registration));
    }

    [Fact]
    public void InstallWritesHooksIntoOneProfile() {
        // /install takes the library, the folder with the 2026 executable from stubs/bin, and one
        // profile folder.
        Assert.Equal(0, Run("/install", Library, Path.Combine(Root, "stubs", "bin", "2026"), Profile));
        AssertHooks(Library);
    }

    [Fact]
    public void DetectListsBothStandInYears() {
        Assert.Equal(0, Run("/detect", Path.Combine(dir, "detect.json")));
        var targets = Json(Path.Combine(dir, "detect.json")).EnumerateArray().ToArray();
        // Both years are found under stubs, and each one's first profile is the folder set through
        // ADSK_3DSMAX_APPDATA_DIR.
        Assert.Equal(new[] { 2026, 2025 }, targets.Select(t => t.GetProperty("year").GetInt32()));
        Assert.All(targets, t => {
            Assert.True(t.GetProperty("supported").GetBoolean()); Assert.True(t.GetProperty("tested").GetBoolean());
            Assert.Equal(Profile, t.GetProperty("profiles")[0].GetString());
        });
    }

    /// <summary>
    /// Writes request.json into the library's update_cache with schema 1, a fixed request id, the
    /// library as home and the requested version, and returns its path.
    /// </summary>
    string UpdateRequest(string version) {
        string cache = Path.Combine(Library, "update_cache"), request = Path.Combine(cache, "request.json");
        Directory.CreateDirectory(cache);
        File.WriteAllText(request, JsonSerializer.Serialize(new { schema = 1, request_id = "0123456789abcdef0123456789abcdef", home = Library, version }));
        return request;
    }

    [Fact]
    public void ApplyUpdateReinstallsIntoReceiptTargets() {
        Assert.Equal(0, Run("/install-versions", Library, "2026"));
        // Removes one hook so the test can show that /apply-update rewrites hooks for the targets
        // in the receipt.
        File.Delete(Hooks[0]);
        string status = Path.Combine(Library, "update_cache", "status.json");
        Assert.Equal(0, Run("/apply-update", UpdateRequest("1.5.4"), status));
        Assert.Equal("Complete", Json(status).GetProperty("stage").GetString());
        Assert.True(Json(status).GetProperty("ok").GetBoolean());
        AssertHooks(Library);
    }

    [Fact]
    public void UninstallRemovesHooksAndAppButKeepsUserData() {
        Assert.Equal(0, Run("/install-versions", Library, "2025,2026"));
        // Writing this file works only because /install-versions created the assets folder. Its
        // content must survive the uninstall.
        File.WriteAllText(Path.Combine(Library, "assets", "keep.txt"), "USER ASSET");
        Assert.True(File.Exists(Registration));
        var uninstall = Start("/uninstall", Library);
        // Uninstall shows two dialogs, and each is accepted with Return.
        try { Answer(2); Assert.Equal(0, Exit(uninstall)); } finally { if (!uninstall.HasExited) uninstall.Kill(true); }
        Assert.DoesNotContain(Hooks, File.Exists);
        Assert.False(Directory.Exists(Path.Combine(Library, "app")));
        Assert.Equal("USER ASSET", File.ReadAllText(Path.Combine(Library, "assets", "keep.txt")));
        Assert.True(File.Exists(Path.Combine(Library, "settings.json")));
        Assert.False(File.Exists(Registration));
    }

    [Fact]
    public void SelfTestPasses() {
        string target = Path.Combine(dir, "selftest");
        Assert.Equal(0, Run("/selftest", target));
        // Every result property except "edition" must be true. The property name is passed as the
        // message so a failure names the check.
        Assert.All(Json(Path.Combine(target, "result.json")).EnumerateObject().Where(p => p.Name != "edition"), p => Assert.True(p.Value.GetBoolean(), p.Name));
    }

    // Error paths the jobs rest on
    [Fact]
    public void InstallVersionsRefusesYearNotDetected() {
        // 2024 was not detected, so the job exits with 1 and writes its reason into the error file
        // under TMPDIR.
        Assert.Equal(1, Run("/install-versions", Library, "2024"));
        Assert.Contains("not found or is not supported", File.ReadAllText(Path.Combine(dir, "LanteVan_Setup_error.txt")));
    }

    [Fact]
    public void InstallRefusesDriveRootAsLibrary() {
        // "/" is refused as a library: the exit code is 1, an error file is written, and no hook
        // appears.
        Assert.Equal(1, Run("/install-versions", "/", "2026"));
        Assert.True(File.Exists(Path.Combine(dir, "LanteVan_Setup_error.txt")));
        Assert.DoesNotContain(Hooks, File.Exists);
    }

    [Fact]
    public void ApplyUpdateFailsForAnotherVersion() {
        Assert.Equal(0, Run("/install-versions", Library, "2026"));
        string status = Path.Combine(Library, "update_cache", "status.json");
        // 1.5.3 differs from the 1.5.4 this setup carries, so the update ends with exit code 1 and
        // stage "Failed".
        Assert.Equal(1, Run("/apply-update", UpdateRequest("1.5.3"), status));
        Assert.Equal("Failed", Json(status).GetProperty("stage").GetString());
        Assert.False(Json(status).GetProperty("ok").GetBoolean());
    }
}
