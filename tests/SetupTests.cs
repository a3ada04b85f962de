/*
 * Drives the built setup end to end through SetupRun, each test in a fresh temporary HOME, and
 * checks the folders it leaves under Root. AssertInstalled is the shared check for a complete
 * install, and Folders gives the folder names under Root sorted by name so that tests can compare
 * them as arrays.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class SetupTests {
    private static readonly string[] Payload = {
        "Eltario.App.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll",
        "WebView2Loader.dll", "LICENSE.txt", "NOTICE.txt"
    };

    private static void AssertInstalled(string directory) {
        foreach (string file in Payload) {
            Assert.True(File.Exists(Path.Combine(directory, file)), file);
        }
        Assert.Equal("Eltario Claude Code\nhttps://eltario.com/downloads/claude-code?run=1&client=windows\n",
            File.ReadAllText(Path.Combine(directory, "app.info")));
        // The installed Uninstall.exe must be a byte-for-byte copy of the setup that was run.
        Assert.Equal(File.ReadAllBytes(SetupRun.SetupExe), File.ReadAllBytes(Path.Combine(directory, "Uninstall.exe")));
    }

    private static string[] Folders(string root) {
        // Sorting puts the plain Release folder before any Release-suffixed one, because a prefix
        // sorts first.
        return Directory.GetDirectories(root).Select(Path.GetFileName).OrderBy(name => name).ToArray();
    }

    [Fact]
    public void VerifyPackagePasses() {
        SetupRun run = new SetupRun();
        Assert.Equal(0, run.Start(SetupRun.SetupExe, run.Home, "--verify-package"));
    }

    [Fact]
    public void InstallLaysOutTheVersionedFolder() {
        SetupRun run = new SetupRun();
        run.Install();
        AssertInstalled(Path.Combine(run.Root, SetupRun.Release));
        Assert.Equal(new[] { SetupRun.Release }, Folders(run.Root));
    }

    [Fact]
    public void InstallReusesAVerifiedFolderAndLeavesAChangedOneAsItIs() {
        SetupRun run = new SetupRun();
        run.Install();
        // A second install over an unchanged folder reuses it, so Root still holds one folder.
        run.Install();
        Assert.Equal(new[] { SetupRun.Release }, Folders(run.Root));

        string changed = Path.Combine(run.Root, SetupRun.Release, "NOTICE.txt");
        File.WriteAllText(changed, "changed");
        // Once a payload file differs, the install goes to a new Release-plus-32-hex folder and
        // leaves the changed one untouched.
        run.Install();
        string[] folders = Folders(run.Root);
        Assert.Equal(2, folders.Length);
        Assert.Equal(SetupRun.Release, folders[0]);
        Assert.Matches("^" + SetupRun.Release + "-[0-9a-f]{32}$", folders[1]);
        AssertInstalled(Path.Combine(run.Root, folders[1]));
        Assert.Equal("changed", File.ReadAllText(changed));
    }

    [Fact]
    public void CancelInstallsNothing() {
        SetupRun run = new SetupRun();
        // Tab moves focus to the second button, so Return cancels; the setup still exits with 0.
        Assert.Equal(0, run.Start(SetupRun.SetupExe, run.Home, "", "Tab Return"));
        Assert.False(Directory.Exists(Path.Combine(run.Home, ".local", "share")));
    }

    [Fact]
    public void UninstallNoKeepsTheInstall() {
        SetupRun run = new SetupRun();
        run.Install();
        Assert.Equal(0, run.Uninstall("Tab Return"));
        // Past the two seconds that a started removal would sleep first.
        Thread.Sleep(3000);
        AssertInstalled(Path.Combine(run.Root, SetupRun.Release));
    }

    [Fact]
    public void UninstallYesRemovesRoot() {
        SetupRun run = new SetupRun();
        run.Install();
        Assert.Equal(0, run.Uninstall("Return"));
        // The removal finishes after Uninstall.exe exits, so this polls for up to 200 × 100 ms,
        // which is 20 seconds.
        for (int tries = 0; tries < 200 && Directory.Exists(run.Root); tries++) {
            Thread.Sleep(100);
        }
        Assert.False(Directory.Exists(run.Root));
    }
}
