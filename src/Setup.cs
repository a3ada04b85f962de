/*
 * Installs a bundled set of files into a per-user folder, adds a Start menu shortcut and an
 * uninstall entry, and can later remove them. Main picks the mode from the arguments: a silent
 * package check that only returns an exit code, an uninstall mode, or the default interactive
 * install. Install first checks the embedded resources against fixed SHA-256 digests. It reuses an
 * existing release folder only if every file there still matches, and otherwise writes into a
 * staging folder that is moved into place in one step. The installer copies itself into the
 * release folder so the uninstall entry can run it again with the uninstall flag.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Setup {
    private const string AppName = "Eltario Claude Code";
    private const string AppSlug = "claude-code";
    private const string StartUrl = "https://eltario.com/downloads/claude-code?run=1&client=windows";
    private const string Release = "1.0.0-0fb4c36efe81";
    private const string AppExecutable = "Eltario.App.exe";
    private const string RegistryPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Eltario-claude-code";

    /// <summary>
    /// Each entry pairs a manifest resource name, which is also the file name written to disk, with
    /// its expected lowercase hex SHA-256 digest. The same table drives the package check, the
    /// installed-file check and extraction.
    /// </summary>
    private static readonly string[][] Payload = new string[][] {
        new string[] { "Eltario.App.exe", "d0dd666f0a10b729df02a49db1d0dbfc6fccf275f0c7239cc585107a155ac761" },
        new string[] { "Microsoft.Web.WebView2.Core.dll", "88a3b62f45225a811cdb85df6dfd95c2bff9a0e43e3b04f813b125eaca56cc9f" },
        new string[] { "Microsoft.Web.WebView2.WinForms.dll", "29fc954c3fde1749817d158f3dd5ebe9efd3b3ce9708d86092fb1e9f023a1cb0" },
        new string[] { "WebView2Loader.dll", "462b36fd1be6ca9f7563466a89e57c41ef4a4def3e0a84fa885d203aea4a3aaf" },
        new string[] { "LICENSE.txt", "0e121afaf703bee69346cb76ec1bed2403fd164c354ab88e5938bb7ff52b9e69" },
        new string[] { "NOTICE.txt", "bddbe217871280b20418054b89feac5392d8dc4267265f19d91bab52c8bcb344" }
    };

    /// <summary>
    /// Folder shared by all releases; uninstall deletes this whole tree, not just one release
    /// folder.
    /// </summary>
    private static string Root {
        get {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Eltario", "DesktopApps", AppSlug);
        }
    }

    private static string Shortcut {
        get {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName + ".lnk");
        }
    }

    private static string Hash(Stream stream) {
        using (SHA256 sha = SHA256.Create()) {
            // BitConverter produces text like "AB-CD-..." so removing the dashes and lowering the
            // case lets the result match the table's digests by plain string equality.
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }

    private static Stream Resource(string name) {
        Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        if (stream == null) {
            throw new IOException("The setup file is incomplete.");
        }
        return stream;
    }

    private static void VerifyPackage() {
        Uri uri = new Uri(StartUrl);
        // The start address constant is compared against fixed expected parts, so editing that
        // constant without updating this check makes every install fail.
        if (uri.Scheme != "https" || uri.Host != "eltario.com" || !uri.IsDefaultPort || uri.UserInfo.Length != 0
            || uri.AbsolutePath != "/downloads/claude-code" || uri.Query != "?run=1&client=windows") {
            throw new IOException("The app destination is invalid.");
        }
        foreach (string[] file in Payload) {
            // Each resource stream is disposed after hashing, and Install opens the resources
            // again for copying.
            using (Stream stream = Resource(file[0])) {
                if (Hash(stream) != file[1]) {
                    throw new IOException("Setup file verification failed.");
                }
            }
        }
    }

    private static bool VerifyInstalled(string directory) {
        // The content must match exactly what Install writes, including the trailing newline; a
        // folder with any other content counts as not installed.
        if (!File.Exists(Path.Combine(directory, "app.info"))
            || File.ReadAllText(Path.Combine(directory, "app.info")) != AppName + "\n" + StartUrl + "\n") {
            return false;
        }
        foreach (string[] file in Payload) {
            string path = Path.Combine(directory, file[0]);
            if (!File.Exists(path)) {
                return false;
            }
            using (Stream stream = File.OpenRead(path)) {
                if (Hash(stream) != file[1]) {
                    return false;
                }
            }
        }
        return true;
    }

    private static void Register(string directory) {
        string executable = Path.Combine(directory, AppExecutable);
        // The shortcut is created through the Windows Script Host COM object by late binding; Save
        // overwrites any shortcut already at that path.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        dynamic link = shell.CreateShortcut(Shortcut);
        link.TargetPath = executable;
        link.WorkingDirectory = directory;
        link.Description = AppName;
        link.Save();

        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath)) {
            key.SetValue("DisplayName", AppName);
            key.SetValue("DisplayVersion", "1.0.0");
            key.SetValue("Publisher", "Eltario");
            // This points at the shared root rather than the release folder, which matches what
            // uninstall removes.
            key.SetValue("InstallLocation", Root);
            key.SetValue("DisplayIcon", executable);
            // The path is quoted so that spaces in it work; Uninstall.exe is the copy of this
            // setup program made during install.
            key.SetValue("UninstallString", "\"" + Path.Combine(directory, "Uninstall.exe") + "\" --uninstall");
            key.SetValue("NoModify", 1);
            key.SetValue("NoRepair", 1);
        }
    }

    private static string Install() {
        VerifyPackage();
        Directory.CreateDirectory(Root);
        string directory = Path.Combine(Root, Release);
        // If the release folder exists but fails verification, a GUID-suffixed sibling is used
        // instead of overwriting it, so Directory.Move never targets an existing folder.
        if (!VerifyInstalled(directory)) {
            if (Directory.Exists(directory)) {
                directory = Path.Combine(Root, Release + "-" + Guid.NewGuid().ToString("N"));
            }
            // Files go to staging first so a failure partway leaves no half-filled release folder.
            // The finally block removes staging only if the move did not happen, because a
            // successful move leaves no staging folder behind.
            string staging = Path.Combine(Root, "setup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            try {
                foreach (string[] file in Payload) {
                    using (Stream stream = Resource(file[0]))
                    using (FileStream output = File.Create(Path.Combine(staging, file[0]))) {
                        stream.CopyTo(output);
                    }
                }
                File.WriteAllText(Path.Combine(staging, "app.info"), AppName + "\n" + StartUrl + "\n");
                File.Copy(Application.ExecutablePath, Path.Combine(staging, "Uninstall.exe"));
                Directory.Move(staging, directory);
            } finally {
                if (Directory.Exists(staging)) {
                    Directory.Delete(staging, true);
                }
            }
        }
        // This runs for both fresh and reused installs, so the shortcut always points at the
        // folder chosen above.
        Register(directory);
        return Path.Combine(directory, AppExecutable);
    }

    private static void Uninstall() {
        if (MessageBox.Show("Remove Eltario Claude Code from this Windows account?",
            AppName, MessageBoxButtons.YesNo) != DialogResult.Yes) {
            return;
        }
        // File.Delete does not throw when the file is missing, and passing false to
        // DeleteSubKeyTree makes a missing key no error either.
        File.Delete(Shortcut);
        Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
        // Single quotes are doubled for a PowerShell literal string. The two-second sleep gives
        // this process time to exit, because the running Uninstall.exe sits inside the folder
        // being removed.
        string command = "Start-Sleep -Seconds 2; Remove-Item -LiteralPath '" + Root.Replace("'", "''") + "' -Recurse -Force";
        string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
            "WindowsPowerShell", "v1.0", "powershell.exe");
        ProcessStartInfo startInfo = new ProcessStartInfo(powershell,
            "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(command)));
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.WindowStyle = ProcessWindowStyle.Hidden;
        Process.Start(startInfo);
    }

    [STAThread]
    private static int Main(string[] args) {
        // This check runs before visual styles and any dialog, so the mode stays silent and turns
        // any exception into exit code 1.
        if (Array.IndexOf(args, "--verify-package") >= 0) {
            try {
                VerifyPackage();
                return 0;
            } catch {
                return 1;
            }
        }

        Application.EnableVisualStyles();
        try {
            if (Array.IndexOf(args, "--uninstall") >= 0) {
                Uninstall();
                return 0;
            }
            if (MessageBox.Show("Install Eltario Claude Code for this Windows account?",
                "Eltario Claude Code Setup", MessageBoxButtons.OKCancel) != DialogResult.OK) {
                return 0;
            }
            string executable = Install();
            if (MessageBox.Show("Eltario Claude Code is installed. Open it now?",
                "Eltario Claude Code Setup", MessageBoxButtons.YesNo) == DialogResult.Yes) {
                ProcessStartInfo startInfo = new ProcessStartInfo(executable);
                startInfo.UseShellExecute = true;
                Process.Start(startInfo);
            }
            return 0;
        } catch (Exception error) {
            MessageBox.Show(error.Message, "Eltario Claude Code Setup",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
