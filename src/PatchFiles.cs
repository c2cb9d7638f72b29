/*
 * Installs, verifies, launches and removes a bilingual patch in a game folder, and records what it
 * wrote in a tab-separated state file under the private folder. Install reads a package manifest
 * and confirms that the game's executable and script match a listed digest. It then assembles
 * every patch file, a generated private executable, an overlay config and the state file in a
 * stage folder inside the game root, and renames the private folder and launcher into place.
 * Check, Launch and Uninstall read the state file back and compare SHA-256 digests against it.
 * Each public entry point resolves the root and holds a per-directory named mutex for the whole
 * operation, and the *Locked methods assume that lock is held.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

internal static class PatchFiles {
    /// <summary>
    /// These relative paths are resolved against the game root through At. Everything the patch
    /// writes lives under Private except Launcher, which is why ReadInventory accepts file entries
    /// only in those two places.
    /// </summary>
    internal const string Launcher = "irosekaCNLauncher.exe",
        Private = "_irosekacn",
        Runtime = @"_irosekacn\runtime",
        Game = "iroseka_HD.exe",
        GameScript = "iroseka.hcb",
        PrivateGame = @"_irosekacn\runtime\iroseka_HD.exe",
        Overlay = @"_irosekacn\runtime\iroseka_overlay.dll",
        Config = @"_irosekacn\runtime\overlay.ini",
        State = @"_irosekacn\install-state.tsv";
    internal const int DefaultHotkey = 0x58;          // X
    internal const string Title = "五彩斑斓的世界 HD";
    /// <summary>
    /// Strict UTF-8 without a byte-order mark: writing emits no BOM, and decoding throws on
    /// malformed bytes, so a corrupt manifest or state file fails instead of yielding replacement
    /// characters.
    /// </summary>
    internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

    /// <summary>
    /// Returns the SHA-256 as 64 uppercase hex digits, with the dashes from BitConverter removed.
    /// ReadInventory uppercases stored digests so the ordinal comparisons elsewhere match this
    /// form.
    /// </summary>
    internal static string Digest(byte[] bytes) {
        using (SHA256 hash = SHA256.Create()) {
            return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "");
        }
    }

    /// <summary>
    /// Produces the same digest format but hashes the file as a stream, so a large executable is
    /// not loaded whole. Throws if the file cannot be opened.
    /// </summary>
    internal static string Digest(string path) {
        using (FileStream file = File.OpenRead(path))
        using (SHA256 hash = SHA256.Create()) {
            return BitConverter.ToString(hash.ComputeHash(file)).Replace("-", "");
        }
    }

    /// <summary>
    /// Holds a parsed manifest or state file. Baseline maps the game executable and script to every
    /// accepted digest, and Files maps each installed file to its expected digest.
    /// OriginalConfigHash is the digest of the config as written at install, and it is read only
    /// from an installed state file.
    /// </summary>
    private sealed class Inventory {
        internal readonly Dictionary<string, List<string>> Baseline
            = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, string> Files
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal string OriginalConfigHash;
    }

    /// <summary>
    /// Converts forward slashes to backslashes and rejects any segment that is empty, ends in a dot
    /// or space, or contains an invalid file-name character. This turns away leading or doubled
    /// separators and the '.' and '..' segments. Example: 'patch/a.dll' becomes 'patch\a.dll',
    /// while 'x\..\y' throws.
    /// </summary>
    private static string Normalize(string relative) {
        string[] parts = relative.Replace('/', '\\').Split('\\');
        foreach (string part in parts)
            if (part.Length == 0 || part.EndsWith(".") || part.EndsWith(" ") ||
                part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new InvalidDataException("补丁清单含无效路径。");
        return String.Join("\\", parts);
    }

    /// <summary>
    /// Unlike File.Exists, this reports true for a directory as well as a file. Only a missing file
    /// or directory gives false; other failures, such as access errors, propagate.
    /// </summary>
    private static bool Exists(string path) {
        try {
            File.GetAttributes(path);
            return true;
        } catch (FileNotFoundException) {
            return false;
        } catch (DirectoryNotFoundException) {
            return false;
        }
    }

    /// <summary>
    /// Combines the root with one normalized segment at a time and throws if any existing component
    /// along the way is a reparse point, so a link or junction inside the game folder cannot
    /// redirect a read, write or move. The root itself is not inspected, and components that do not
    /// exist yet are allowed.
    /// </summary>
    internal static string At(string root, string relative) {
        string current = root, normal = Normalize(relative);
        foreach (string part in normal.Split('\\')) {
            current = Path.Combine(current, part);
            if (Exists(current) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("不能在补丁路径中使用链接：" + relative);
        }
        return current;
    }

    /// <summary>
    /// Reads lines of kind, digest and relative path separated by tabs, and skips blank lines. With
    /// installed false it reads a package manifest. With installed true it reads the state file,
    /// which must also list the private executable and one config entry. Any line that fits none of
    /// the accepted kinds throws InvalidDataException.
    /// </summary>
    private static Inventory ReadInventory(string path, bool installed) {
        if (!File.Exists(path))
            throw new IOException(installed ? "此目录未安装本补丁，或安装记录已丢失。"
                                            : "找不到补丁文件清单。");
        Inventory inventory = new Inventory();
        foreach (string line in File.ReadAllLines(path, Utf8)) {
            if (line.Length == 0) continue;
            string[] fields = line.Split('\t');
            // Each line needs exactly three fields and a 64-character digest, and that digest is
            // then checked character by character to be hex.
            if (fields.Length != 3 || fields[1].Length != 64)
                throw new InvalidDataException("补丁清单格式不正确。");
            foreach (char c in fields[1])
                if (!Uri.IsHexDigit(c)) throw new InvalidDataException("补丁清单中的校验值不正确。");
            string digest = fields[1].ToUpperInvariant(), relative = Normalize(fields[2]);
            // Baseline entries are allowed only for the game executable and script. A path may
            // repeat with different digests, so several game builds can be accepted.
            if (fields[0] == "base" && (relative.Equals(Game, StringComparison.OrdinalIgnoreCase) ||
                relative.Equals(GameScript, StringComparison.OrdinalIgnoreCase))) {
                List<string> hashes;
                if (!inventory.Baseline.TryGetValue(relative, out hashes))
                    inventory.Baseline.Add(relative, hashes = new List<string>());
                hashes.Add(digest);
            } else if (installed && fields[0] == "config" &&
                relative.Equals(Config, StringComparison.OrdinalIgnoreCase) &&
                inventory.OriginalConfigHash == null) {
                // Only the first config line is taken. A second one fails the null test, falls
                // through, and is rejected because Config is excluded from file entries.
                inventory.OriginalConfigHash = digest;
            } else if (fields[0] == "file" && (relative.Equals(Launcher, StringComparison.OrdinalIgnoreCase) ||
                relative.StartsWith(Private + "\\", StringComparison.OrdinalIgnoreCase)) &&
                !relative.Equals(Config, StringComparison.OrdinalIgnoreCase) &&
                !relative.Equals(State, StringComparison.OrdinalIgnoreCase) &&
                (installed || !relative.Equals(PrivateGame, StringComparison.OrdinalIgnoreCase))) {
                // The dictionary ignores case, so 'A.dll' and 'a.dll' count as the same file and
                // the second one throws.
                if (inventory.Files.ContainsKey(relative))
                    throw new InvalidDataException("补丁清单中有重复文件：" + relative);
                inventory.Files.Add(relative, digest);
            } else
                throw new InvalidDataException("补丁清单含无效项目：" + relative);
        }
        // After all lines are read, both baseline files, the launcher and the overlay must be
        // present. A state file additionally needs the private executable and the config digest.
        if (!inventory.Baseline.ContainsKey(Game) || !inventory.Baseline.ContainsKey(GameScript) ||
            !inventory.Files.ContainsKey(Launcher) || !inventory.Files.ContainsKey(Overlay) ||
            (installed && (!inventory.Files.ContainsKey(PrivateGame) ||
             inventory.OriginalConfigHash == null)))
            throw new InvalidDataException("补丁清单缺少必要文件。");
        return inventory;
    }

    /// <summary>
    /// Throws unless the game executable and the script each exist and hash to one of their listed
    /// digests, so the patch is applied to, or checked against, a listed game build only.
    /// </summary>
    private static void ValidateBase(string root, Inventory inventory) {
        foreach (KeyValuePair<string, List<string>> pair in inventory.Baseline) {
            string path = At(root, pair.Key);
            if (!File.Exists(path) || !pair.Value.Contains(Digest(path)))
                throw new IOException("不支持此游戏版本，或原文件已被替换：" + pair.Key);
        }
    }

    /// <summary>
    /// displayName is the relative path shown in the message, while path is the resolved location
    /// that gets hashed.
    /// </summary>
    private static void CheckFile(string path, string digest, string displayName) {
        if (!File.Exists(path) || !Digest(path).Equals(digest, StringComparison.Ordinal))
            throw new IOException("缺少文件或校验不通过：" + displayName);
    }

    /// <summary>
    /// Serializes the inventory in the format ReadInventory reads with installed true: base lines,
    /// then file lines, then one config line. Install passes the stage folder as root, so the state
    /// file moves into place with the rest of the private folder.
    /// </summary>
    private static void WriteInventory(string root, Inventory inventory) {
        StringBuilder lines = new StringBuilder();
        foreach (KeyValuePair<string, List<string>> pair in inventory.Baseline)
            foreach (string hash in pair.Value)
                lines.Append("base\t").Append(hash).Append('\t').AppendLine(pair.Key);
        foreach (KeyValuePair<string, string> pair in inventory.Files)
            lines.Append("file\t").Append(pair.Value).Append('\t').AppendLine(pair.Key);
        lines.Append("config\t").Append(inventory.OriginalConfigHash).Append('\t').AppendLine(Config);
        File.WriteAllText(At(root, State), lines.ToString(), Utf8);
    }

    /// <summary>
    /// Every public entry point starts here, so the lock name and all later paths use the same
    /// absolute root.
    /// </summary>
    private static string Root(string directory) {
        string root = Path.GetFullPath(directory);
        if (!Directory.Exists(root)) throw new IOException("请选择游戏所在的文件夹。");
        return root;
    }

    /// <summary>
    /// Acquires a session-local named mutex keyed by the SHA-256 of the uppercased root path
    /// without a trailing backslash. Operations on the same folder, from any process, cannot
    /// overlap, while different folders do not block each other. WaitOne(0) never waits, and an
    /// abandoned mutex still counts as acquired because the thread receiving
    /// AbandonedMutexException owns it.
    /// </summary>
    private static Mutex Lock(string root) {
        string digest = Digest(Utf8.GetBytes(
            new DirectoryInfo(root).FullName.TrimEnd('\\').ToUpperInvariant()));
        Mutex mutex = new Mutex(false, @"Local\IrosekaPatch-" + digest);
        try {
            if (mutex.WaitOne(0)) return mutex;
        } catch (AbandonedMutexException) {
            return mutex;
        }
        mutex.Dispose();
        throw new IOException("正在处理此游戏目录，请稍后再试。");
    }

    /// <summary>
    /// Returns a uniquely named stage folder inside the game root, so the final moves are renames
    /// within one volume.
    /// </summary>
    private static string Temporary(string root) {
        return At(root, "_irosekacn_stage_" + Guid.NewGuid().ToString("N"));
    }

    /// <summary>
    /// Deletes empty directories from the bottom up and returns true only when folder itself was
    /// removed. A missing folder or a reparse point is left alone and not descended into, and any
    /// remaining file keeps its directory and every ancestor.
    /// </summary>
    private static bool CleanDirectories(string folder) {
        if (!Directory.Exists(folder) || (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
            return false;
        foreach (string child in Directory.GetDirectories(folder)) CleanDirectories(child);
        if (Directory.GetFileSystemEntries(folder).Length != 0) return false;
        Directory.Delete(folder);
        return true;
    }

    /// <summary>
    /// Returns a timestamped folder in the game root. The six random hex digits keep two uninstalls
    /// in the same millisecond apart.
    /// </summary>
    private static string Backup(string root) {
        return At(root, "_irosekacn_backup_" +
            DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture) + "_" +
            Guid.NewGuid().ToString("N").Substring(0, 6));
    }

    /// <summary>
    /// Retries a move while a file is briefly held. An IOException is retried only for Win32 codes
    /// 5, 32 and 33 (access denied, sharing violation, lock violation), taken from the low 16 bits
    /// of HResult; UnauthorizedAccessException is always retried. Attempts 0 to 5 each sleep 120
    /// ms, giving at most seven calls and about 720 ms of waiting before the last error propagates.
    /// </summary>
    private static void MoveAfterRelease(Action move) {
        for (int attempt = 0; ; attempt++) {
            try {
                move();
                return;
            } catch (IOException ex) {
                int code = ex.HResult & 0xffff;
                if (attempt < 6 && (code == 5 || code == 32 || code == 33)) {
                    Thread.Sleep(120);
                    continue;
                }
                throw;
            } catch (UnauthorizedAccessException) {
                if (attempt >= 6) throw;
                Thread.Sleep(120);
            }
        }
    }

    /// <summary>
    /// Returns true after a fresh install, or false when a state file already existed and that
    /// installation passed verification. The mutex is released in finally, before disposal, so it
    /// is not left abandoned when InstallLocked throws.
    /// </summary>
    internal static bool Install(string directory, string package, int hotkey) {
        string root = Root(directory);
        using (Mutex mutex = Lock(root)) {
            try {
                return InstallLocked(root, package, hotkey);
            } finally {
                mutex.ReleaseMutex();
            }
        }
    }

    private static bool InstallLocked(string root, string package, int hotkey) {
        if (!AllowedKey(hotkey)) throw new IOException("请为日文原文选择可用的按键。");
        // An existing state file means the patch is already installed. That installation is
        // verified instead, and a failed check throws rather than reinstalling.
        if (File.Exists(At(root, State))) {
            CheckLocked(root);
            return false;
        }
        string finalPrivate = At(root, Private), finalLauncher = At(root, Launcher);
        // Without a state file, a private folder or launcher here belongs to something else, and
        // overwriting it is refused.
        if (Exists(finalPrivate) || Exists(finalLauncher))
            throw new IOException("检测到旧补丁或同名文件，请先用原安装器卸载。");
        // The manifest is read with installed false, so it cannot list the private executable or
        // the config.
        Inventory inventory = ReadInventory(At(package, "patch-manifest.tsv"), false);
        ValidateBase(root, inventory);
        // Everything is assembled under the stage folder first, so the game folder only changes at
        // the two moves at the end.
        string stage = Temporary(root);
        bool movedPrivate = false;
        // Each path is added before its copy or write starts, so even a partly written file is
        // deleted in finally.
        List<string> stagedPatchFiles = new List<string>();
        try {
            foreach (KeyValuePair<string, string> pair in inventory.Files) {
                string source = At(package, @"patch\" + pair.Key);
                // Both the package source and its copy are hashed, so a damaged package file or a
                // bad copy stops the install.
                CheckFile(source, pair.Value, pair.Key);
                string destination = At(stage, pair.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                stagedPatchFiles.Add(destination);
                File.Copy(source, destination);
                CheckFile(destination, pair.Value, pair.Key);
            }
            string privateGame = At(stage, PrivateGame);
            stagedPatchFiles.Add(privateGame);
            // The game's own executable is rebuilt into the private one, and its digest joins the
            // inventory so that later checks cover it too.
            File.WriteAllBytes(privateGame,
                PrivateExecutable.Build(File.ReadAllBytes(At(root, Game))));
            inventory.Files.Add(PrivateGame, Digest(privateGame));
            string config = At(stage, Config);
            stagedPatchFiles.Add(config);
            // INI text holding the hotkey as a decimal virtual-key number, for example 88 for the
            // default.
            File.WriteAllText(config, "[overlay]\r\nhotkey=" +
                hotkey.ToString(CultureInfo.InvariantCulture) + "\r\n", Utf8);
            // Uninstall deletes the config only if its digest still equals this one.
            inventory.OriginalConfigHash = Digest(config);
            // Registered for cleanup before WriteInventory creates it.
            stagedPatchFiles.Add(At(stage, State));
            Directory.CreateDirectory(At(stage, @"_irosekacn\backup"));
            WriteInventory(stage, inventory);
            // The private folder moves first. If the launcher move then fails, the catch block
            // moves the folder back into the stage, leaving the game folder as it was.
            MoveAfterRelease(delegate {
                Directory.Move(At(stage, Private), finalPrivate);
            });
            movedPrivate = true;
            MoveAfterRelease(delegate {
                File.Move(At(stage, Launcher), finalLauncher);
            });
            return true;
        } catch {
            // Undoes the first move, then rethrows the original exception.
            if (movedPrivate) {
                MoveAfterRelease(delegate {
                    Directory.Move(finalPrivate, At(stage, Private));
                });
            }
            throw;
        } finally {
            // After a successful move the staged paths no longer exist, so only what a failed
            // install left behind is deleted. CleanDirectories then removes the empty stage tree,
            // including the stage folder.
            foreach (string path in stagedPatchFiles)
                if (File.Exists(path)) File.Delete(path);
            CleanDirectories(stage);
        }
    }

    /// <summary>
    /// Throws on the first problem found; returning normally means every recorded file matched.
    /// </summary>
    internal static void Check(string directory) {
        string root = Root(directory);
        using (Mutex mutex = Lock(root)) {
            try {
                CheckLocked(root);
            } finally {
                mutex.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// Reads the state file, re-checks the game executable and script, and compares every recorded
    /// patch file, including the private executable. The config is not in Files, so it is not
    /// verified.
    /// </summary>
    private static void CheckLocked(string root) {
        Inventory inventory = ReadInventory(At(root, State), true);
        ValidateBase(root, inventory);
        foreach (KeyValuePair<string, string> pair in inventory.Files)
            CheckFile(At(root, pair.Key), pair.Value, pair.Key);
    }

    /// <summary>
    /// Verifies the installation, then starts the private executable without the shell, with the
    /// game folder as working directory. The lock is released once the process has started, not
    /// when it exits.
    /// </summary>
    internal static Process Launch(string directory) {
        string root = Root(directory);
        using (Mutex mutex = Lock(root)) {
            try {
                CheckLocked(root);
                return Process.Start(new ProcessStartInfo(At(root, PrivateGame)) {
                    WorkingDirectory = root, UseShellExecute = false });
            } finally {
                mutex.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// A process counts as running only if its name matches the game and its main module path is
    /// the private executable in this root. The plain game, or a copy elsewhere, does not block
    /// uninstall. Processes whose module cannot be read are skipped, and each one is disposed.
    /// </summary>
    private static bool GameRunning(string root) {
        string expected = At(root, PrivateGame);
        foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Game))) {
            using (process) {
                try {
                    if (String.Equals(process.MainModule.FileName, expected, StringComparison.OrdinalIgnoreCase))
                        return true;
                } catch (InvalidOperationException) {
                } catch (Win32Exception) {}
            }
        }
        return false;
    }

    /// <summary>
    /// Returns false when no patch files are present; otherwise true. retained is set to the backup
    /// folder path if any data was left there, and null otherwise.
    /// </summary>
    internal static bool Uninstall(string directory, out string retained) {
        string root = Root(directory);
        using (Mutex mutex = Lock(root)) {
            try {
                return UninstallLocked(root, out retained);
            } finally {
                mutex.ReleaseMutex();
            }
        }
    }

    private static bool UninstallLocked(string root, out string retained) {
        retained = null;
        string privateDir = At(root, Private), launcher = At(root, Launcher);
        // Nothing to do when neither the private folder nor the launcher exists.
        if (!Exists(privateDir) && !Exists(launcher)) return false;
        // The state file is required; without it this throws instead of removing anything.
        Inventory inventory = ReadInventory(At(root, State), true);
        if (GameRunning(root)) throw new IOException("请退出中文游戏后再卸载。");
        // Patch files are first moved into a backup folder, so the game folder is cleared by two
        // renames and the later deletions cannot leave it half-removed.
        string backup = Backup(root);
        Directory.CreateDirectory(backup);
        string detachedLauncher = At(backup, Launcher);
        bool movedLauncher = false;
        try {
            // The launcher may already be missing, but the private folder must exist or its move
            // throws.
            if (File.Exists(launcher)) {
                MoveAfterRelease(delegate { File.Move(launcher, detachedLauncher); });
                movedLauncher = true;
            }
            MoveAfterRelease(delegate { Directory.Move(privateDir, At(backup, Private)); });
        } catch {
            // If the private folder move fails, the launcher is moved back and the backup folder
            // is deleted when empty, leaving the game folder as it was.
            if (movedLauncher)
                MoveAfterRelease(delegate { File.Move(detachedLauncher, launcher); });
            CleanDirectories(backup);
            throw;
        }
        try {
            // Deletes only files whose digest still matches the install record. Files changed or
            // added under the private folder after install remain in the backup.
            foreach (KeyValuePair<string, string> pair in inventory.Files)
                RemoveUnchanged(backup, pair.Key, pair.Value);
            RemoveUnchanged(backup, Config, inventory.OriginalConfigHash);
            File.Delete(At(backup, State));
            // CleanDirectories returns false when anything remains, and the backup path is then
            // reported.
            if (!CleanDirectories(backup)) retained = backup;
        } catch (IOException) {
            retained = backup;
        } catch (UnauthorizedAccessException) {
            retained = backup;
        }
        return true;
    }

    /// <summary>
    /// Here root is the backup folder. A missing file, or one with a different digest, is kept.
    /// </summary>
    private static void RemoveUnchanged(string root, string relative, string digest) {
        string path = At(root, relative);
        if (File.Exists(path) && Digest(path) == digest) File.Delete(path);
    }

    /// <summary>
    /// Accepts only the virtual-key codes of the letters A to Z (0x41 to 0x5A), which equal their
    /// ASCII capitals, minus A, D, F, S and W. For example, 0x58 is 'X' and passes, while 0x57 is
    /// 'W' and is refused.
    /// </summary>
    internal static bool AllowedKey(int key) {
        return key >= 0x41 && key <= 0x5A && "ADFSW".IndexOf((char)key) < 0;
    }
}
