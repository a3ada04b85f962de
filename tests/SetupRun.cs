using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The setup's windows are answered by title, so no two runs may be on the screen at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the built setup as a user does, with a HOME and a working directory of its own, and
// answers its message boxes in turn with xdotool, one key sequence a box.
internal sealed class SetupRun {
    public static readonly string SetupExe = Path.Combine(AppContext.BaseDirectory, "Setup.exe");
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
    public const string Release = "1.0.0-0fb4c36efe81";

    public readonly string Home = Directory.CreateTempSubdirectory("setup-test-").FullName;

    public string Root {
        get { return Path.Combine(Home, ".local", "share", "Eltario", "DesktopApps", "claude-code"); }
    }

    public int Start(string executable, string workingDirectory, string arguments, params string[] answers) {
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + executable + "\" " + arguments);
        info.WorkingDirectory = workingDirectory;
        info.Environment["HOME"] = Home;
        using (Process setup = Process.Start(info)) {
            string answered = null;
            foreach (string keys in answers) {
                answered = Answer(answered, keys);
            }
            if (!setup.WaitForExit(30000)) {
                setup.Kill();
                throw new TimeoutException("The setup did not exit.");
            }
            return setup.ExitCode;
        }
    }

    // OK at the first question, then the error box that Register shows under Mono (no COM).
    public void Install() {
        Start(SetupExe, Home, "", "Return", "Return");
    }

    // The installed Uninstall.exe, started from stubs/ so that it finds the PowerShell stand-in.
    public int Uninstall(string answer) {
        return Start(Path.Combine(Root, Release, "Uninstall.exe"), Stubs, "--uninstall", answer);
    }

    private static string Answer(string answered, string keys) {
        for (int tries = 0; tries < 300; tries++) {
            Thread.Sleep(100);
            foreach (string id in (Xdotool("search --onlyvisible --name \"Eltario Claude Code\"") ?? "").Split('\n')) {
                // A window that can't take the focus yet is tried again at the next look.
                if (id.Length != 0 && id != answered && Xdotool("windowfocus " + id + " key " + keys) != null) {
                    return id;
                }
            }
        }
        throw new TimeoutException("No message box appeared.");
    }

    private static string Xdotool(string arguments) {
        ProcessStartInfo info = new ProcessStartInfo("xdotool", arguments);
        info.RedirectStandardOutput = true;
        using (Process xdotool = Process.Start(info)) {
            string output = xdotool.StandardOutput.ReadToEnd();
            xdotool.WaitForExit();
            return xdotool.ExitCode == 0 ? output : null;
        }
    }
}
