// Stand-in for the key-injection web services, which command the reader and cannot be had on
// this machine. Start() runs an HttpListener on 127.0.0.1 at a free port in this process and
// routes every https request of the process to it, the named host kept as the first path
// segment, so that no request leaves the machine. It serves the readers and GetCustomKeys users
// listed in rki-server.txt. Each reply is built from the request, in the layout that the
// exchange reading it parses; a reader serial number that is not listed gets the exchange's
// failure reply, with the text "UNKNOWN SERIAL". The round that closes an exchange must carry the
// reader's answer to a key verification command, or it gets the failure reply "NOT VERIFIED".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace KeyInjectionServices
{
    public static class KeyInjectionServer
    {
        /// <summary>Marker of the key data that the services hand to the reader.</summary>
        private const string KeyDataMarker = "4B49";
        /// <summary>Marker of the certificate data that the services hand to the reader.</summary>
        private const string CertificateMarker = "4B43";
        private const string KeyRequest = IDTechPKI.RKI.KeyRequestMarker;
        private const string KeyVerification = IDTechPKI.RKI.KeyVerificationMarker;

        private static readonly object sync = new object();
        private static HttpListener listener;
        private static readonly List<string> serials = new List<string>();
        /// <summary>Readers whose IDG2_URL verification the services answer with their retry reply.</summary>
        private static readonly List<string> retrySerials = new List<string>();
        private static readonly Dictionary<string, string[]> users = new Dictionary<string, string[]>();

        private static readonly string[] symmetricPrefixes =
        {
            "method=pkitest.rki_cale&serialnum=", "<PublicKey><KeyType>", "<KEYING><KSN>", "<VERIFY><KSN>",
            "0328", "0329", "0330", "rkirevb_serial=", "HashId=", "lf="
        };
        private static readonly string[] apiPrefixes =
        {
            "CGN~", "CGN3~", "CGN3R~", "KSN=", "ika0rd03", "ika0rd02", "ika0rd06", "020202F2", "020702F7", "803C000000", ""
        };
        /// <summary>The closing rounds told by prefix; CALE's and IDG's are told by their data.</summary>
        private static readonly string[] verificationPrefixes = { "<VERIFY><KSN>", "ika0rd06", "803C000000" };

        /// <summary>The address the services listen on.</summary>
        private static string baseAddress;

        /// <summary>Starts the services once per process and routes https requests to them.</summary>
        public static void Start()
        {
            lock (sync)
            {
                if (listener != null)
                {
                    return;
                }
                LoadData();
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                baseAddress = "http://127.0.0.1:" + port + "/";
                listener = new HttpListener();
                listener.Prefixes.Add(baseAddress);
                listener.Start();
                new Thread(Serve) { IsBackground = true }.Start();
                WebRequest.RegisterPrefix("https", new Router());
            }
        }

        private sealed class Router : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                return WebRequest.CreateHttp(baseAddress + uri.Host + uri.PathAndQuery);
            }
        }

        private static void LoadData()
        {
            using (Stream stream = typeof(KeyInjectionServer).Assembly.GetManifestResourceStream("rki-server.txt"))
            using (StreamReader reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length > 1 && words[0] == "serial")
                    {
                        serials.Add(words[1]);
                        if (words.Length > 2 && words[2] == "retry")
                        {
                            retrySerials.Add(words[1]);
                        }
                    }
                    else if (words.Length > 1 && words[0] == "user")
                    {
                        users[words[1]] = words.Skip(2).ToArray();
                    }
                }
            }
        }

        private static void Serve()
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string body;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                string[] path = context.Request.Url.AbsolutePath.Split(new[] { '/' }, 2, StringSplitOptions.RemoveEmptyEntries);
                string reply;
                context.Response.StatusCode = Answer(path[0], "/" + (path.Length > 1 ? path[1] : ""), body, out reply);
                context.Response.ContentType = "text/plain";
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        /// <summary>Finds the exchange from the path and the body's prefix, and answers it.</summary>
        private static int Answer(string host, string path, string body, out string reply)
        {
            if (path.Contains("get_custom_keys"))
            {
                string user = body.StartsWith("username=") ? Uri.UnescapeDataString(body.Substring(9)) : "";
                if (!users.ContainsKey(user))
                {
                    reply = "No custom keys for user " + user;
                    return 404;
                }
                reply = string.Concat(users[user].Select(key => key + "\r\n"));
                return 200;
            }
            string[] prefixes = null;
            if (path.Contains("/RKWT8/") || path.Contains("/RKWT10/"))
            {
                prefixes = symmetricPrefixes;
            }
            else if (path.StartsWith("/api/") || path.StartsWith("/API/"))
            {
                prefixes = apiPrefixes;
            }
            string prefix = prefixes == null ? (body.StartsWith("83") ? "83" : null) : prefixes.FirstOrDefault(p => body.StartsWith(p));
            if (prefix == null)
            {
                reply = "Unknown request";
                return 400;
            }
            string rest = body.Substring(prefix.Length);
            string serial = serials.FirstOrDefault(s => rest.StartsWith(s));
            if (serial == null)
            {
                reply = Failure(prefix, "UNKNOWN SERIAL");
                return 200;
            }
            string data = rest.Substring(serial.Length);
            // The services' own key data coming back means that the reader verified nothing.
            if ((verificationPrefixes.Contains(prefix) || data.StartsWith(KeyDataMarker)) && !data.StartsWith(KeyVerification))
            {
                reply = Failure(prefix, "NOT VERIFIED");
                return 200;
            }
            bool manufacturing = host == "api.rkitest.com" || (host == "rku.id.tech" && (path.EndsWith("/rkw.php") || path.EndsWith("/API_Local")));
            reply = Success(prefix, serial, data, manufacturing);
            return 200;
        }

        /// <summary>The reply to a known reader, built from its serial number and its data.</summary>
        private static string Success(string prefix, string serial, string data, bool manufacturing)
        {
            string hash = Hash(serial + data);
            switch (prefix)
            {
                case "CGN~":
                    return "PASS~00" + hash.Substring(0, 32) + "2C" + hash.Substring(32) + data;
                case "CGN3~":
                    // 0xB0 at byte 8, CGN_xml_key_length_offset, then the key length.
                    return "PASS~00" + hash.Substring(0, 32) + "2C" + hash.Substring(32, 14) + "B010" + data;
                case "CGN3R~":
                    return "PASS~00" + hash.Substring(0, 32);
                case "KSN=":
                    if (data.Contains("&BLOCK="))
                    {
                        return "RESPONSE:0000" + Fill("0", 15) + hash.Substring(0, 20) + Fill("0", 19) + "A0" + data.Replace("&BLOCK=", "") + ";";
                    }
                    if (data.StartsWith(KeyRequest))
                    {
                        return "RESPONSE:0000" + Fill("0", 15) + hash.Substring(0, 20) + "0" + "A0" + data + Fill("0", 14);
                    }
                    return "RESPONSE:0000" + Fill("0", 15) + hash.Substring(0, 20) + Fill("0", 14);
                case "ika0rd03":
                    return prefix + "9004" + "0000" + hash.Substring(0, 20) + KeyDataMarker + data;
                case "ika0rd02":
                    return prefix + "9002" + "0000" + hash.Substring(0, 20) + KeyDataMarker + data;
                case "ika0rd06":
                    return prefix + "9006" + Fill("0", 14) + hash.Substring(0, 2);
                case "020202F2":
                    return "0000" + (manufacturing ? "32" + hash.Substring(32) : "") + Fill("0", 22) + hash.Substring(0, 6) + KeyDataMarker + data;
                case "020702F7":
                    return "0000" + Fill("0", 22) + hash.Substring(0, 6) + KeyDataMarker + data;
                case "803C000000":
                    return retrySerials.Contains(serial) ? "0001" + "Error: Retry API " + Fill("0", 6) + hash : "0000" + hash;
                case "":
                    // IDG: the CSK, then the reader's key request, then its verification answer.
                    if (data.StartsWith(KeyRequest))
                    {
                        return "00" + hash.Substring(0, 8) + KeyDataMarker + data;
                    }
                    if (data.StartsWith(KeyVerification))
                    {
                        return "00" + hash;
                    }
                    return "00" + (manufacturing ? "016" + hash.Substring(48) : "") + hash.Substring(0, 8) + CertificateMarker + data;
                case "method=pkitest.rki_cale&serialnum=":
                    // CALE reads the last 41 characters of each reply.
                    if (data.StartsWith(KeyRequest))
                    {
                        return "0000" + KeyDataMarker + hash.Substring(0, 33);
                    }
                    if (data.StartsWith(KeyVerification))
                    {
                        return "00" + hash.Substring(0, 39);
                    }
                    return "<responsecode>0000000" + CertificateMarker + hash.Substring(0, 16);
                case "<PublicKey><KeyType>":
                    // A 64-character header, then status "00" at 532 of the reply.
                    return Fill("0", 74) + Fill(hash, 66) + "0000" + CertificateMarker + Fill(hash, 384) + "00";
                case "<KEYING><KSN>":
                    return Fill("0", 74) + Fill(hash, 66) + "0000" + KeyDataMarker + Fill(hash, 386) + "00";
                case "<VERIFY><KSN>":
                    return Fill("0", 72) + hash.Substring(0, 4) + Fill(hash, 448) + "00";
                case "0328":
                case "0329":
                case "0330":
                    return "9000" + hash;
                case "83":
                    return "83050" + hash + "0";
                default:
                    // RevB: the request's prefix, then status "00".
                    return prefix + "00" + hash;
            }
        }

        /// <summary>The failure reply with the given text, long enough for what its exchange reads.</summary>
        private static string Failure(string prefix, string text)
        {
            switch (prefix)
            {
                case "CGN~":
                case "CGN3~":
                case "CGN3R~":
                    return "FAIL~" + text;
                case "KSN=":
                    return "RESPONSE:9999 " + text;
                case "ika0rd03":
                case "ika0rd02":
                case "ika0rd06":
                    return prefix + "9999" + text;
                case "020202F2":
                case "020702F7":
                case "803C000000":
                    return ("9999" + text).PadRight(22);
                case "":
                    return "99" + text;
                case "method=pkitest.rki_cale&serialnum=":
                    return ("99" + text).PadRight(41);
                case "<PublicKey><KeyType>":
                case "<KEYING><KSN>":
                case "<VERIFY><KSN>":
                    return "99".PadRight(64) + text.PadRight(480);
                case "0328":
                case "0329":
                case "0330":
                    return "9999" + text;
                case "83":
                    return "83999" + text;
                default:
                    return prefix + "99" + text;
            }
        }

        /// <summary>SHA-256 of the text, in upper-case hex.</summary>
        private static string Hash(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("X2")));
            }
        }

        /// <summary>The text repeated to the given length.</summary>
        private static string Fill(string text, int length)
        {
            return string.Concat(Enumerable.Repeat(text, length / text.Length + 1)).Substring(0, length);
        }
    }
}
