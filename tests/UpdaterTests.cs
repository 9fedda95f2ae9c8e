/*
 * Runs the updater end to end through an Install fixture and checks its exit code, log and
 * recorded launch arguments. Each test publishes one or more signed releases and then calls Start.
 * Successful first runs, upgrades, re-downloads and offline starts must exit 0 and log LAUNCHED.
 * Every refusal must exit 1, log REJECT with its reason, and record no launch arguments. Tests
 * that need installed state start once before publishing again, so the second Start compares
 * against what the first one installed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Xunit;

public class UpdaterTests
{
    // A home ending in a backslash (a drive root on Windows) must not swallow the closing quote.
    [Theory]
    [InlineData("home")]
    [InlineData("home\\")]
    public void FirstRunInstallsAndLaunches(string home)
    {
        using var i = new Install { HomeName = home };
        var envelope = i.Publish("1.2.3", 34, 1);
        var hash = ReleaseServer.Digest(Path.Combine(i.Rel, "LanreNia-1.2.3.jar"));
        var run = i.Start();
        Assert.Equal(0, run.Code);
        Assert.Matches(@"LAUNCHED pid=\d+ version=1\.2\.3 cache=34", run.Log);
        // The versions folder name joins the version to the first 16 of the 64 lowercase hex
        // digits that Digest returns, so this path also proves the installed jar matches the
        // published bytes.
        var jar = Path.Combine(i.App, "versions", "1.2.3-" + hash[..16], "LanreNia-1.2.3.jar");
        Assert.Equal(hash, ReleaseServer.Digest(jar));
        var live = Path.Combine(i.Home, "CyviRix");
        // The live cache directory is CyviRix under the given home, and its marker file holds the
        // archive's digest; Trim allows a trailing newline.
        Assert.Equal("data 34", File.ReadAllText(Path.Combine(live, "main_file_cache.dat")));
        Assert.True(File.Exists(Path.Combine(live, "main_file_cache.idx6")));
        Assert.Equal(ReleaseServer.Digest(Path.Combine(i.Rel, "cache-34.zip")), File.ReadAllText(Path.Combine(live, ".lanrenia-cache.sha256")).Trim());
        // The active envelope must be kept byte for byte as served, not re-serialized.
        Assert.Equal(envelope, File.ReadAllBytes(Path.Combine(i.App, "active.signed.json")));
        // Args is compared as one exact string, so the home path, including a trailing backslash,
        // must pass through unchanged.
        Assert.Equal("-Duser.home=" + i.Home + " -jar " + jar, run.Args);
    }

    [Fact]
    public void UpdateKeepsOldCacheAndPreferences()
    {
        using var i = new Install();
        var first = i.Publish("1.2.3", 34, 1);
        Assert.Equal(0, i.Start().Code);
        // The preferences file is written only into the first install, so finding it after the
        // upgrade shows it was carried over.
        File.WriteAllText(Path.Combine(i.Home, "CyviRix", "preferences.set"), "volume=3");
        i.Publish("1.3.0", 35, 2);
        var run = i.Start();
        Assert.Equal(0, run.Code);
        Assert.Contains("version=1.3.0 cache=35", run.Log);
        Assert.Contains("LanreNia-1.3.0.jar", run.Args);
        // Exactly one CyviRix.prev-* directory must exist, and it holds the replaced cache 34,
        // while the live directory now holds cache 35.
        var old = Assert.Single(Directory.GetDirectories(i.Home, "CyviRix.prev-*"));
        Assert.Equal("34", File.ReadAllText(Path.Combine(old, "cache_version.txt")).Trim());
        Assert.Equal("35", File.ReadAllText(Path.Combine(i.Home, "CyviRix", "cache_version.txt")).Trim());
        Assert.Equal("volume=3", File.ReadAllText(Path.Combine(i.Home, "CyviRix", "preferences.set")));
        Assert.Equal(first, File.ReadAllBytes(Path.Combine(i.App, "active.signed.json.previous")));
    }

    [Fact]
    public void SameReleaseRefetchesCorruptedJar()
    {
        using var i = new Install();
        i.Publish("1.2.3", 34, 1);
        Assert.Equal(0, i.Start().Code);
        // Single also asserts that only one jar was installed.
        var jar = Directory.GetFiles(Path.Combine(i.App, "versions"), "*.jar", SearchOption.AllDirectories).Single();
        // Appending changes both size and hash while the release stays sequence 1, so the second
        // start must download the jar again.
        File.AppendAllText(jar, "corrupt");
        var run = i.Start();
        Assert.Equal(0, run.Code);
        Assert.Contains("Downloading client...", run.Log);
        Assert.Contains("LAUNCHED", run.Log);
        // The same path now matches the release again, so the jar was replaced where it was.
        Assert.Equal(ReleaseServer.Digest(Path.Combine(i.Rel, "LanreNia-1.2.3.jar")), ReleaseServer.Digest(jar));
    }

    [Fact]
    public void OfflineLaunchesInstalledRelease()
    {
        using var i = new Install();
        i.Publish("1.2.3", 34, 1);
        Assert.Equal(0, i.Start().Code);
        // With the server stopped, only the already installed release can be launched.
        i.StopServer();
        var run = i.Start();
        Assert.Equal(0, run.Code);
        Assert.Contains("Offline: using local 1.2.3", run.Log);
        Assert.Contains("LAUNCHED", run.Log);
        Assert.Contains("-jar", run.Args);
    }

    [Theory]
    [InlineData("tampered", "Invalid manifest signature")]
    [InlineData("downgrade", "Release downgrade rejected")]
    [InlineData("reused", "Release sequence reused")]
    [InlineData("jar", "Client size/hash mismatch")]
    [InlineData("dotdot", "Unsafe cache entry")]
    [InlineData("symlink", "Symlink cache entry")]
    [InlineData("noidx6", "Missing cache index")]
    [InlineData("argument", "Unexpected argument")]
    public void Refuses(string kind, string reason)
    {
        using var i = new Install();
        var args = new string[0];
        // A release with sequence 2 is installed first; republishing with a different client at
        // sequence 1 or again at 2 must be refused on the sequence alone.
        if (kind == "downgrade" || kind == "reused")
        {
            i.Publish("1.2.3", 34, 2);
            Assert.Equal(0, i.Start().Code);
            i.Publish("1.2.3", 34, kind == "downgrade" ? 1 : 2, "another client");
        }
        else if (kind == "dotdot" || kind == "symlink" || kind == "noidx6")
        {
            var cache = i.Cache(34, kind == "noidx6" ? "main_file_cache.idx6" : null, z =>
            {
                if (kind == "dotdot") Install.Put(z, "../escape.dat", "x");
                // The upper 16 bits of a zip entry's external attributes hold the Unix mode;
                // 0xA1FF is octal 120777, a symbolic link with all permission bits. unchecked is
                // needed because the value exceeds int.MaxValue.
                if (kind == "symlink") z.CreateEntry("link").ExternalAttributes = unchecked((int)0xA1FF0000);
            });
            // The hostile archive is signed like any normal release, so the refusal must come from
            // checking its entries and not from the signature.
            ReleaseServer.Publish(i.Jar("1.2.3"), cache, 1, 9);
        }
        else
        {
            var envelope = i.Publish("1.2.3", 34, 1);
            var path = Path.Combine(i.Rel, kind == "jar" ? "LanreNia-1.2.3.jar" : "client-version.json");
            // Flipping the lowest bit of the last byte keeps the size, so only the hash can reveal
            // the change.
            if (kind == "jar") { var b = File.ReadAllBytes(path); b[^1] ^= 1; File.WriteAllBytes(path, b); }
            if (kind == "tampered")
            {
                var e = JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(envelope);
                // The Replace depends on the compact form that JsonSerializer writes by default
                // ("sequence":1 with no space); the old signature is kept, so it no longer matches
                // the payload.
                var payload = Encoding.UTF8.GetString(Convert.FromBase64String(e["payload"])).Replace("\"sequence\":1", "\"sequence\":9");
                e["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload));
                File.WriteAllText(path, JsonSerializer.Serialize(e));
            }
            // The files are left valid, so only the argument can cause the refusal.
            if (kind == "argument") args = new[] { "--offline" };
        }
        var run = i.Start(args);
        Assert.Equal(1, run.Code);
        Assert.Contains("REJECT " + reason, run.Log);
        Assert.Null(run.Args);
    }
}
