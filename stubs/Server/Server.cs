// Stand-in for the game's servers (launcher config host, CDN, game and news sites): one small HTTP server on
// 127.0.0.1 that answers every host through http_proxy from <folder>/<host>/<path> (a folder's index.html,
// 404 for what is not there), and publishes a patch set of a folder of game files the way Patcher reads it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.GZip;
using UnityEngine;

public class Server
{
    readonly string _folder;
    readonly TcpListener _listener;

    public static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: Server.exe <folder> <port> [<game files> <CDN host>...]");
            return 2;
        }
        if (args.Length > 2)
            Publish(args[2], args.Skip(3).Select(host => Path.Combine(args[0], host)).ToArray());
        var server = new Server(args[0], int.Parse(args[1]));
        Console.WriteLine("Serving " + args[0] + " on 127.0.0.1:" + server.port);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    public Server(string folder, int port)
    {
        _folder = Path.GetFullPath(folder);
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        new Thread(() => { while (true) Answer(_listener.AcceptTcpClient()); }) { IsBackground = true }.Start();
    }

    public int port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

    void Answer(TcpClient client)
    {
        new Thread(() =>
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                string[] request = (reader.ReadLine() ?? "").Split(' ');
                string target = request.Length > 1 ? request[1] : "/", host = "", line;
                while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                    if (line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase))
                        host = line.Substring(5).Trim();
                var uri = target.Contains("://") ? new Uri(target) : new Uri("http://" + host + target);
                string path = Path.Combine(_folder, uri.Host, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/'));
                if (Directory.Exists(path))
                    path = Path.Combine(path, "index.html");
                string status = File.Exists(path) ? "200 OK" : "404 Not Found";
                byte[] body = File.Exists(path) ? File.ReadAllBytes(path) : Encoding.ASCII.GetBytes(status);
                Console.WriteLine(status + " " + uri);
                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, body.Length);
            }
        }) { IsBackground = true }.Start();
    }

    // Writes compressedassets/ (hashlist.hsh, hash.sign, filesize.bin, ClientBuild/) into each CDN folder, signed
    // with a key made here, whose public half goes where the launcher's Resources.Load("public") reads it.
    public static void Publish(string gameFiles, params string[] cdnFolders)
    {
        var hashes = new SerializableDictionary<string, HashInfo>();
        var sizes = new SerializableDictionary<string, uint>();
        var packed = new Dictionary<string, byte[]>();
        string root = Path.GetFullPath(gameFiles).TrimEnd('/') + "/";
        foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
        {
            string name = file.Substring(root.Length);
            byte[] data = File.ReadAllBytes(file);
            hashes[name] = new HashInfo { hash = BuildHasher.HashFile(file), fileSize = data.Length };
            var gzipped = new MemoryStream();
            using (var gzip = new GZipOutputStream(gzipped))
                gzip.Write(data, 0, data.Length);
            packed[name] = gzipped.ToArray();
            sizes["ClientBuild\\" + name] = (uint)packed[name].Length;
        }

        byte[] hashlist = Pack(hashes);
        var rsa = new RSACryptoServiceProvider(2048);
        byte[] signature = rsa.SignData(hashlist, new SHA1CryptoServiceProvider());
        File.WriteAllText(Path.Combine(Application.dataPath, "Resources", "public.txt"), rsa.ToXmlString(false));

        foreach (string cdn in cdnFolders)
        {
            string folder = Path.Combine(cdn, "compressedassets");
            foreach (var file in packed)
            {
                string path = Path.Combine(folder, "ClientBuild", file.Key.Replace(" ", "_"));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, file.Value);
            }
            File.WriteAllBytes(Path.Combine(folder, "hashlist.hsh"), hashlist);
            File.WriteAllBytes(Path.Combine(folder, "hash.sign"), signature);
            File.WriteAllBytes(Path.Combine(folder, "filesize.bin"), Pack(sizes));
        }
    }

    static byte[] Pack(object graph)
    {
        var packed = new MemoryStream();
        using (var bzip = new BZip2OutputStream(packed))
            new BinaryFormatter().Serialize(bzip, graph);
        return packed.ToArray();
    }
}
