// Stand-in for the release server and for the maker's release signing. It signs a release made
// from a client jar and a cache archive with the stand-in release key (whose public half is
// stubs/Trust.cs) and serves the folder that holds them at http://127.0.0.1:<port>/download/<name>.
// Usage: ReleaseServer <LanreNia-version.jar> <cache-n.zip> <sequence> <protocol>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;

/// <summary>
/// Main signs a release and then serves its folder until the process is killed. Publish builds a
/// JSON payload from the jar and cache archive, taking the version and cache number from their
/// names (cache-34.zip gives 34) plus sizes and SHA-256 digests, signs its exact bytes with RSA
/// PKCS#1 over SHA-256, and writes both base64 in client-version.json beside the jar. Serve finds a
/// free loopback port, then a background thread answers each /download/&lt;name&gt; with that
/// file's current bytes, or 404.
/// </summary>
public static class ReleaseServer
{
    private const string PrivateXml = "<RSAKeyValue><Modulus>loAxy1z/ZYkPsvgmqFs5rTCD5kFWh1zwEYCna3PSo9gp4dl9CEQfJdIuY69GmVOYHrmh4jDOngrvKBhaRHiCrazWHLUpGBkZoY9GgsliWmCQ1VWuQUv1RejymD/VkALuKp+lVimrHSN71RyEBDgQGpmE1MnqQny+nxlbx/05GmltgOAHMX5njwYkRy35MxsPMQKvPwFKfl7GEirSg8akrP/jIkhlpdL9n3sqTsgUJel548IzQQ0mkcA7wIutJ2nyMpI99lTtqO0krigwzGPVeEwnoRcYHshg7QBjUNX8pJ0ZzfAo2Y6Fr/mOOVj5zdmJUMj8oTb+VS8gapY+v6bWNQ==</Modulus><Exponent>AQAB</Exponent><P>zDpt4Ogw+iCXVETpCTZAZQWGC7uZQ4hYWzXRd/GEagUUs8oLX2nGIDaoeJPtnA0c9MUqQWu2coIxErl3qtpd+FfxRN5cPRaQGOBhm8TyxAxuzb34tGDbGEgQtpknQJdfOOKZrtM/EcdiRxN2kQLbw5QaTWoD4O2ScA+ltqB6eo0=</P><Q>vKcSyRMB7ap33t/KBq3PqW+vF5Ip47EdHuj66GdF16bP5nnCQUz6ri07h9fERl7+MBjfnjpPuNLvROOvDrcztxf0mnkeacrJn9J2t11vNsZWU1LdruOR7RIhnDL3wTbxjSQLJesP1kW+m+XOZnjIJKHuEdx8PEJFGxNGPu56dEk=</Q><DP>f9MWUM2jUfqyHNlgrhZZqaESbCeH3v/opXYC3Dq7MQxrD7im85olmqX7PjUAZErE0+LP9tBvCi64fkq9Pp+cb0LDzOIMA2Qq3pcaIL/dXp2VgIqlrmhs2T7Jzy/+pGvZ+qXBoO2xLPSJa4kgDdUnLbt11vxC3zZzEFaK1sqMvkU=</DP><DQ>CSF9A0ZsPXiWvK7QNGqNNoI1U0q7xE16P1i/bCgzdTCZt2oFQOvc5jlCPFzxHwbR/rn1eM8RtLxg4FC01F2Bn0cFi8R4+F3cTGP/YvievWP0IaxNFn3lPjg2cDz3SN7D6jToZTlvVsuhYiJJTyRha4R65VpqmPAMMDdKmxknzCE=</DQ><InverseQ>xBwQ3Yz+mZCqqSBLGCZtlBUEPsZdiCxiUco1Z1RTthbjO5MbfczLwUjj4AvXeRIn4RVMUp+MpfDySB0Nii4n6/D2KXVW3N0hlASFnCD3oZ7gXilmrqTPZ2KjeANDbGMI6We61DQ+htS3lL45df0rfBavZcNUrvvnvVupL5R22Xo=</InverseQ><D>ATNEh7qreW5+ZuRTv+6k/HHxRgTUtn+nP9HRg/8zJDC1JM1MkfmjxfQcf+8F68h0OMqCNVZDpOmxaUBzIoNTh3m5ZhaLyAVrOZP1nAAUfg6xw6x17KS5GrWg5FXzU2gH6ORyYnLdSn4zSUp7mGJaE9w66EzenBPNRreNDoCWfqoVc1qaA7TWcARS0qjoSMPDCGcQlqadjA8llpX06HgwJ0dwbVXNUZrI2vt5pLX974gVutXy1L8ELJeZ2i5pQuir9PbVn66zTHmAgvXqw/r/zhIlm0Do2v+fhgGJYDBAD+AhSuru4MjBGRYL8kGL7dvqTQGm6kegbrZ5b6OMBzdkAQ==</D></RSAKeyValue>";

    public static string Digest(string p) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(p)));

    // Writes the signed envelope as client-version.json beside the jar and the archive, and returns it.
    public static byte[] Publish(string jar, string cacheZip, int sequence, int protocol)
    {
        string file = Path.GetFileName(jar), cacheFile = Path.GetFileName(cacheZip);
        var payload = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object> {
            ["schema"] = 2, ["sequence"] = sequence, ["cache"] = int.Parse(cacheFile[6..^4]), ["protocol"] = protocol,
            ["size"] = new FileInfo(jar).Length, ["version"] = file[9..^4], ["sha256"] = Digest(jar), ["file"] = file,
            ["channel"] = "stable", ["cache_sha256"] = Digest(cacheZip), ["cache_file"] = cacheFile,
            ["cache_size"] = new FileInfo(cacheZip).Length });
        using var rsa = RSA.Create();
        rsa.FromXmlString(PrivateXml);
        var sig = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var envelope = JsonSerializer.SerializeToUtf8Bytes(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(sig) });
        File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(jar)), "client-version.json"), envelope);
        return envelope;
    }

    // Serves dir on a free loopback port until the listener is stopped; its one prefix is the origin.
    public static HttpListener Serve(string dir)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/download/");
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); } catch { return; }
                var name = c.Request.Url.AbsolutePath["/download/".Length..];
                var path = Path.Combine(dir, name);
                // What is on disk at each request is what is served.
                if (name.Length > 0 && !name.Contains('/') && File.Exists(path))
                {
                    var bytes = File.ReadAllBytes(path);
                    c.Response.ContentLength64 = bytes.Length;
                    c.Response.OutputStream.Write(bytes);
                }
                else c.Response.StatusCode = 404;
                c.Response.Close();
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    public static void Main(string[] args)
    {
        Publish(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]));
        var listener = Serve(Path.GetDirectoryName(Path.GetFullPath(args[0])));
        Console.WriteLine(listener.Prefixes.First());
        Thread.Sleep(Timeout.Infinite);
    }
}
