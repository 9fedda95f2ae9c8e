/*
 * Finds the current signed release, makes sure the matching client jar and game cache are
 * installed locally, and starts the client with a bundled Java runtime. Main takes a lock file and
 * calls Select, which verifies the downloaded manifest with Verify. Select then fetches and checks
 * the jar, stages and installs the cache archive, and only after that records the manifest as the
 * active pointer. Launch runs last. Everything lives under Root or Home(), and the Ui fields hold
 * one progress window that Progress updates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Filled only by Verify from the signed payload; envelope keeps the raw downloaded bytes so Select
/// can write them out unchanged as the active pointer.
/// </summary>
internal sealed class Release
{
    public int sequence, cache, protocol, size;
    public string version, hash, file, cacheHash, cacheFile;
    public int cacheSize;
    public byte[] envelope;
}

internal static class Updater
{
    /// <summary>
    /// Every remote name, such as the manifest or a jar file name, is appended to this base, so it
    /// must end with a slash; the environment variable replaces it when set.
    /// </summary>
    private static readonly string Origin = Environment.GetEnvironmentVariable("LANRENIA_ORIGIN") ?? "https://updates.example/download/";
    /// <summary>
    /// Upper bound on the client jar, used both as the signed size limit in Verify and as the
    /// download limit in Select.
    /// </summary>
    private const int MaxJar = 134217728;
    /// <summary>
    /// The length limit matches the 65536-byte manifest bound that Verify and Select enforce on the
    /// raw bytes.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 8 };
    /// <summary>
    /// Only lowercase hex is accepted, which is the form Digest produces, so hash comparisons are
    /// plain string equality.
    /// </summary>
    private static readonly Regex Hash = new Regex("^[0-9a-f]{64}$");
    /// <summary>
    /// Three dot-separated numbers of one to three digits each, e.g. 1.0.6 matches but 1.0 or
    /// 1.0.6-beta do not.
    /// </summary>
    private static readonly Regex Version = new Regex("^[0-9]{1,3}\\.[0-9]{1,3}\\.[0-9]{1,3}$");
    /// <summary>
    /// The second argument makes decoding throw on malformed UTF-8 instead of substituting
    /// characters; the first keeps a BOM out of the marker file written in RouteCache.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// The versions, caches, pointer, log and lock files are all placed under this directory.
    /// </summary>
    private static string Root = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// Validation failures become InvalidDataException, which the retry loops do not catch, so they
    /// are never retried and reach Main's handler.
    /// </summary>
    private static void Check(bool ok, string why) { if (!ok) throw new InvalidDataException(why); }

    private static Dictionary<string, object> Obj(byte[] b)
    {
        return Json.Deserialize<Dictionary<string, object>>(Utf8.GetString(b));
    }

    private static string Str(Dictionary<string, object> d, string k)
    {
        // JavaScriptSerializer yields a string only for JSON strings, so a number or null under
        // this key is rejected.
        Check(d.ContainsKey(k) && d[k] is string, "Invalid " + k);
        return (string)d[k];
    }

    private static int Num(Dictionary<string, object> d, string k)
    {
        // Numbers too large for int, or with a fraction, come back as another numeric type and
        // fail the is int test.
        Check(d.ContainsKey(k) && d[k] is int, "Invalid " + k);
        return (int)d[k];
    }

    private static string Digest(string p)
    {
        // BitConverter gives "AB-CD-..." form; removing dashes and lowercasing yields 64 lowercase
        // hex characters comparable with the signed hashes.
        using (var f = File.OpenRead(p)) using (var s = SHA256.Create())
            return BitConverter.ToString(s.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
    }

    private static string Home()
    {
        var h = Environment.GetEnvironmentVariable("LANRENIA_HOME");
        // LANRENIA_HOME overrides the user profile and is made absolute.
        return string.IsNullOrEmpty(h) ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : Path.GetFullPath(h);
    }

    private static Form Ui;
    private static Label UiLabel;
    private static ProgressBar UiBar;
    private static DateTime UiLast = DateTime.MinValue;

    /// <summary>
    /// Best effort: any failure leaves Ui null, and Progress then only writes to the log. There is
    /// no message loop, so DoEvents is what lets the window paint.
    /// </summary>
    private static void UiInit()
    {
        try
        {
            Ui = new Form();
            Ui.Text = "LanreNia Update";
            try { using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("LanreNia.Icon.ico")) if (s != null) Ui.Icon = new Icon(s); } catch { }
            Ui.Width = 460; Ui.Height = 130; Ui.FormBorderStyle = FormBorderStyle.FixedDialog;
            Ui.MaximizeBox = false; Ui.MinimizeBox = false; Ui.StartPosition = FormStartPosition.CenterScreen;
            UiLabel = new Label(); UiLabel.Left = 16; UiLabel.Top = 16; UiLabel.Width = 410; UiLabel.Height = 36;
            UiLabel.Text = "Checking for updates...";
            UiBar = new ProgressBar(); UiBar.Left = 16; UiBar.Top = 56; UiBar.Width = 410; UiBar.Height = 22;
            UiBar.Minimum = 0; UiBar.Maximum = 1000;
            Ui.Controls.Add(UiLabel); Ui.Controls.Add(UiBar);
            Ui.Show(); Application.DoEvents();
        }
        catch { Ui = null; }
    }

    /// <summary>
    /// Logs when finished or when done falls within 131072 bytes after a multiple of 10485760, e.g.
    /// done=10485760 logs. The UI updates at most every 150 ms except for the final call. The bar
    /// is scaled to 0..1000, so done=50, total=200 gives 250.
    /// </summary>
    private static void Progress(string label, long done, long total)
    {
        if (done >= total || done % (10 * 1048576) < 131072) Console.WriteLine(label + " " + done + "/" + total);
        if (Ui == null) return;
        if ((DateTime.UtcNow - UiLast).TotalMilliseconds < 150 && done < total) return;
        UiLast = DateTime.UtcNow;
        try
        {
            UiLabel.Text = total > 1048576 ? label + "  " + done / 1048576 + " / " + (total / 1048576) + " MB"
                : total > 0 ? label + "  " + done + " / " + total : label;
            UiBar.Value = total > 0 ? (int)Math.Min(1000, done * 1000 / total) : 0;
            Application.DoEvents();
        }
        catch { }
    }

    /// <summary>
    /// The envelope must have exactly the keys payload and signature. The signature is checked over
    /// the raw payload bytes, with SHA-256 and a key of at least 2048 bits, before the payload is
    /// parsed. Any failure throws, and the caller treats that as a rejected release.
    /// </summary>
    private static Release Verify(byte[] bytes)
    {
        Check(bytes.Length <= 65536, "Manifest too large");
        Check(!string.IsNullOrEmpty(Trust.PublicXml), "Production release trust key not provisioned");
        var env = Obj(bytes);
        Check(env.Count == 2, "Envelope fields");
        var payload = Convert.FromBase64String(Str(env, "payload"));
        var sig = Convert.FromBase64String(Str(env, "signature"));
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.PersistKeyInCsp = false; rsa.FromXmlString(Trust.PublicXml);
            Check(rsa.KeySize >= 2048 && rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), sig), "Invalid manifest signature");
        }
        var d = Obj(payload);
        // Twelve keys: schema, sequence, cache, protocol, size, version, sha256, file, channel,
        // cache_sha256, cache_file and cache_size; an extra key fails the count even if all others
        // are valid.
        Check(d.Count == 12 && Num(d, "schema") == 2, "Unsupported manifest schema");
        var r = new Release { sequence = Num(d, "sequence"), cache = Num(d, "cache"), protocol = Num(d, "protocol"),
            size = Num(d, "size"), version = Str(d, "version"), hash = Str(d, "sha256"), file = Str(d, "file"),
            envelope = bytes };
        Check(Str(d, "channel") == Trust.Channel, "Wrong release channel");
        Check(r.sequence > 0 && r.cache > 0 && r.protocol > 0 && r.size > 0 && r.size <= MaxJar &&
              Version.IsMatch(r.version) && Hash.IsMatch(r.hash), "Invalid signed fields");
        // The file name is tied to the signed version, e.g. version 1.2.3 requires
        // LanreNia-1.2.3.jar, and cache 5 below requires cache-5.zip.
        Check(r.file == "LanreNia-" + r.version + ".jar", "Invalid release filename");
        r.cacheHash = Str(d, "cache_sha256"); r.cacheFile = Str(d, "cache_file"); r.cacheSize = Num(d, "cache_size");
        Check(Hash.IsMatch(r.cacheHash) && r.cacheFile == "cache-" + r.cache + ".zip" &&
              r.cacheSize > 0 && r.cacheSize <= 805306368, "Invalid cache identity");
        return r;
    }

    /// <summary>
    /// The bound is checked after each read of up to 131072 bytes, so output never exceeds max. An
    /// expected of -1 means the length is unknown: no progress is shown and there is no final
    /// length check.
    /// </summary>
    private static void CopyBounded(Stream input, Stream output, int max, int expected, string label)
    {
        var buffer = new byte[131072]; int read; long total = 0;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            total += read; Check(total <= max, "Download bound exceeded");
            output.Write(buffer, 0, read);
            if (expected > 0) Progress(label, total, expected);
        }
        if (expected >= 0) Check(total == expected, "Incomplete download");
    }

    private static void FetchOnce(string name, Stream output, int limit, int expected, string fixture, string label)
    {
        // Any non-null fixture is rejected, so only the network path below runs.
        Check(fixture == null, "Local source forbidden");
        // This sets the protocol process-wide before each request.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var request = (HttpWebRequest)WebRequest.Create(Origin + name);
        // Redirects are not followed, so a 3xx response returned by GetResponse fails the status
        // check below.
        request.AllowAutoRedirect = false;
        request.Timeout = 30000;
        request.ReadWriteTimeout = 60000;
        request.UserAgent = "LanreNia-Updater/1.0.6";
        using (var response = (HttpWebResponse)request.GetResponse())
        {
            Check(response.StatusCode == HttpStatusCode.OK, "HTTP failure");
            // ContentLength is -1 when the server omits it, which passes here; CopyBounded still
            // enforces the limit while streaming.
            Check(response.ContentLength <= limit, "Download too large");
            using (var input = response.GetResponseStream()) CopyBounded(input, output, limit, expected, label);
        }
    }

    /// <summary>
    /// Three attempts with waits of 2 s and then 4 s; only network and I/O errors are retried. If
    /// all attempts fail, the last such error is rethrown.
    /// </summary>
    private static byte[] FetchBytes(string name, int limit, string fixture)
    {
        Exception last = null;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                using (var buffer = new MemoryStream())
                {
                    FetchOnce(name, buffer, limit, -1, fixture, "Checking for updates...");
                    return buffer.ToArray();
                }
            }
            catch (WebException e) { last = e; }
            catch (IOException e) { last = e; }
            if (attempt < 2) Thread.Sleep(1000 * (attempt + 1) * 2);
        }
        throw last;
    }

    /// <summary>
    /// Same retry scheme as FetchBytes. tmp is removed before each attempt because CreateNew fails
    /// if the file exists, and a failed attempt may leave a partial file.
    /// </summary>
    private static void FetchToFile(string name, string tmp, int limit, int expected, string fixture, string label)
    {
        Exception last = null;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            if (File.Exists(tmp)) File.Delete(tmp);
            try
            {
                using (var output = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    FetchOnce(name, output, limit, expected, fixture, label);
                    // Flush(true) forces the data to disk before the caller validates and renames
                    // the file.
                    output.Flush(true);
                    return;
                }
            }
            catch (WebException e) { last = e; }
            catch (IOException e) { last = e; }
            if (attempt < 2) Thread.Sleep(1000 * (attempt + 1) * 2);
        }
        throw last;
    }

    private static string JarPath(Release r)
    {
        // The folder name includes the first 16 hash characters, so two builds with the same
        // version get separate folders.
        return Path.Combine(Root, "versions", r.version + "-" + r.hash.Substring(0, 16), r.file);
    }

    /// <summary>
    /// Size and hash are checked before the zip is opened. The manifest must then contain an
    /// Implementation-Version line equal to the release version, with an optional trailing \r.
    /// </summary>
    private static void CheckJar(Release r, string p)
    {
        Check(File.Exists(p) && new FileInfo(p).Length == r.size && Digest(p) == r.hash, "Client size/hash mismatch");
        using (var z = ZipFile.OpenRead(p))
        {
            var m = z.GetEntry("META-INF/MANIFEST.MF");
            Check(m != null && m.Length < 65536 && z.GetEntry("com/decimate/Client.class") != null, "Invalid client archive");
            using (var reader = new StreamReader(m.Open()))
                Check(Regex.IsMatch(reader.ReadToEnd(), "(?m)^Implementation-Version: " + Regex.Escape(r.version) + "\\r?$"), "Client version mismatch");
        }
    }

    /// <summary>
    /// Turns any exception into false; callers use it to decide whether to delete a local file and
    /// download it again.
    /// </summary>
    private static bool TryCheck(Action a) { try { a(); return true; } catch { return false; } }

    private static string CachePath(Release r)
    {
        return Path.Combine(Root, "caches", r.cache + "-" + r.cacheHash.Substring(0, 16), "archive.zip");
    }

    /// <summary>
    /// Checks the archive's size and hash, then each entry. Names have backslashes normalised and
    /// trailing slashes removed, and are compared case-insensitively, so A/b and a/B count as
    /// duplicates. Rooted names, colons, dot segments, names ending in a dot or space, reserved
    /// device names and invalid characters are rejected.
    /// </summary>
    private static void ValidateCache(Release r, string archive)
    {
        Check(new FileInfo(archive).Length == r.cacheSize && Digest(archive) == r.cacheHash, "Cache archive hash/size mismatch");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long expansion = 0;
        using (var zip = ZipFile.OpenRead(archive))
        {
            Check(zip.Entries.Count <= 100000, "Too many cache entries");
            foreach (var e in zip.Entries)
            {
                var raw = e.FullName.Replace('\\', '/');
                bool dir = raw.EndsWith("/");
                raw = raw.TrimEnd('/');
                if (raw.Length == 0) continue;
                Check(raw.Length <= 220 && !raw.StartsWith("/") && !raw.Contains(":") && names.Add(raw), "Unsafe/duplicate cache path");
                foreach (var part in raw.Split('/'))
                    Check(part.Length > 0 && part != "." && part != ".." && !part.EndsWith(".") && !part.EndsWith(" ") &&
                          !Regex.IsMatch(part, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)", RegexOptions.IgnoreCase) &&
                          part.IndexOfAny(Path.GetInvalidFileNameChars()) < 0, "Unsafe cache entry");
                // The Unix file type is kept in the top bits of ExternalAttributes; entries with
                // this type pattern are rejected as symlinks.
                Check((e.ExternalAttributes & 0xF0000000L) != 0xA0000000L, "Symlink cache entry");
                // Declared uncompressed lengths are summed across all entries against a total cap,
                // and each entry also has its own cap.
                expansion += e.Length; Check(expansion <= 2147483648L && e.Length <= 805306368L, "Cache expansion limit");
                if (dir) Check(e.Length == 0, "Invalid directory entry");
            }
            Check(names.Contains("main_file_cache.dat"), "Missing main cache");
            // Index files idx0 through idx6 must all be present.
            for (int i = 0; i < 7; i++) Check(names.Contains("main_file_cache.idx" + i), "Missing cache index");
            var v = zip.GetEntry("cache_version.txt"); Check(v != null && v.Length < 32, "Missing cache version");
            using (var reader = new StreamReader(v.Open())) Check(reader.ReadToEnd().Trim() == r.cache.ToString(), "Cache version mismatch");
        }
    }

    /// <summary>
    /// The archive path only ever receives a file that passed ValidateCache: downloads go to
    /// .partial, are validated, then moved, and finally removes any leftover partial file.
    /// </summary>
    private static void StageCache(Release r, string fixture)
    {
        var archive = CachePath(r);
        Directory.CreateDirectory(Path.GetDirectoryName(archive));
        if (File.Exists(archive) && !TryCheck(() => ValidateCache(r, archive))) File.Delete(archive);
        if (!File.Exists(archive))
        {
            var tmp = archive + ".partial";
            try
            {
                FetchToFile(r.cacheFile, tmp, 805306368, r.cacheSize, fixture, "Downloading game cache...");
                ValidateCache(r, tmp); File.Move(tmp, archive);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
    }

    /// <summary>
    /// Counts as installed only when the live folder's marker holds this release's cache hash and
    /// both the data file and idx0 are non-empty; it serves as the skip test and as the final check
    /// after installing.
    /// </summary>
    private static bool CacheRouted(Release r)
    {
        var live = Path.Combine(Home(), "CyviRix");
        var marker = Path.Combine(live, ".lanrenia-cache.sha256");
        if (!File.Exists(marker)) return false;
        if (File.ReadAllText(marker).Trim() != r.cacheHash) return false;
        var data = Path.Combine(live, "main_file_cache.dat");
        var index = Path.Combine(live, "main_file_cache.idx0");
        return File.Exists(data) && new FileInfo(data).Length > 0 && File.Exists(index) && new FileInfo(index).Length > 0;
    }

    /// <summary>
    /// Extracts the staged archive into a fresh staging folder and carries over preferences.set
    /// from the live folder. It writes the marker last, then swaps the folders: the live folder is
    /// renamed to a timestamped prev folder and staging takes its name. Expects StageCache to have
    /// placed a validated archive at CachePath.
    /// </summary>
    private static void RouteCache(Release r)
    {
        if (CacheRouted(r)) return;
        var home = Home(); Directory.CreateDirectory(home);
        var live = Path.Combine(home, "CyviRix");
        var staging = Path.Combine(home, "CyviRix.staging-" + r.cache + "-" + r.cacheHash.Substring(0, 8));
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);
        // A trailing separator is appended so that a sibling such as staging2 cannot pass the
        // prefix test below.
        var root = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
        using (var zip = ZipFile.OpenRead(CachePath(r)))
        {
            int n = 0;
            foreach (var e in zip.Entries)
            {
                // Progress is reported every 500 entries.
                if (++n % 500 == 0) Progress("Installing game cache...", n, zip.Entries.Count);
                var raw = e.FullName.Replace('\\', '/');
                if (raw.EndsWith("/") || raw.Length == 0) continue;
                var dest = Path.GetFullPath(Path.Combine(staging, raw.Replace('/', Path.DirectorySeparatorChar)));
                Check(dest.StartsWith(root, StringComparison.OrdinalIgnoreCase), "Unsafe cache extraction path");
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // CreateNew makes a second entry with the same destination fail instead of
                // overwriting.
                using (var input = e.Open()) using (var output = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None)) input.CopyTo(output);
                Check(new FileInfo(dest).Length == e.Length, "Cache extraction size mismatch");
            }
        }
        Check(File.Exists(Path.Combine(staging, "main_file_cache.dat")) &&
              File.ReadAllText(Path.Combine(staging, "cache_version.txt")).Trim() == r.cache.ToString(), "Staged cache invalid");
        var preferences = Path.Combine(live, "preferences.set");
        if (File.Exists(preferences)) File.Copy(preferences, Path.Combine(staging, "preferences.set"), true);
        File.WriteAllText(Path.Combine(staging, ".lanrenia-cache.sha256"), r.cacheHash + "\r\n", Utf8);
        if (Directory.Exists(live))
        {
            // If the timestamped name already exists, -1, -2 and so on are appended until an
            // unused name is found.
            var old = Path.Combine(home, "CyviRix.prev-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            int k = 0; var stem = old;
            while (Directory.Exists(old)) old = stem + "-" + (++k);
            Directory.Move(live, old);
        }
        Directory.Move(staging, live);
        Check(CacheRouted(r), "Cache routing failed");
    }

    /// <summary>
    /// Returns the release to launch. A leftover .new pointer is discarded, and an existing pointer
    /// that no longer verifies is treated as absent. The order is jar, then cache, then pointer, so
    /// the pointer advances only after both are in place.
    /// </summary>
    private static Release Select(string fixture)
    {
        var pointerNew = Path.Combine(Root, "active.signed.json.new");
        if (File.Exists(pointerNew)) File.Delete(pointerNew);

        var pointer = Path.Combine(Root, "active.signed.json");
        Release old = null;
        if (File.Exists(pointer))
        {
            try { old = Verify(File.ReadAllBytes(pointer)); }
            catch { old = null; }
        }

        byte[] env;
        try { env = FetchBytes("client-version.json", 65536, fixture); }
        catch (Exception e)
        {
            // Falls back to the recorded release only for network or I/O failures, and only if its
            // jar and installed cache still check out; other errors propagate.
            if (old != null && (e is WebException || e is IOException))
            {
                if (TryCheck(() => CheckJar(old, JarPath(old))) && CacheRouted(old))
                {
                    Console.WriteLine("Offline: using local " + old.version);
                    return old;
                }
            }
            throw;
        }
        var next = Verify(env);
        if (old != null)
        {
            // Sequence numbers never go back. An equal sequence must describe exactly the same
            // release, so a reused number with different content is refused.
            Check(next.sequence >= old.sequence, "Release downgrade rejected");
            Check(next.sequence != old.sequence || (next.hash == old.hash && next.version == old.version &&
                   next.cache == old.cache && next.protocol == old.protocol && next.cacheHash == old.cacheHash && next.cacheSize == old.cacheSize), "Release sequence reused");
        }

        var jar = JarPath(next);
        Directory.CreateDirectory(Path.GetDirectoryName(jar));
        if (File.Exists(jar) && !TryCheck(() => CheckJar(next, jar))) File.Delete(jar);
        if (!File.Exists(jar))
        {
            var tmp = jar + ".partial";
            try
            {
                FetchToFile(next.file, tmp, MaxJar, next.size, fixture, "Downloading client...");
                CheckJar(next, tmp); File.Move(tmp, jar);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
        if (!CacheRouted(next)) { StageCache(next, fixture); RouteCache(next); }

        // The pointer is rewritten only when the sequence advances. It is written to .new and
        // flushed, then swapped in, with File.Replace keeping the prior pointer as .previous.
        if (old == null || next.sequence > old.sequence)
        {
            var partialPointer = pointer + ".new";
            if (File.Exists(partialPointer)) File.Delete(partialPointer);
            using (var output = new FileStream(partialPointer, FileMode.CreateNew)) { output.Write(env, 0, env.Length); output.Flush(true); }
            if (File.Exists(pointer)) File.Replace(partialPointer, pointer, pointer + ".previous");
            else File.Move(partialPointer, pointer);
        }
        return next;
    }

    private static void Launch(Release r)
    {
        // The runtime is expected in a runtime folder next to Root, not inside it.
        var java = Path.GetFullPath(Path.Combine(Root, "..", "runtime", "bin", "javaw.exe"));
        Check(File.Exists(java), "Bundled Java runtime missing: " + java);
        Progress("Starting LanreNia...", 1, 1);
        var psi = new ProcessStartInfo(java);
        // The client's user.home is set to Home(), so it finds the CyviRix folder installed
        // there. Trailing backslashes are doubled, so a home such as C:\ does not escape the
        // closing quote.
        psi.Arguments = "-Duser.home=\"" + Regex.Replace(Home(), @"\\+$", "$0$0") + "\" -jar \"" + JarPath(r) + "\"";
        psi.WorkingDirectory = Root; psi.UseShellExecute = false;
        var p = Process.Start(psi); Check(p != null, "Launch failed");
        // Writing the pid file is best effort; failure does not stop the launch.
        try { File.WriteAllText(Path.Combine(Root, "last-launch.pid"), p.Id.ToString()); } catch { }
        Console.WriteLine("LAUNCHED pid=" + p.Id + " version=" + r.version +
            " cache=" + r.cache);
    }

    /// <summary>
    /// Returns 0 after a launch and 1 on any failure, after logging REJECT with the message.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            Check(args.Length == 0, "Unexpected argument");
            // Keep an audit log of every run (double-click leaves no console).
            try
            {
                // Opened in append mode with AutoFlush, so each run adds to the same log and lines
                // survive an abrupt exit.
                var log = new StreamWriter(Path.Combine(Root, "updater.log"), true);
                log.AutoFlush = true;
                Console.SetOut(log);
                Console.SetError(log);
            }
            catch { }
            Console.WriteLine("== " + DateTime.Now.ToString("s"));
            UiInit();
            Directory.CreateDirectory(Root);
            // FileShare.None keeps the lock for the whole of Select and Launch; a second instance
            // fails to open it and ends up in the catch below.
            using (new FileStream(Path.Combine(Root, "updater.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                Launch(Select(null));
                return 0;
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("REJECT " + e.Message);
            // Setting LANRENIA_NO_DIALOG to any value suppresses the message box.
            if (Environment.GetEnvironmentVariable("LANRENIA_NO_DIALOG") == null)
                try { MessageBox.Show(e.Message, "LanreNia Update", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch { }
            return 1;
        }
    }
}
