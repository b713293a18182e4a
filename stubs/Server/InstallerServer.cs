/*
 * Stand-in for the installer's servers (config, package files and analytics), which can't be had
 * here. Serves on http://127.0.0.1:PORT/ the config JSON built from the files in a folder (each
 * signed with the private half of the key the Daybreak stand-in's Crypto opens), those files with
 * HTTP Range support, and takes the analytics posts, kept in AnalyticsPosts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace VelviVo.Server
{
    public class InstallerServer
    {
        private const string Modulus = "qW20qCgjIV2jd/MCG8t6733GtMjTv7pmIDsyxzY5XJA+xDufNcCj2su4f68s42okp1C7bBvSgCR/OXzhggHOjFgf9SFkwxRTFAZiyy2Cor/WlZR2J5ms0bg0p0i8vm+KHPYWS2e4Q7Mr9ak5FqLVKm9SxBXclWwySwIEB8MyjEzY7nbxTSlucB+CjZQvtbYHQ4qltvslw/eRAlyL079HjbC530rFmb2rx6fjOEV+NmnxrBYLsMwgR/Zmwxi3PaLlcjfv6hxfG4+oC551FDUZFmRYMLfc85mEDOFYfkNdE7+0XTlO+A/RH4Id8gx1SyjngWqY09htqZcnGFV7o5tQWw==";
        private const string PrivateExponent = "LLQxkpzkiA048JFB4SuTSFWbdF/43wHDqIV2JHH+OJomtYg1ve0STsyp5abG5UpAWZVHnoLIy97VYsm8hp0LbqRh6j/hYkeelA4LSyi6605KxDTj6Bb4Lm24FttuUaEEhBe6UjMPv20rECqSUZKtRAETiYFrLlHaA0iI37N1RuchvLR9K4FJcqRiJkBk0FzYUBIalglcKi2qWeg8nZoOsR3FGN1UQ5Pg0z9Kvw+NEqUX2l+9ru1vZXX4vvP6JcAk1MRxitGt/Z37W1WFMe+5GIalcYkrybccQd5ixWR3F5jXFF0A7RGTsqAKCPp2FbxafwaaAMShHy97bYD3brWhYQ==";

        private readonly string _filesDir;
        private readonly TcpListener _listener;

        public int Port { get; }
        public string BaseUrl => $"http://127.0.0.1:{Port}/";
        public string ConfigUrl => BaseUrl + "bootstrap_installer_config";
        public string AnalyticsUrl => BaseUrl + "logging_client_events";

        /// <summary>Bodies of the analytics posts received, in order (lock it to read while running).</summary>
        public List<string> AnalyticsPosts { get; } = new List<string>();
        /// <summary>Every request as "METHOD path?query [Range]" (lock it to read while running).</summary>
        public List<string> Requests { get; } = new List<string>();
        /// <summary>When set, the next file response stops after this many bytes and drops the connection.</summary>
        public long? CutAfter { get; set; }
        /// <summary>When set, file responses carry no Content-Length: the body ends when the connection closes.</summary>
        public bool OmitLength { get; set; }

        /// <summary>Port 0 picks a free port.</summary>
        public InstallerServer(string filesDir, int port)
        {
            _filesDir = filesDir;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        }

        public void Start()
        {
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = _listener.AcceptTcpClient();
                        new Thread(() => Handle(client)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception) { } // Stop() ends AcceptTcpClient.
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        /// <summary>
        /// One HTTP/1.1 request a connection: the request line and headers, a Content-Length body, then the answer and close.
        /// </summary>
        private void Handle(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    var head = new List<byte>();
                    while (head.Count < 4 || head[head.Count - 1] != '\n' || head[head.Count - 3] != '\n')
                    {
                        var b = stream.ReadByte();
                        if (b < 0)
                            return;
                        head.Add((byte)b);
                    }
                    var lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    var parts = lines[0].Split(' ');
                    var headers = lines.Skip(1).Select(l => l.Split(new[] { ':' }, 2))
                        .ToDictionary(h => h[0].Trim().ToLowerInvariant(), h => h[1].Trim());
                    headers.TryGetValue("range", out var range);
                    lock (Requests)
                        Requests.Add($"{parts[0]} {parts[1]} {range}".TrimEnd());

                    var path = parts[1].Split('?')[0];
                    if (parts[0] == "POST")
                    {
                        if (headers.ContainsKey("expect"))
                            Send(stream, "100 Continue", null, null, null);
                        var body = new byte[headers.TryGetValue("content-length", out var length) ? int.Parse(length) : 0];
                        for (int read = 0, n; read < body.Length && (n = stream.Read(body, read, body.Length - read)) > 0; read += n) { }
                        lock (AnalyticsPosts)
                            AnalyticsPosts.Add(Encoding.UTF8.GetString(body));
                        Send(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes("{\"success\":true}"), null);
                    }
                    else if (path == "/bootstrap_installer_config")
                        Send(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes(BuildConfig()), null);
                    else if (path.StartsWith("/files/") && File.Exists(FilePath(path)))
                        SendFile(stream, range, FilePath(path));
                    else
                        Send(stream, "404 Not Found", null, new byte[0], null);
                }
                catch (Exception) { } // The client went away.
            }
        }

        private string FilePath(string path)
        {
            return Path.Combine(_filesDir, Path.GetFileName(Uri.UnescapeDataString(path.Substring("/files/".Length))));
        }

        /// <summary>
        /// Writes the status line, headers and the first `count` bytes of the body (all of it when null); a null body sends
        /// the status line alone, as 100 Continue wants; sendLength false leaves out the Content-Length header.
        /// </summary>
        private static void Send(Stream stream, string status, string contentType, byte[] body, string contentRange,
            int offset = 0, long? length = null, long? count = null, bool sendLength = true)
        {
            var head = $"HTTP/1.1 {status}\r\n";
            if (body != null)
            {
                if (sendLength)
                    head += $"Content-Length: {length ?? body.Length}\r\n";
                head += "Connection: close\r\n";
                if (contentType != null)
                    head += $"Content-Type: {contentType}\r\n";
                if (contentRange != null)
                    head += $"Content-Range: {contentRange}\r\n";
            }
            var bytes = Encoding.ASCII.GetBytes(head + "\r\n");
            stream.Write(bytes, 0, bytes.Length);
            if (body != null)
                stream.Write(body, offset, (int)(count ?? length ?? body.Length));
            stream.Flush();
        }

        /// <summary>
        /// Answers "Range: bytes=start-[end]" with 206 and Content-Range, else 200 with the whole file.
        /// </summary>
        private void SendFile(Stream stream, string range, string file)
        {
            var data = File.ReadAllBytes(file);
            long start = 0, end = data.Length - 1;
            string status = "200 OK", contentRange = null;
            if (range != null && range.StartsWith("bytes="))
            {
                var parts = range.Substring(6).Split('-');
                start = long.Parse(parts[0]);
                if (parts[1] != "")
                    end = Math.Min(end, long.Parse(parts[1]));
                if (start > end)
                {
                    Send(stream, "416 Range Not Satisfiable", null, new byte[0], $"bytes */{data.Length}");
                    return;
                }
                status = "206 Partial Content";
                contentRange = $"bytes {start}-{end}/{data.Length}";
            }

            // A cut response promises the whole length, sends part of it and drops the connection.
            var cut = CutAfter;
            CutAfter = null;
            Send(stream, status, "application/octet-stream", data, contentRange, (int)start, end - start + 1,
                cut.HasValue && cut < end - start + 1 ? cut : null, !OmitLength);
        }

        /// <summary>
        /// The gestalt 1 config: *.wmv is the teaser video, *.exe a redistributable, every other file an
        /// application; canonical names are the file names without extension, sizes are strings.
        /// </summary>
        private string BuildConfig()
        {
            var applications = new List<object>();
            var redistributables = new List<object>();
            var config = new Dictionary<string, object>
            {
                ["gestalt_version"] = "1",
                ["applications"] = applications,
                ["redistributables"] = redistributables
            };
            foreach (var file in Directory.GetFiles(_filesDir).OrderBy(f => f))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                var size = new FileInfo(file).Length.ToString();
                var uri = BaseUrl + "files/" + Uri.EscapeDataString(Path.GetFileName(file));
                switch (Path.GetExtension(file).ToLowerInvariant())
                {
                    case ".wmv":
                        config["video"] = new Dictionary<string, object> { ["uri"] = uri, ["size"] = size, ["duration_ms"] = "1000" };
                        break;
                    case ".exe":
                        redistributables.Add(new Dictionary<string, object>
                        {
                            ["uri"] = uri, ["canonical_name"] = name, ["size"] = size, ["arguments"] = "/quiet",
                            ["signature"] = Sign(file), ["name"] = name, ["id"] = name
                        });
                        break;
                    default:
                        applications.Add(new Dictionary<string, object>
                        {
                            ["uri"] = uri, ["canonical_name"] = name, ["packed"] = size, ["unpacked"] = size, ["signature"] = Sign(file)
                        });
                        break;
                }
            }
            return new JavaScriptSerializer().Serialize(config);
        }

        /// <summary>
        /// base64 of (m^d mod n) big-endian, m = 00 01 FF..FF 00 || lower-case hex SHA-256 of the file.
        /// </summary>
        public static string Sign(string file)
        {
            string hash;
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(file))
                hash = string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));

            var modulus = Convert.FromBase64String(Modulus);
            int k = modulus.Length;
            var block = new byte[] { 0, 1 }.Concat(Enumerable.Repeat((byte)0xFF, k - 3 - hash.Length))
                .Concat(new byte[] { 0 }).Concat(Encoding.ASCII.GetBytes(hash)).ToArray();

            var s = BigInteger.ModPow(ToUnsigned(block), ToUnsigned(Convert.FromBase64String(PrivateExponent)), ToUnsigned(modulus));
            var bytes = s.ToByteArray().Concat(new byte[k]).Take(k).Reverse().ToArray();
            return Convert.ToBase64String(bytes);
        }

        private static BigInteger ToUnsigned(byte[] bigEndianBytes)
        {
            return new BigInteger(bigEndianBytes.Reverse().Concat(new byte[] { 0 }).ToArray());
        }
    }
}
