/*
 * Runs a tray-resident kiosk launcher: with --install it adds a per-user Run entry and starts
 * itself, with --uninstall it removes that entry, and otherwise a named mutex admits one instance,
 * which runs PlayerApplicationContext. The context tracks one browser process in browserProcess,
 * opened full-screen on a fixed URL, and starts, restarts or stops it from tray menu actions.
 * StopBrowser and BrowserExited each claim that field atomically, so only one of them disposes a
 * given process. While running, the context asks Windows to keep the system and display awake and
 * drops that request on exit.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SydaRen.Player;

internal static class Program {
    /// <summary>
    /// Per-user autostart key; Install writes and Uninstall deletes the MibeRel value under it.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    [STAThread]
    private static void Main(string[] args) {
        if (args.Contains("--install")) { Install(); return; }
        if (args.Contains("--uninstall")) { Uninstall(); return; }
        // With initiallyOwned true, created is false when another process already holds the name;
        // the using keeps the mutex held until Application.Run returns.
        using var mutex = new Mutex(true, "MibeRel.Singleton", out var created);
        if (!created) { MessageBox.Show("SydaRen Player is already running. Use its notification-area icon to control or exit it.", "SydaRen Player", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        ApplicationConfiguration.Initialize();
        Application.Run(new PlayerApplicationContext());
    }

    private static void Install() {
        var executable = Environment.ProcessPath ?? throw new InvalidOperationException("Executable path unavailable.");
        // The path is quoted so a folder with spaces stays one command; CreateSubKey also opens
        // the key if it already exists.
        Registry.CurrentUser.CreateSubKey(RunKey)?.SetValue("MibeRel", $"\"{executable}\"");
        // Starts an instance now, since the Run entry only takes effect at the next sign-in.
        Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true });
    }

    private static void Uninstall() {
        // Passing false makes a missing value a no-op instead of an exception.
        Registry.CurrentUser.OpenSubKey(RunKey, true)?.DeleteValue("MibeRel", false);
    }
}

internal sealed class PlayerApplicationContext : ApplicationContext {
    private const string PlayerUrl = "https://display.example/player/pair";
    private readonly NotifyIcon trayIcon;
    private Process? browserProcess;
    private bool exiting;
    /// <summary>
    /// Flags for SetThreadExecutionState; EsContinuous keeps the requested state in force until the
    /// next call.
    /// </summary>
    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;
    private const uint EsDisplayRequired = 0x00000002;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint SetThreadExecutionState(uint executionState);

    public PlayerApplicationContext() {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Start / show player", null, (_, _) => StartPlayer());
        menu.Items.Add("Restart player", null, (_, _) => RestartPlayer());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit SydaRen", null, (_, _) => ExitPlayer());

        trayIcon = new NotifyIcon {
            Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? string.Empty) ?? SystemIcons.Application,
            Text = "SydaRen Player — right-click for controls",
            ContextMenuStrip = menu,
            Visible = true
        };
        trayIcon.DoubleClick += (_, _) => StartPlayer();
        trayIcon.ShowBalloonTip(5000, "SydaRen Player", "Running in the notification area. Right-click this icon to restart or exit.", ToolTipIcon.Info);
        // Holds off sleep and display blanking while the context runs; ExitPlayer passes
        // EsContinuous alone to release both.
        SetThreadExecutionState(EsContinuous | EsSystemRequired | EsDisplayRequired);
        StartPlayer();
    }

    private void StartPlayer() {
        // A live tracked browser makes this a no-op, so a double-click or the menu item never
        // opens a second one.
        if (browserProcess is { HasExited: false }) return;
        var browser = FindBrowser();
        if (browser is null) { MessageBox.Show("Microsoft Edge or Google Chrome is required.", "SydaRen Player", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
        try {
            // With shell execute, Process.Start can return null, and then nothing is tracked and
            // no Exited handler is attached.
            browserProcess = Process.Start(new ProcessStartInfo(browser, Arguments(browser)) { UseShellExecute = true });
            if (browserProcess is not null) {
                // Exited is raised only when EnableRaisingEvents is set.
                browserProcess.EnableRaisingEvents = true;
                browserProcess.Exited += BrowserExited;
            }
        } catch (Exception ex) {
            MessageBox.Show($"SydaRen could not start the browser. {ex.Message}", "SydaRen Player", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void BrowserExited(object? sender, EventArgs e) {
        // Only the tracked browser is cleared; one that StopBrowser took, or that a restart replaced, is left alone.
        if (Interlocked.CompareExchange(ref browserProcess, null, sender as Process) != sender) return;
        (sender as Process)?.Dispose();
        if (!exiting) trayIcon.ShowBalloonTip(4000, "SydaRen Player stopped", "The display was closed. Double-click the SydaRen tray icon to start it again.", ToolTipIcon.Info);
    }

    private void RestartPlayer() {
        StopBrowser();
        StartPlayer();
    }

    private void ExitPlayer() {
        // Set before StopBrowser so no stop notice appears on the way out.
        exiting = true;
        StopBrowser();
        trayIcon.Visible = false;
        trayIcon.Dispose();
        SetThreadExecutionState(EsContinuous);
        ExitThread();
    }

    private void StopBrowser() {
        // Taken out of the field first, so the Exited handler, on whichever thread it runs, leaves this browser alone.
        var process = Interlocked.Exchange(ref browserProcess, null);
        if (process is null || process.HasExited) return;
        // Killing the whole tree also ends child processes the browser started; the wait is capped
        // at three seconds, and any failure, such as the process having already exited, is
        // ignored.
        try { process.Kill(entireProcessTree: true); process.WaitForExit(3000); }
        catch { }
        process.Dispose();
    }

    private static string? FindBrowser() {
        var paths = new[] {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Google\Chrome\Application\chrome.exe")
        };
        // Order sets priority: Edge under the x86 Program Files folder, then Chrome under Program
        // Files, then Chrome under x86; null when none exists.
        return paths.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// A path containing Edge gets Edge flags with the URL right after --kiosk; any other browser
    /// gets the URL last. The autoplay flag lets media start without a user gesture.
    /// </summary>
    private static string Arguments(string browser) => browser.Contains("Edge", StringComparison.OrdinalIgnoreCase)
        ? $"--kiosk \"{PlayerUrl}\" --edge-kiosk-type=fullscreen --no-first-run --disable-session-crashed-bubble --autoplay-policy=no-user-gesture-required"
        : $"--kiosk --no-first-run --disable-session-crashed-bubble --autoplay-policy=no-user-gesture-required \"{PlayerUrl}\"";
}
