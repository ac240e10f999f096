/*
 * Verifies a SHA-256-checked zip payload embedded as a resource, unpacks it into a per-user cache
 * folder named by version and hash prefix, and starts the extracted executable from a small
 * progress window. Main builds the window. Once the window is shown, Main runs Bundle.EnsureCache
 * on a worker thread and passes it a callback that posts progress percentages back to the UI
 * thread. EnsureCache hashes the whole stream and takes a named mutex derived from the target
 * folder. It then checks every entry path and the manifest, and either reuses a folder that
 * already verifies or extracts into a temporary folder, verifies that, and moves it into place.
 * Any exception is appended to a log file and shown in an error dialog before the window closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace NptSingle
{
    public static class Bundle
    {
        /// <summary>
        /// Version appears in the cache folder name and in the required first manifest line, so
        /// changing it forces a fresh extraction.
        /// </summary>
        public const string Version = "0.5.10";
        /// <summary>
        /// Expected lowercase hex SHA-256 of the whole embedded payload; EnsureCache compares it as
        /// an exact string against the output of Hash.
        /// </summary>
        public const string PayloadHash = "87b6af9dd8ef994a1bb6cb48439c9f2862b40244ea06ff916f467092eab55fd8";

        /// <summary>
        /// Hashes from the stream's current position to its end and leaves it there. The result is
        /// always 64 lowercase hex characters with no separators, e.g. bytes 0xAB 0x01 start
        /// "ab01".
        /// </summary>
        public static string Hash(Stream stream)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Strips the required root-folder prefix from a zip entry name and rejects anything
        /// ambiguous or able to escape. The prefix test is ordinal, so case must match exactly.
        /// Example: prefix plus "lib/a.dll" returns "lib/a.dll"; prefix plus "lib//a.dll", "../x",
        /// "C:x" or any backslash throws.
        /// </summary>
        public static string Relative(string name)
        {
            if (!name.StartsWith("NovusProTool/", StringComparison.Ordinal))
                throw new InvalidDataException("Invalid bundle root.");
            string rel = name.Substring("NovusProTool/".Length);
            // Empty segments are rejected, so the bare root and any directory entry ending in "/"
            // also throw; the archive may hold file entries only.
            if (rel.Length == 0 || rel.Contains("\\") || rel.Contains(":") || rel.Split('/').Any(x => x.Length == 0 || x == "." || x == ".."))
                throw new InvalidDataException("Invalid bundle path.");
            return rel;
        }

        /// <summary>
        /// Walks from the full path up to the drive root and throws if any existing component is a
        /// reparse point, such as a junction or symbolic link. Components that do not exist yet are
        /// skipped, which is why callers repeat the check for each file they touch.
        /// </summary>
        private static void NoRedirect(string path)
        {
            string full = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(full))
            {
                if ((Directory.Exists(full) || File.Exists(full)) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("NPT package location cannot be redirected.");
                // GetDirectoryName returns null at the root, which ends the loop.
                full = Path.GetDirectoryName(full);
            }
        }

        /// <summary>
        /// Maps a forward-slash relative path into root and requires the normalized result to lie
        /// strictly below root. Root must be a full path without a trailing separator for this
        /// prefix test to hold.
        /// </summary>
        private static string FilePath(string root, string relative)
        {
            string path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Invalid bundle path.");
            return path;
        }

        /// <summary>
        /// Returns true only when root exists, every expected file exists with a matching hash, and
        /// no unlisted top-level .dll or .exe is present. A missing or altered file gives false,
        /// but a link on any path throws.
        /// </summary>
        private static bool Valid(string root, Dictionary<string, string> expected)
        {
            if (!Directory.Exists(root)) return false;
            NoRedirect(root);
            foreach (KeyValuePair<string, string> item in expected)
            {
                string path = FilePath(root, item.Key);
                NoRedirect(path);
                if (!File.Exists(path)) return false;
                using (FileStream fs = File.OpenRead(path))
                    if (Hash(fs) != item.Value) return false;
            }
            foreach (string path in Directory.GetFiles(root, "*", SearchOption.TopDirectoryOnly))
                if ((Path.GetExtension(path).Equals(".dll", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase)) && !expected.ContainsKey(Path.GetFileName(path)))
                    return false;
            return true;
        }

        /// <summary>
        /// Returns the full path of a verified folder under packages. The stream must be seekable
        /// because it is read twice. Progress gets 100 at once when the cache is reused; otherwise
        /// it gets values up to 95 during extraction, then 100.
        /// </summary>
        public static string EnsureCache(string packages, Stream payload, string expectedHash, Action<int> progress = null)
        {
            if (payload == null || !payload.CanSeek) throw new InvalidDataException("NPT payload is unavailable.");
            if (Hash(payload) != expectedHash) throw new InvalidDataException("NPT payload verification failed.");
            // Hashing left the stream at its end, so it is rewound before the zip reader uses it.
            payload.Position = 0;
            NoRedirect(packages);
            Directory.CreateDirectory(packages);
            string packagesFull = Path.GetFullPath(packages);
            // Folder name is Version, a dash and the first 12 hash characters, so each new payload
            // or version gets its own folder.
            string final = Path.Combine(packagesFull, Version + "-" + expectedHash.Substring(0, 12));
            string mutexName;
            // The mutex name uses a hash of the lowercased target path, so launchers in one
            // session aiming at the same folder share a lock.
            using (MemoryStream id = new MemoryStream(Encoding.UTF8.GetBytes(final.ToLowerInvariant())))
                mutexName = "Local\\NPT.Bundle." + Hash(id);
            using (Mutex mutex = new Mutex(false, mutexName))
            {
                bool owned = false;
                try
                {
                    // An abandoned mutex is still acquired by this thread, so it counts as owned.
                    // The finally releases only when owned, since releasing an unowned mutex
                    // throws.
                    try { owned = mutex.WaitOne(TimeSpan.FromSeconds(30)); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned) throw new IOException("Another NPT instance is preparing files. Please try again.");
                    // leaveOpen is true, so disposing the archive leaves the payload stream for
                    // the caller to close.
                    using (ZipArchive zip = new ZipArchive(payload, ZipArchiveMode.Read, true))
                    {
                        // Allows 3 to 512 entries and at most 536,870,912 bytes of declared
                        // uncompressed size in total.
                        if (zip.Entries.Count < 3 || zip.Entries.Count > 512 || zip.Entries.Sum(x => x.Length) > 512L * 1024 * 1024)
                            throw new InvalidDataException("Invalid NPT payload size.");
                        // Case-insensitive keys make entries that differ only by case count as
                        // duplicates.
                        Dictionary<string, ZipArchiveEntry> entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
                        foreach (ZipArchiveEntry entry in zip.Entries)
                        {
                            string rel = Relative(entry.FullName);
                            if (entries.ContainsKey(rel)) throw new InvalidDataException("Duplicate payload entry.");
                            entries.Add(rel, entry);
                        }
                        if (!entries.ContainsKey("npt-package.manifest") || !entries.ContainsKey("npt-package.sig"))
                            throw new InvalidDataException("Package signature is missing.");
                        string manifestText;
                        using (StreamReader reader = new StreamReader(entries["npt-package.manifest"].Open(), new UTF8Encoding(false, true)))
                            manifestText = reader.ReadToEnd();
                        // The first line must be exactly the format tag and Version. Each later
                        // non-empty line is "relative/path|hash".
                        string[] lines = manifestText.Split('\n');
                        if (lines[0] != "NPT-PACKAGE-1|" + Version) throw new InvalidDataException("Package version mismatch.");
                        Dictionary<string, string> expected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (string line in lines.Skip(1).Where(x => x.Length > 0))
                        {
                            string[] parts = line.Split('|');
                            // Each manifest path must name a real entry, appear once, and carry a
                            // 64-character hash. The Relative call below then rejects unsafe
                            // paths.
                            if (parts.Length != 2 || parts[1].Length != 64 || !entries.ContainsKey(parts[0]) || expected.ContainsKey(parts[0]))
                                throw new InvalidDataException("Invalid manifest entry.");
                            Relative("NovusProTool/" + parts[0]);
                            expected.Add(parts[0], parts[1]);
                        }
                        // The manifest and signature entries are added with their own computed
                        // hashes, since the manifest cannot list itself.
                        foreach (string name in new[] { "npt-package.manifest", "npt-package.sig" })
                            using (Stream stream = entries[name].Open()) expected.Add(name, Hash(stream));
                        // Every expected key is an entry, so equal counts mean every entry is
                        // accounted for.
                        if (entries.Count != expected.Count || !expected.ContainsKey("NovusProTool.exe") || !expected.ContainsKey("NovusProTool.exe.config"))
                            throw new InvalidDataException("Incomplete NPT payload.");
                        // A folder that already matches is reused without writing anything.
                        if (Valid(final, expected))
                        {
                            if (progress != null) progress(100);
                            return final;
                        }
                        // Extraction goes into a uniquely named sibling folder, so a partial
                        // result never sits under the final name.
                        string preparing = final + ".preparing-" + Guid.NewGuid().ToString("N");
                        NoRedirect(preparing);
                        Directory.CreateDirectory(preparing);
                        int index = 0;
                        foreach (KeyValuePair<string, ZipArchiveEntry> item in entries)
                        {
                            string path = FilePath(preparing, item.Key);
                            NoRedirect(path);
                            Directory.CreateDirectory(Path.GetDirectoryName(path));
                            using (Stream source = item.Value.Open())
                            using (FileStream target = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                                source.CopyTo(target);
                            // Integer arithmetic scales progress to 0-95, e.g. entry 3 of 10
                            // reports 28.
                            if (progress != null) progress(++index * 95 / entries.Count);
                        }
                        // Re-reads the extracted files against the manifest hashes before they are
                        // put in place.
                        if (!Valid(preparing, expected)) throw new InvalidDataException("Extracted package verification failed.");
                        if (Directory.Exists(final))
                        {
                            NoRedirect(final);
                            // An existing final folder that failed validation is renamed aside,
                            // freeing its name for the move below.
                            Directory.Move(final, final + ".previous-" + Guid.NewGuid().ToString("N"));
                        }
                        // A rename within the same folder, so final appears already complete.
                        Directory.Move(preparing, final);
                        if (progress != null) progress(100);
                        return final;
                    }
                }
                finally
                {
                    if (owned) mutex.ReleaseMutex();
                }
            }
        }
    }

    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            // Any command-line argument makes the launcher show a message and exit without doing
            // anything else.
            if (args.Length != 0)
            {
                System.Windows.Forms.MessageBox.Show("Start NPT by opening the EXE directly.", "NovusProTool");
                return;
            }
            using (System.Windows.Forms.Form splash = new System.Windows.Forms.Form())
            {
                splash.Text = "NovusProTool";
                splash.ClientSize = new System.Drawing.Size(420, 125);
                splash.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
                splash.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
                splash.MaximizeBox = false; splash.MinimizeBox = false;
                splash.BackColor = System.Drawing.Color.FromArgb(25, 27, 24);
                splash.ForeColor = System.Drawing.Color.FromArgb(241, 241, 232);
                // Failure to load the icon is ignored so the window still opens.
                try { splash.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location); } catch { }
                System.Windows.Forms.Label label = new System.Windows.Forms.Label();
                label.Text = "Loading NPT…"; label.AutoSize = true; label.Location = new System.Drawing.Point(24,22);
                label.Font = new System.Drawing.Font("Segoe UI", 13);
                System.Windows.Forms.ProgressBar bar = new System.Windows.Forms.ProgressBar();
                bar.Location = new System.Drawing.Point(24,65); bar.Width = 370; bar.Height = 20;
                // Marquee style shows activity until the first progress value switches the bar to
                // continuous.
                bar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
                splash.Controls.Add(label); splash.Controls.Add(bar);
                // Work starts in Shown so the window is visible first. The handler is async void,
                // so every failure must be caught inside it.
                splash.Shown += async delegate
                {
                    // Whether launch succeeds or fails, the finally closes the window, which ends
                    // Application.Run and the launcher.
                    try
                    {
                        // EnsureCache runs off the UI thread, and the await resumes on the UI
                        // thread, so the dialog and Close run there.
                        string target = await System.Threading.Tasks.Task.Run(delegate
                        {
                            // A missing resource yields a null stream, which EnsureCache rejects
                            // as unavailable.
                            using (Stream payload = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Npt.Bundle"))
                                return Bundle.EnsureCache(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NovusProTool", "packages"), payload, Bundle.PayloadHash, delegate(int v)
                                {
                                    // Progress arrives on the worker thread, so it is posted with
                                    // BeginInvoke; the guard skips updates once the window is
                                    // disposed or has no handle.
                                    if (!splash.IsDisposed && splash.IsHandleCreated) splash.BeginInvoke((Action)delegate { bar.Style = System.Windows.Forms.ProgressBarStyle.Continuous; bar.Value = v; });
                                });
                        });
                        string program = Path.Combine(target, "NovusProTool.exe");
                        // The working directory is the cache folder, and UseShellExecute false
                        // starts the executable directly.
                        Process.Start(new ProcessStartInfo(program) { WorkingDirectory = target, UseShellExecute = false });
                    }
                    catch (Exception ex)
                    {
                        // Logging errors are swallowed so the user still sees the dialog.
                        try
                        {
                            // Each failure appends a UTC timestamp, the exception type and its
                            // message to a log next to the packages folder.
                            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NovusProTool", "launcher.log");
                            Directory.CreateDirectory(Path.GetDirectoryName(log));
                            File.AppendAllText(log, DateTime.UtcNow.ToString("o") + " " + ex.GetType().Name + ": " + ex.Message + Environment.NewLine);
                        }
                        catch { }
                        // The dialog is owned by the splash window and includes the exception
                        // message.
                        System.Windows.Forms.MessageBox.Show(splash, "NPT could not start. Download a fresh copy from downloads.example and try again. Details: " + ex.Message, "NovusProTool", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    }
                    finally { splash.Close(); }
                };
                // Runs the message loop until the splash window closes.
                System.Windows.Forms.Application.Run(splash);
            }
        }
    }
}
