/*
 * Provides the setup program both as a small Windows Forms dialog and as a command-line tool, and
 * both routes reach PatchFiles through Perform. The dialog prefills the game folder by searching
 * upward from the installer's folder and captures the hotkey from a key press. It then runs
 * install, check or uninstall synchronously and shows the result or the exception message in a
 * status label. With arguments, Main parses options instead, prints to the console unless quiet,
 * and reports the outcome as an exit code.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

internal sealed class Setup : Form {
    /// <summary>
    /// The installer's own folder, passed to Install as the package holding the manifest and patch
    /// files.
    /// </summary>
    private readonly string package;
    private readonly TextBox directory = new TextBox();
    private readonly TextBox key = new TextBox();
    private readonly Label status = new Label();
    private readonly Button install = new Button(), check = new Button(),
        uninstall = new Button(), browse = new Button();
    /// <summary>
    /// Virtual-key code updated by CaptureKey and passed to Install.
    /// </summary>
    private int hotkey = PatchFiles.DefaultHotkey;

    private Setup(string packageDirectory) {
        package = packageDirectory;
        Text = PatchFiles.Title + " 双语补丁";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = SystemFonts.MessageBoxFont;
        ClientSize = new Size(512, 218);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill,
            Padding = new Padding(16), ColumnCount = 3, RowCount = 4 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 83));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 35));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 39));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 37));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(layout);

        layout.Controls.Add(Caption("游戏目录"), 0, 0);
        directory.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        // Prefilled with the nearest folder at or above the installer that has both the game
        // executable and the script, or left empty.
        directory.Text = FindGame(package) ?? "";
        layout.Controls.Add(directory, 1, 0);
        browse.Text = "浏览…";
        browse.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        browse.Click += Browse;
        layout.Controls.Add(browse, 2, 0);

        layout.Controls.Add(Caption("日文原文热键"), 0, 1);
        key.Text = KeyName(hotkey);
        key.Width = 86;
        // Read-only so that typing cannot edit the text, but KeyDown still fires and CaptureKey
        // records the key.
        key.ReadOnly = true;
        key.TextAlign = HorizontalAlignment.Center;
        key.Anchor = AnchorStyles.Left;
        key.KeyDown += CaptureKey;
        layout.Controls.Add(key, 1, 1);

        FlowLayoutPanel actions = new FlowLayoutPanel {
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
            Dock = DockStyle.Fill, Margin = Padding.Empty };
        AddAction(actions, install, "安装", "install");
        AddAction(actions, check, "校验", "check");
        AddAction(actions, uninstall, "卸载", "uninstall");
        layout.Controls.Add(actions, 0, 2);
        layout.SetColumnSpan(actions, 3);
        // Pressing Enter in the dialog runs install.
        AcceptButton = install;

        status.Dock = DockStyle.Fill;
        status.TextAlign = ContentAlignment.TopLeft;
        status.Padding = new Padding(3, 7, 3, 0);
        status.AccessibleRole = AccessibleRole.StaticText;
        layout.Controls.Add(status, 0, 3);
        layout.SetColumnSpan(status, 3);
    }

    private static Label Caption(string text) {
        return new Label { Text = text, Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft };
    }

    /// <summary>
    /// Each button passes its fixed action string to Run. Perform treats anything other than
    /// install or check as uninstall.
    /// </summary>
    private void AddAction(Control container, Button button, string title, string action) {
        button.Text = title;
        button.Size = new Size(78, 26);
        button.Click += delegate { Run(action); };
        container.Controls.Add(button);
    }

    private void Browse(object sender, EventArgs args) {
        using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
            dialog.Description = "请选择游戏目录";
            dialog.ShowNewFolderButton = false;
            // The dialog opens at the current entry only if it names an existing folder.
            if (Directory.Exists(directory.Text)) dialog.SelectedPath = directory.Text;
            if (dialog.ShowDialog(this) == DialogResult.OK) directory.Text = dialog.SelectedPath;
        }
    }

    /// <summary>
    /// Uses the Keys enum name for the code; e.g. 0x58 shows as 'X'.
    /// </summary>
    private static string KeyName(int virtualKey) { return ((Keys)virtualKey).ToString(); }

    /// <summary>
    /// Keys pressed with Ctrl, Alt or Shift are ignored and not suppressed. Otherwise the key is
    /// consumed: an allowed letter replaces the hotkey and clears the status, and any other key
    /// leaves the hotkey unchanged and shows a message.
    /// </summary>
    private void CaptureKey(object sender, KeyEventArgs args) {
        if (args.Modifiers != Keys.None) return;
        args.SuppressKeyPress = true;
        if (PatchFiles.AllowedKey(args.KeyValue)) {
            hotkey = args.KeyValue;
            key.Text = KeyName(hotkey);
            key.SelectAll();
            status.Text = "";
        } else
            status.Text = "此按键不可用，请另选一个字母键。";
    }

    /// <summary>
    /// Runs on the UI thread with the form disabled, so a second action cannot start meanwhile. Any
    /// exception's message is shown in red, and the form is re-enabled in finally.
    /// </summary>
    private void Run(string action) {
        Enabled = false;
        UseWaitCursor = true;
        try {
            status.ForeColor = SystemColors.ControlText;
            status.Text = Perform(action, directory.Text.Trim(), package, hotkey);
        } catch (Exception ex) {
            status.ForeColor = Color.Firebrick;
            status.Text = ex.Message;
        } finally {
            UseWaitCursor = false;
            Enabled = true;
        }
    }

    /// <summary>
    /// Walks from location up through each parent to the drive root and returns the first folder
    /// holding both the game executable and the script, or null.
    /// </summary>
    private static string FindGame(string location) {
        for (DirectoryInfo folder = new DirectoryInfo(location); folder != null; folder = folder.Parent)
            if (File.Exists(Path.Combine(folder.FullName, PatchFiles.Game)) &&
                File.Exists(Path.Combine(folder.FullName, PatchFiles.GameScript)))
                return folder.FullName;
        return null;
    }

    /// <summary>
    /// Shared by the dialog and the command line, and a blank directory throws before any
    /// PatchFiles call. For install, false means the patch was already present and verified. For
    /// uninstall, only the backup folder's name is shown when data was kept.
    /// </summary>
    private static string Perform(string action, string directory, string package, int hotkey) {
        if (String.IsNullOrWhiteSpace(directory)) throw new IOException("请选择游戏目录。");
        if (action == "install") return PatchFiles.Install(directory, package, hotkey)
            ? "安装完成。" : "补丁已安装并通过校验。";
        if (action == "check") {
            PatchFiles.Check(directory);
            return "文件校验通过。";
        }
        string retained;
        if (!PatchFiles.Uninstall(directory, out retained)) return "此目录未安装本补丁。";
        return retained == null ? "卸载完成。"
            : "卸载完成。已保留补丁数据：" + Path.GetFileName(retained);
    }

    [STAThread]
    static int Main(string[] args) {
        // The setup's own folder also serves as the package location.
        string package = AppDomain.CurrentDomain.BaseDirectory;
        // With no arguments the dialog opens, and Main returns 0 after it closes.
        if (args.Length == 0) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Setup(package));
            return 0;
        }

        // The default target is the game folder found from the current directory, or else from the
        // setup folder. It may be null, which Perform rejects and which becomes exit code 1.
        string target = FindGame(Environment.CurrentDirectory) ?? FindGame(package);
        string action = null;
        bool quiet = false;
        int key = PatchFiles.DefaultHotkey;
        // Exit code 2 covers every usage error: an unknown option, a missing value, an invalid
        // hotkey, more than one action, or none.
        for (int i = 0; i < args.Length; i++) {
            switch (args[i]) {
            case "--game-dir":
                if (++i == args.Length) return 2;
                target = args[i];
                break;
            case "--hotkey":
                // NumberStyles.None allows only decimal digits, so the value is a decimal
                // virtual-key code; e.g. '--hotkey 75' selects K.
                if (++i == args.Length || !Int32.TryParse(args[i], NumberStyles.None,
                    CultureInfo.InvariantCulture, out key) || !PatchFiles.AllowedKey(key)) return 2;
                break;
            case "--quiet":
                quiet = true;
                break;
            case "--install": case "--check": case "--uninstall":
                if (action != null) return 2;
                // Strips the leading dashes, giving the action string Perform expects.
                action = args[i].Substring(2);
                break;
            default:
                return 2;
            }
        }
        if (action == null) return 2;
        // Exit code 1 for any failure and 0 for success; --quiet suppresses both the result and
        // the error message.
        try {
            string result = Perform(action, target, package, key);
            if (!quiet) Console.WriteLine(result);
            return 0;
        } catch (Exception ex) {
            if (!quiet) Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
