/*
 * Finds or unpacks the embedded zip bundle into a per-user folder keyed by its hash, then runs the
 * bundled pythonw on the app's main script and returns that script's exit code. Main calls
 * Prepare, which reuses a folder when Ready finds every required file, or else extracts into a
 * temporary folder and renames it into place. Ready is checked both before and after extraction.
 * Self-test mode passes its flag to the script and shows no dialogs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

static class Launcher {
    static bool Ready(string dir) {
        string[] files = new string[] {
            @"runtime\pythonw.exe", @"runtime\python311.dll", @"runtime\python311._pth",
            @"runtime\site\webview\__init__.py", @"app\main.py", @"app\quick.py", @"app\index.html", @"app\app.js",
            @"app\studio.js", @"app\app.css", @"app\logo.ico", @"app\logo.png", @"app\studio.png",
            @"app\films.png", @"app\account.py", @"app\account.js", @"app\account.css",
            @"app\free_models.py", @"app\free_models.js", @"app\free_models.css",
            @"app\instant.py", @"app\instant.js", @"app\local_voice.py",
            @"llama-runtime\ggml-base.dll", @"llama-runtime\ggml.dll", @"llama-runtime\ggml-cpu-x64.dll",
            @"llama-runtime\libomp.dll", @"llama-runtime\llama.dll", @"llama-runtime\llama-common.dll",
            @"llama-runtime\llama-completion.exe", @"llama-runtime\llama-completion-impl.dll", @"llama-runtime\mtmd.dll"
        };
        foreach (string f in files) if (!File.Exists(Path.Combine(dir, f))) return false;
        return true;
    }
    static string Prepare() {
        using (Stream main = Assembly.GetExecutingAssembly().GetManifestResourceStream("Studio.zip"))
        using (SHA256 sha = SHA256.Create()) {
            // The 32-byte hash gives 64 hex characters once the dashes are removed, and the first
            // 24 name the folder, so a changed bundle unpacks into a new folder.
            string id = BitConverter.ToString(sha.ComputeHash(main)).Replace("-", "").Substring(0, 24);
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DordetecStudioLocal", "versions");
            string dir = Path.Combine(root, id);
            if (Ready(dir)) return dir;
            Directory.CreateDirectory(root);
            // A random sibling under the same root lets the finished folder be moved into place in
            // one step.
            string tmp = Path.Combine(root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            // Hashing read the stream to its end, so it must be rewound before the zip can read
            // it.
            main.Position = 0;
            // A failed extraction deletes its temporary folder before the error is passed on.
            try {
                using (ZipArchive zip = new ZipArchive(main, ZipArchiveMode.Read))
                    foreach (ZipArchiveEntry e in zip.Entries) {
                        string p = Path.GetFullPath(Path.Combine(tmp, e.FullName));
                        // Appending the separator makes the prefix check reject a path like tmpX as
                        // well as entries that climb out through "..".
                        if (!p.StartsWith(tmp + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("程序包路径不正确。");
                        Directory.CreateDirectory(Path.GetDirectoryName(p));
                        // Without an overwrite flag, a duplicate entry name throws here.
                        e.ExtractToFile(p);
                    }
                if (!Ready(tmp)) throw new InvalidDataException("内置运行文件缺失。");
            } catch { Directory.Delete(tmp, true); throw; }
            // If the move fails, for example because another run created the folder first, that
            // folder is used when complete and the temporary copy is deleted; otherwise the
            // temporary copy is run.
            try { Directory.Move(tmp, dir); }
            catch (IOException) { if (!Ready(dir)) return tmp; Directory.Delete(tmp, true); }
            return dir;
        }
    }
    [STAThread]
    public static int Main(string[] args) {
        // Self-test is on only when it is the sole argument.
        bool selfTest = args.Length == 1 && args[0] == "--self-test";
        try {
            string dir = Prepare();
            string arg = "-I -B -X utf8 \"" + Path.Combine(dir, "app", "main.py") + "\"" + (selfTest ? " --self-test" : "");
            ProcessStartInfo info = new ProcessStartInfo {
                FileName = Path.Combine(dir, "runtime", "pythonw.exe"), Arguments = arg,
                WorkingDirectory = Path.Combine(dir, "app"), UseShellExecute = false
            };
            using (Process p = Process.Start(info)) {
                p.WaitForExit();
                if (p.ExitCode != 0 && !selfTest) MessageBox.Show("程序未正常退出，退出码 " + p.ExitCode + "。请确认已安装 Microsoft Edge WebView2。", "松鼠AI剧创", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return p.ExitCode;
            }
        } catch (Exception ex) {
            if (!selfTest) MessageBox.Show(ex.Message, "松鼠AI剧创 · 启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Any launcher failure, such as a missing resource or a failed extraction, returns 10.
            return 10;
        }
    }
}
