using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;

// An install folder of the stand-in build (updater/ with runtime/ beside it), a home folder and a
// release folder served by the stand-in release server, all in one temporary folder.
sealed class Install : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("lanrenia").FullName;
    public string App => Path.Combine(Dir, "updater");
    public string HomeName = "home";
    public string Home => Path.Combine(Dir, HomeName);
    public string Rel => Path.Combine(Dir, "release");
    public string ArgsFile => Path.Combine(App, "javaw.args");
    readonly HttpListener server;

    public Install()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "LanreNia-Updater.csproj"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
        Directory.CreateDirectory(App); Directory.CreateDirectory(Rel); Directory.CreateDirectory(Path.Combine(Dir, "runtime", "bin"));
        foreach (var f in Directory.GetFiles(Path.Combine(root, "bin", "standin", "Debug", "net48"), "LanreNia-Updater.exe*"))
            File.Copy(f, Path.Combine(App, Path.GetFileName(f)));
        File.Copy(Path.Combine(root, "stubs", "runtime", "bin", "javaw.exe"), Path.Combine(Dir, "runtime", "bin", "javaw.exe"));
        server = ReleaseServer.Serve(Rel);
    }

    public void StopServer() => server.Stop();
    public void Dispose() { server.Close(); Directory.Delete(Dir, true); }

    public string Jar(string version, string client = "client")
    {
        var path = Path.Combine(Rel, "LanreNia-" + version + ".jar"); File.Delete(path);
        using var z = ZipFile.Open(path, ZipArchiveMode.Create);
        Put(z, "META-INF/MANIFEST.MF", "Manifest-Version: 1.0\r\nImplementation-Version: " + version + "\r\n");
        Put(z, "com/decimate/Client.class", client);
        return path;
    }

    // A cache archive with every file the updater asks for, less the ones left out, plus extra entries.
    public string Cache(int n, string leaveOut = null, Action<ZipArchive> extra = null)
    {
        var path = Path.Combine(Rel, "cache-" + n + ".zip"); File.Delete(path);
        using var z = ZipFile.Open(path, ZipArchiveMode.Create);
        Put(z, "cache_version.txt", n + "\n"); Put(z, "main_file_cache.dat", "data " + n);
        for (int i = 0; i < 7; i++) if ("main_file_cache.idx" + i != leaveOut) Put(z, "main_file_cache.idx" + i, "index " + i);
        extra?.Invoke(z);
        return path;
    }

    public static void Put(ZipArchive z, string name, string text)
    {
        using var w = new StreamWriter(z.CreateEntry(name).Open()); w.Write(text);
    }

    public byte[] Publish(string version, int cache, int sequence, string client = "client") =>
        ReleaseServer.Publish(Jar(version, client), Cache(cache), sequence, 9);

    // Runs the updater as a user starts it; Log holds this run's updater.log and what it printed.
    public (int Code, string Log, string Args) Start(params string[] args)
    {
        var logFile = Path.Combine(App, "updater.log");
        File.Delete(logFile); File.Delete(ArgsFile);
        var psi = new ProcessStartInfo("mono") { WorkingDirectory = App, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(App, "LanreNia-Updater.exe"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["LANRENIA_HOME"] = Home; psi.Environment["LANRENIA_NO_DIALOG"] = "1";
        psi.Environment["LANRENIA_ORIGIN"] = server.Prefixes.First();
        using var p = Process.Start(psi);
        var printed = p.StandardOutput.ReadToEndAsync(); var errors = p.StandardError.ReadToEnd();
        p.WaitForExit();
        var log = File.Exists(logFile) ? File.ReadAllText(logFile) : "";
        // The stand-in runtime is started, not awaited: give it a moment to write its arguments.
        for (int i = 0; i < 50 && p.ExitCode == 0 && !File.Exists(ArgsFile); i++) Thread.Sleep(100);
        return (p.ExitCode, log + printed.Result + errors, File.Exists(ArgsFile) ? File.ReadAllText(ArgsFile).Trim() : null);
    }
}
