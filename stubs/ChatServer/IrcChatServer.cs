// Stand-in for the chat service's IRC server: TLS on loopback with a self-signed certificate for localhost.
// It answers the login with a welcome, JOIN with the join line to the channel's members, relays PRIVMSG,
// answers PING with PONG, and keeps every line the clients send.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace ChatServer
{
    public sealed class IrcChatServer
    {
        private sealed class Client
        {
            public TcpClient Tcp;
            public Stream Stream;
            public string Nick = "*";
            public readonly HashSet<string> Channels = new HashSet<string>();
        }

        private static readonly object s_certLock = new object();
        private static X509Certificate2 s_certificate;

        private readonly object _lock = new object();
        private readonly List<Client> _clients = new List<Client>();
        private readonly List<string> _received = new List<string>();
        private TcpListener _listener;

        /// <summary>Where Start writes the certificate by default: one file per process, the same certificate for every server in it.</summary>
        public static string DefaultCertificatePemPath => Path.Combine(Path.GetTempPath(), $"chatserver-{Environment.ProcessId}.pem");

        public int Port { get; private set; }

        public string CertificatePemPath { get; private set; }

        /// <summary>Raised (on a connection's thread) with each line a client sends.</summary>
        public event Action<string> LineReceived;

        /// <summary>Every line the clients sent so far, in order.</summary>
        public string[] ReceivedLines
        {
            get { lock (_received) return _received.ToArray(); }
        }

        /// <summary>Listens on loopback (port 0: an ephemeral port) and writes the certificate as PEM.</summary>
        public void Start(int port = 0, string certificatePemPath = null)
        {
            CertificatePemPath = certificatePemPath ?? DefaultCertificatePemPath;
            File.WriteAllText(CertificatePemPath, Certificate.ExportCertificatePem() + "\n");
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true, Name = "ChatServer accept" }.Start();
        }

        public void Stop()
        {
            _listener?.Stop();
            lock (_lock)
            {
                foreach (Client client in _clients) client.Tcp.Dispose();
                _clients.Clear();
            }
        }

        /// <summary>Sends a viewer's chat line to the members of every channel.</summary>
        public void Post(string viewer, string text)
        {
            lock (_lock)
                foreach (string c in _clients.SelectMany(x => x.Channels).Distinct().ToList())
                    SendToChannel(c, $":{viewer}!{viewer}@localhost PRIVMSG {c} :{text}", null);
        }

        /// <summary>Sends a line as it is to every connected client.</summary>
        public void SendRaw(string line)
        {
            lock (_lock)
                foreach (Client client in _clients) Send(client, line);
        }

        /// <summary>The first received line that matches, waiting up to 10 s; null if none came.</summary>
        public string WaitForLine(Func<string, bool> match)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            lock (_received)
            {
                while (true)
                {
                    string found = _received.FirstOrDefault(match);
                    int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                    if (found != null || left <= 0) return found;
                    Monitor.Wait(_received, left);
                }
            }
        }

        private static X509Certificate2 Certificate
        {
            get
            {
                lock (s_certLock)
                {
                    if (s_certificate != null) return s_certificate;
                    using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                    CertificateRequest request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
                    SubjectAlternativeNameBuilder san = new SubjectAlternativeNameBuilder();
                    san.AddDnsName("localhost");
                    request.CertificateExtensions.Add(san.Build());
                    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                    using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
                    // Re-imported from PFX so that TLS on Linux can use the ephemeral key.
                    return s_certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
                }
            }
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient tcp;
                try { tcp = _listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => Serve(tcp)) { IsBackground = true, Name = "ChatServer client" }.Start();
            }
        }

        private void Serve(TcpClient tcp)
        {
            Client client = new Client { Tcp = tcp };
            try
            {
                SslStream ssl = new SslStream(tcp.GetStream());
                ssl.AuthenticateAsServer(Certificate);
                client.Stream = ssl;
                lock (_lock) _clients.Add(client);
                StreamReader reader = new StreamReader(ssl, new UTF8Encoding(false));
                string line;
                while ((line = reader.ReadLine()) != null && Handle(client, line)) { }
            }
            catch (Exception) { } // a failed handshake or a dropped connection ends it
            finally
            {
                lock (_lock)
                {
                    foreach (string channel in client.Channels) SendToChannel(channel, $":{client.Nick}!{client.Nick}@localhost PART {channel}", client);
                    _clients.Remove(client);
                }
                tcp.Dispose();
            }
        }

        /// <summary>Answers one client line; false ends the connection.</summary>
        private bool Handle(Client client, string line)
        {
            lock (_received)
            {
                _received.Add(line);
                Monitor.PulseAll(_received);
            }
            LineReceived?.Invoke(line);
            // COMMAND param... [:trailing]
            List<string> parameters = new List<string>();
            string[] parts = line.Split(' ', 2);
            string command = parts[0].ToUpperInvariant();
            for (string rest = parts.Length > 1 ? parts[1] : ""; rest.Length > 0;)
            {
                parts = rest.StartsWith(':') ? new[] { rest.Substring(1) } : rest.Split(' ', 2);
                parameters.Add(parts[0]);
                rest = parts.Length > 1 ? parts[1] : "";
            }
            string first = parameters.FirstOrDefault() ?? "";
            string trailing = parameters.LastOrDefault() ?? "";
            string prefix = $":{client.Nick}!{client.Nick}@localhost";
            lock (_lock)
            {
                // Any command not listed below, such as CAP, gets no reply at all, whereas an IRC
                // server answers a CAP request and replies 421 to an unknown command.
                switch (command)
                {
                    // An IRC server registers a client only after both NICK and USER, and sends
                    // the 001 welcome once; this stub sends it on NICK alone, again on every NICK,
                    // and ignores USER.
                    case "NICK":
                        client.Nick = first;
                        Send(client, $":localhost 001 {client.Nick} :Welcome, {client.Nick}!");
                        break;
                    // An IRC server follows the JOIN echo with the channel's topic and name list
                    // (353 and 366); this stub sends only the JOIN line.
                    case "JOIN":
                        foreach (string channel in first.Split(',', StringSplitOptions.RemoveEmptyEntries))
                            if (client.Channels.Add(channel)) SendToChannel(channel, $"{prefix} JOIN {channel}", null);
                        break;
                    case "PART":
                        foreach (string channel in first.Split(',', StringSplitOptions.RemoveEmptyEntries))
                            if (client.Channels.Contains(channel))
                            {
                                SendToChannel(channel, $"{prefix} PART {channel}", null);
                                client.Channels.Remove(channel);
                            }
                        break;
                    case "PRIVMSG":
                        if (first.StartsWith('#')) SendToChannel(first, $"{prefix} PRIVMSG {first} :{trailing}", client);
                        else foreach (Client to in _clients.Where(c => c.Nick == first)) Send(to, $"{prefix} PRIVMSG {first} :{trailing}");
                        break;
                    case "PING":
                        Send(client, $":localhost PONG localhost :{trailing}");
                        break;
                    // An IRC server acknowledges QUIT with an ERROR line before closing and tells
                    // the channels QUIT; here the connection just ends, and Serve tells each
                    // channel PART instead.
                    case "QUIT":
                        return false;
                }
            }
            return true;
        }

        private void SendToChannel(string channel, string line, Client except)
        {
            foreach (Client client in _clients.Where(c => c != except && c.Channels.Contains(channel))) Send(client, line);
        }

        private static void Send(Client client, string line)
        {
            try { client.Stream.Write(Encoding.UTF8.GetBytes(line + "\r\n")); }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
        }
    }
}
