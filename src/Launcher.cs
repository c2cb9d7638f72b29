using System;
using System.Windows.Forms;

/// <summary>
/// The launcher that the install copies into the game folder. It verifies that folder and starts
/// the private game; any failure is shown in a message box, since the launcher has no console.
/// </summary>
internal static class Launcher {
    [STAThread]
    static void Main() {
        try {
            PatchFiles.Launch(AppDomain.CurrentDomain.BaseDirectory);
        } catch (Exception ex) {
            MessageBox.Show(ex.Message, PatchFiles.Title);
        }
    }
}
