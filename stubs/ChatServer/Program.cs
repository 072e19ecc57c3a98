// The chat server stand-in as a program: ChatServer [port] [certificate.pem]; the port defaults to
// CHATSERVER_PORT or 6697. Each standard-input line "viewer: text" is posted to the channel as that viewer's chat.
using System;
using System.Threading;

namespace ChatServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string portText = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("CHATSERVER_PORT");
            IrcChatServer server = new IrcChatServer();
            server.LineReceived += line => Console.WriteLine("> " + line);
            server.Start(string.IsNullOrEmpty(portText) ? 6697 : int.Parse(portText), args.Length > 1 ? args[1] : null);
            Console.WriteLine($"Chat server listening on localhost:{server.Port} (TLS).");
            Console.WriteLine($"Certificate (PEM): {server.CertificatePemPath} (trust it in the client with SSL_CERT_FILE={server.CertificatePemPath})");
            Console.WriteLine("Type 'viewer: text' to post a viewer's chat line to the channel.");
            string input;
            while ((input = Console.ReadLine()) != null)
            {
                int colon = input.IndexOf(':');
                if (colon > 0) server.Post(input.Substring(0, colon).Trim(), input.Substring(colon + 1).Trim());
                else if (input.Length > 0) Console.WriteLine("Usage: viewer: text");
            }
            // Without more input it keeps serving until it is stopped (Ctrl+C).
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
