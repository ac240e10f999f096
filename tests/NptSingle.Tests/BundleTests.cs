/*
 * Tests Bundle.EnsureCache and Bundle.Relative against a throwaway packages folder under the
 * system temp path. The payload is either the launcher assembly's embedded "Npt.Bundle" resource
 * or a small zip built in memory. xUnit makes a new instance for each test, so each test gets its
 * own folder from the field initializer, and Dispose deletes that folder. The tests check where
 * the cache folder lands, that manifest hashes match the files on disk, that a repeat run writes
 * nothing, that damaged folders are repaired, and the exact message for each refused payload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using NptSingle;
using Xunit;

public class BundleTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so each instance gets a separate folder
    /// name.
    /// </summary>
    readonly string temp = Path.Combine(Path.GetTempPath(), "npt-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Ensure clears this before each call, so assertions see only the values reported by the
    /// latest run.
    /// </summary>
    readonly List<int> progress = new List<int>();

    string Packages { get { return Path.Combine(temp, "packages"); } }

    public void Dispose() { if (Directory.Exists(temp)) Directory.Delete(temp, true); }

    // Runs EnsureCache on the launcher's own embedded payload, as Main does.
    string Ensure()
    {
        progress.Clear();
        using (Stream payload = typeof(Bundle).Assembly.GetManifestResourceStream("Npt.Bundle"))
            return Bundle.EnsureCache(Packages, payload, Bundle.PayloadHash, progress.Add);
    }

    static string FileHash(string path) { using (FileStream fs = File.OpenRead(path)) return Bundle.Hash(fs); }

    /// <summary>
    /// Line one must be the format tag plus Bundle.Version. Every later non-empty line is
    /// name|hash, and each hash is recomputed from the file on disk.
    /// </summary>
    static void AssertVerified(string folder)
    {
        string[] lines = File.ReadAllLines(Path.Combine(folder, "npt-package.manifest"));
        Assert.Equal("NPT-PACKAGE-1|" + Bundle.Version, lines[0]);
        Assert.Contains(lines, l => l.StartsWith("NovusProTool.exe|"));
        foreach (string[] parts in lines.Skip(1).Where(l => l.Length > 0).Select(l => l.Split('|')))
            Assert.Equal(parts[1], FileHash(Path.Combine(folder, parts[0])));
    }

    [Fact]
    public void FirstRunExtractsVerifiedFolder()
    {
        string folder = Ensure();
        // The folder is named from the version and the first 12 hash characters, so version "1.2"
        // with a hash starting "abcdef012345" gives "1.2-abcdef012345".
        Assert.Equal(Path.Combine(Path.GetFullPath(Packages), Bundle.Version + "-" + Bundle.PayloadHash.Substring(0, 12)), folder);
        AssertVerified(folder);
        Assert.True(File.Exists(Path.Combine(folder, "npt-package.sig")));
        Assert.Equal(100, progress.Last());
    }

    [Fact]
    public void StartAgainReusesFolderWithoutWriting()
    {
        string folder = Ensure();
        // Write times are recorded so the next call can be shown to leave every file untouched.
        Dictionary<string, DateTime> times = Directory.GetFiles(folder).ToDictionary(f => f, File.GetLastWriteTimeUtc);
        Assert.Equal(folder, Ensure());
        // A reused folder reports a single 100 and no intermediate steps.
        Assert.Equal(new[] { 100 }, progress);
        foreach (KeyValuePair<string, DateTime> item in times) Assert.Equal(item.Value, File.GetLastWriteTimeUtc(item.Key));
        Assert.Single(Directory.GetDirectories(Packages));
    }

    [Fact]
    public void AlteredFileOrUnlistedDllIsRepaired()
    {
        string folder = Ensure();
        // One appended space changes the config's hash. The same path must come back verified, and
        // the damaged copy must sit aside in a folder whose name contains ".previous-".
        File.AppendAllText(Path.Combine(folder, "NovusProTool.exe.config"), " ");
        Assert.Equal(folder, Ensure());
        AssertVerified(folder);
        Assert.Single(Directory.GetDirectories(Packages, "*.previous-*"));

        // A file the manifest does not list also counts as damage, even though every listed file
        // still matches.
        File.WriteAllText(Path.Combine(folder, "extra.dll"), "x");
        Assert.Equal(folder, Ensure());
        Assert.False(File.Exists(Path.Combine(folder, "extra.dll")));
        Assert.Equal(2, Directory.GetDirectories(Packages, "*.previous-*").Length);
    }

    // Builds an in-memory zip from name/content pairs.
    static MemoryStream Zip(params string[] pairs)
    {
        MemoryStream ms = new MemoryStream();
        // leaveOpen lets disposing the archive write the zip directory without closing ms. Pairs
        // must alternate name and content.
        using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            for (int i = 0; i < pairs.Length; i += 2)
                using (StreamWriter w = new StreamWriter(zip.CreateEntry(pairs[i]).Open())) w.Write(pairs[i + 1]);
        // Rewinding lets the caller read the zip from the start.
        ms.Position = 0;
        return ms;
    }

    static string TextHash(string text) { return Bundle.Hash(new MemoryStream(Encoding.UTF8.GetBytes(text))); }

    static string Manifest(string version, string exeHash)
    {
        // The config hash is for "c", matching the config content in the test's file list.
        return "NPT-PACKAGE-1|" + version + "\nNovusProTool.exe|" + exeHash + "\nNovusProTool.exe.config|" + TextHash("c") + "\n";
    }

    void Refused(string message, params string[] pairs)
    {
        using (MemoryStream zip = Zip(pairs))
        {
            // Hashing the whole zip makes the payload check pass, so the refusal must come from
            // the content checks. Hashing reads to the end, hence the rewind.
            string hash = Bundle.Hash(zip);
            zip.Position = 0;
            Assert.Equal(message, Assert.ThrowsAny<Exception>(() => Bundle.EnsureCache(Packages, zip, hash)).Message);
        }
    }

    [Fact]
    public void BadPayloadsAreRefused()
    {
        Assert.Equal("NPT payload is unavailable.", Assert.Throws<InvalidDataException>(() => Bundle.EnsureCache(Packages, null, Bundle.PayloadHash)).Message);
        using (Stream payload = typeof(Bundle).Assembly.GetManifestResourceStream("Npt.Bundle"))
            Assert.Equal("NPT payload verification failed.", Assert.Throws<InvalidDataException>(() => Bundle.EnsureCache(Packages, payload, new string('0', 64))).Message);

        const string root = "NovusProTool/";
        // The first four items are the exe and config pairs, so Take(4) leaves out the signature.
        string[] files = { root + "NovusProTool.exe", "e", root + "NovusProTool.exe.config", "c", root + "npt-package.sig", "s" };
        Refused("Invalid bundle root.", files.Concat(new[] { "Other/npt-package.manifest", Manifest(Bundle.Version, TextHash("e")) }).ToArray());
        Refused("Package signature is missing.", files.Take(4).Concat(new[] { root + "npt-package.manifest", Manifest(Bundle.Version, TextHash("e")) }).ToArray());
        Refused("Package version mismatch.", files.Concat(new[] { root + "npt-package.manifest", Manifest("0.0.1", TextHash("e")) }).ToArray());
        // "abc" cannot match a 64-character hash.
        Refused("Invalid manifest entry.", files.Concat(new[] { root + "npt-package.manifest", Manifest(Bundle.Version, "abc") }).ToArray());
        Refused("Incomplete NPT payload.", files.Concat(new[] { root + "npt-package.manifest", Manifest(Bundle.Version, TextHash("e")), root + "extra.txt", "x" }).ToArray());
        // The names differ only in letter case and still count as a duplicate.
        Refused("Duplicate payload entry.", files.Concat(new[] { root + "npt-package.manifest", "", root + "NPT-package.manifest", "" }).ToArray());
        // None of the refusals may leave a cache folder behind.
        Assert.False(Directory.Exists(Path.Combine(Packages, Bundle.Version + "-" + Bundle.PayloadHash.Substring(0, 12))));
    }

    [DllImport("libc", SetLastError = true)]
    static extern int symlink(string target, string link);

    [Fact]
    public void LinkInPackagesPathIsRefused()
    {
        Directory.CreateDirectory(Path.Combine(temp, "real"));
        // libc symlink returns 0 on success.
        Assert.Equal(0, symlink(Path.Combine(temp, "real"), Path.Combine(temp, "link")));
        using (Stream payload = typeof(Bundle).Assembly.GetManifestResourceStream("Npt.Bundle"))
            Assert.Equal("NPT package location cannot be redirected.", Assert.Throws<IOException>(() => Bundle.EnsureCache(Path.Combine(temp, "link", "packages"), payload, Bundle.PayloadHash)).Message);
        // Nothing may be written through the link.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(temp, "real")));
    }

    [Fact]
    public void RelativeAcceptsOnlyPlainPathsUnderRoot()
    {
        Assert.Equal("lib/a.dll", Bundle.Relative("NovusProTool/lib/a.dll"));
        Assert.Equal("Invalid bundle root.", Assert.Throws<InvalidDataException>(() => Bundle.Relative("novusprotool/a.dll")).Message);
        // An empty rest, a double slash, a parent step, a drive prefix and a backslash are each
        // refused.
        foreach (string name in new[] { "NovusProTool/", "NovusProTool/lib//a.dll", "NovusProTool/../x", "NovusProTool/C:x", "NovusProTool/lib\\a.dll" })
            Assert.Equal("Invalid bundle path.", Assert.Throws<InvalidDataException>(() => Bundle.Relative(name)).Message);
    }
}
