/*
 * Drives the built player and its in-process application context against fake browsers, then
 * checks what was launched. Each test writes shell scripts that log their pid, parent pid and
 * arguments to a shared log and then sleep, and it reads that log back to see each launch. Tests
 * run one at a time because each one resets the process-wide current directory. Dispose kills
 * every logged browser and deletes the test's temporary directory. Install tests run the
 * executable with HOME redirected and read Mono's registry file there to check the Run value.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SydaRen.Player.Tests;

public sealed class PlayerTests : IDisposable {
    private static readonly string Executable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SydaRen.Player.exe");
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own GUID-named directory,
    /// log and registry.
    /// </summary>
    private readonly string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sydaren-" + Guid.NewGuid())).FullName;
    private readonly string log;

    public PlayerTests() {
        log = Path.Combine(directory, "browser.log");
        Environment.CurrentDirectory = directory;
    }

    public void Dispose() {
        // The first field is the script's $$, and the script execs sleep, so that pid is the
        // sleeping browser; ArgumentException means it has already ended.
        foreach (var line in Launches()) try { Process.GetProcessById(int.Parse(line[0])).Kill(); } catch (ArgumentException) { }
        Directory.Delete(directory, true);
    }

    /// <summary>
    /// Writes a recording browser under the name FindBrowser checks and the name Mono runs.
    /// </summary>
    private void AddBrowser(string name) {
        // exec keeps the same pid for sleep, so the logged pid stays killable for 60 seconds.
        var script = $"#!/bin/sh\necho \"$$ $PPID $*\" >> '{log}'\nexec sleep 60\n";
        File.WriteAllText(Path.Combine(directory, name), script);
        // On Unix a backslash is an ordinary filename character, so a name like
        // Google\Chrome\Application\chrome.exe is written once as a single file of that name and
        // again as nested folders; only the nested copy is made executable.
        var runnable = Path.Combine(directory, name.Replace('\\', '/'));
        Directory.CreateDirectory(Path.GetDirectoryName(runnable)!);
        File.WriteAllText(runnable, script);
        Process.Start("chmod", $"+x \"{runnable}\"")!.WaitForExit();
    }

    /// <summary>
    /// Each launch as pid, parent pid and arguments.
    /// </summary>
    private string[][] Launches() => File.Exists(log) ? File.ReadAllLines(log).Select(l => l.Split(' ')).ToArray() : new string[0][];

    private string[][] WaitForLaunches(int count) {
        WaitUntil(() => Launches().Length >= count);
        return Launches();
    }

    private static void WaitUntil(Func<bool> condition) {
        // Gives up silently after about 10 seconds (100 × 100 ms), so a missing launch shows up as
        // a failed assertion or index by the caller.
        for (var i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
    }

    private static bool Alive(string pid) {
        try { return !Process.GetProcessById(int.Parse(pid)).HasExited; } catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// Runs the built player with HOME, and so Mono's HKEY_CURRENT_USER, in the test's directory.
    /// </summary>
    private int RunPlayer(string argument) {
        var info = new ProcessStartInfo(Executable, argument) { UseShellExecute = false };
        info.EnvironmentVariables["HOME"] = directory;
        using var process = Process.Start(info)!;
        process.WaitForExit();
        return process.ExitCode;
    }

    private string? RunValue() {
        var values = Path.Combine(directory, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml");
        // Answers null when the file or the MibeRel value is missing; SingleOrDefault throws if
        // the name appears twice.
        return File.Exists(values) ? XDocument.Load(values).Root!.Elements("value").SingleOrDefault(v => (string)v.Attribute("name") == "MibeRel")?.Value : null;
    }

    /// <summary>
    /// Ends the player that --install started, found as the parent of the browser it launched.
    /// </summary>
    private void EndInstalledPlayer() => Process.GetProcessById(int.Parse(WaitForLaunches(1)[0][1])).Kill();

    [Fact]
    public void StartLaunchesBrowserInKioskModeOnPairingPage() {
        AddBrowser(@"Google\Chrome\Application\chrome.exe");
        using (new PlayerApplicationContext())
            Assert.Equal("--kiosk --no-first-run --disable-session-crashed-bubble --autoplay-policy=no-user-gesture-required https://display.example/player/pair", string.Join(" ", WaitForLaunches(1)[0].Skip(2)));
        AddBrowser(@"Microsoft\Edge\Application\msedge.exe");
        using (new PlayerApplicationContext())
            Assert.Equal("--kiosk https://display.example/player/pair --edge-kiosk-type=fullscreen --no-first-run --disable-session-crashed-bubble --autoplay-policy=no-user-gesture-required", string.Join(" ", WaitForLaunches(2)[1].Skip(2)));
    }

    [Fact]
    public void InstallRegistersAndStartsPlayer() {
        AddBrowser(@"Google\Chrome\Application\chrome.exe");
        Assert.Equal(0, RunPlayer("--install"));
        Assert.Equal($"\"{Executable}\"", RunValue());
        EndInstalledPlayer();
    }

    [Fact]
    public void UninstallRemovesRunValueAndRepeatsHarmlessly() {
        AddBrowser(@"Google\Chrome\Application\chrome.exe");
        RunPlayer("--install");
        EndInstalledPlayer();
        Assert.NotNull(RunValue());
        Assert.Equal(0, RunPlayer("--uninstall"));
        Assert.Null(RunValue());
        Assert.Equal(0, RunPlayer("--uninstall"));
    }

    [Fact]
    public void TrayMenuStartsRestartsAndExits() {
        AddBrowser(@"Google\Chrome\Application\chrome.exe");
        using var context = new PlayerApplicationContext();
        var field = typeof(PlayerApplicationContext).GetField("trayIcon", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var icon = (NotifyIcon)field.GetValue(context)!;
        void Click(string text) => icon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == text).PerformClick();
        var first = WaitForLaunches(1)[0][0];

        // While the first browser runs, Start must not launch another, so after a second the log
        // still holds one line.
        Click("Start / show player");
        Thread.Sleep(1000);
        Assert.Single(Launches());

        // Pumps pending messages before counting balloon tips, so only tips from the restart are
        // counted.
        Application.DoEvents();
        var notices = 0;
        icon.BalloonTipShown += (_, _) => notices++;
        Click("Restart player");
        Assert.False(Alive(first));
        var second = WaitForLaunches(2)[1][0];
        Application.DoEvents();
        Assert.Equal(0, notices);

        // The browser is killed outside the player; once the context clears its tracked process,
        // Start must launch a third.
        Process.GetProcessById(int.Parse(second)).Kill();
        var tracked = typeof(PlayerApplicationContext).GetField("browserProcess", BindingFlags.NonPublic | BindingFlags.Instance)!;
        WaitUntil(() => tracked.GetValue(context) is null);
        Click("Start / show player");
        var third = WaitForLaunches(3)[2][0];

        var exited = false;
        context.ThreadExit += (_, _) => exited = true;
        // Exit must end the browser and raise ThreadExit.
        Click("Exit SydaRen");
        Assert.False(Alive(third));
        Assert.True(exited);
    }
}
