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
        private readonly HttpListener _listener = new HttpListener();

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

        /// <summary>Port 0 picks a free port.</summary>
        public InstallerServer(string filesDir, int port)
        {
            _filesDir = filesDir;
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            _listener.Prefixes.Add(BaseUrl);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var context = _listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Handle(context));
                    }
                }
                catch (Exception) { } // Stop() ends GetContext.
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            lock (Requests)
                Requests.Add($"{request.HttpMethod} {request.Url.PathAndQuery} {request.Headers["Range"]}".TrimEnd());
            try
            {
                var path = request.Url.AbsolutePath;
                if (request.HttpMethod == "POST")
                {
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        var body = reader.ReadToEnd();
                        lock (AnalyticsPosts)
                            AnalyticsPosts.Add(body);
                    }
                    Write(response, "{\"success\":true}");
                }
                else if (path == "/bootstrap_installer_config")
                {
                    Write(response, BuildConfig());
                }
                else if (path.StartsWith("/files/") && File.Exists(FilePath(path)))
                {
                    SendFile(request, response, FilePath(path));
                }
                else
                {
                    response.StatusCode = 404;
                    response.Close();
                }
            }
            catch (Exception)
            {
                response.Abort();
            }
        }

        private string FilePath(string path)
        {
            return Path.Combine(_filesDir, Path.GetFileName(Uri.UnescapeDataString(path.Substring("/files/".Length))));
        }

        private static void Write(HttpListenerResponse response, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        /// <summary>
        /// Answers "Range: bytes=start-[end]" with 206 and Content-Range, else 200 with the whole file.
        /// </summary>
        private void SendFile(HttpListenerRequest request, HttpListenerResponse response, string file)
        {
            var data = File.ReadAllBytes(file);
            long start = 0, end = data.Length - 1;
            var range = request.Headers["Range"];
            if (range != null && range.StartsWith("bytes="))
            {
                var parts = range.Substring(6).Split('-');
                start = long.Parse(parts[0]);
                if (parts[1] != "")
                    end = Math.Min(end, long.Parse(parts[1]));
                if (start > end)
                {
                    response.StatusCode = 416;
                    response.AddHeader("Content-Range", $"bytes */{data.Length}");
                    response.Close();
                    return;
                }
                response.StatusCode = 206;
                response.AddHeader("Content-Range", $"bytes {start}-{end}/{data.Length}");
            }
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = end - start + 1;

            var cut = CutAfter;
            CutAfter = null;
            if (cut.HasValue && cut < end - start + 1)
            {
                response.OutputStream.Write(data, (int)start, (int)cut);
                response.OutputStream.Flush();
                response.Abort();
                return;
            }
            response.OutputStream.Write(data, (int)start, (int)(end - start + 1));
            response.Close();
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
