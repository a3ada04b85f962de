// Stands in for the app that the setup installs (AppExecutable in src/Setup.cs), which can't be had
// here: one window titled with the first line of the app.info beside it, showing its second line,
// the start address that the real app opens.
using System;
using System.IO;
using System.Windows.Forms;

internal static class App {
    [STAThread]
    private static void Main() {
        string[] info = File.ReadAllLines(Path.Combine(Application.StartupPath, "app.info"));
        Form window = new Form();
        window.Text = info[0];
        Label address = new Label();
        address.Text = info[1];
        address.Dock = DockStyle.Fill;
        window.Controls.Add(address);
        Application.Run(window);
    }
}
