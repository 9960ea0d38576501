// Stand-in für den Update-Server der Firma, auf 127.0.0.1: liefert aus einem Datenordner
// {Basis}{Paket}/info.json und download.php?PackageName=…&AppName=…[&Sonderupdate=True], das die APK
// des Pakets mit ihrer Content-Length schickt (das Sonderupdate aus Sonder_Update/), und 404 für
// alles, was der Ordner nicht hat.
using System.Net;
using System.Net.Sockets;

namespace UpdateServer
{
    public sealed class UpdateServer : IDisposable
    {
        private readonly HttpListener listener = new();
        private readonly string datenOrdner;
        private readonly Action<string> protokoll;

        public UpdateServer(string datenOrdner, Action<string> protokoll)
        {
            this.datenOrdner = Path.GetFullPath(datenOrdner);
            this.protokoll = protokoll;
            var frei = new TcpListener(IPAddress.Loopback, 0);
            frei.Start();
            int port = ((IPEndPoint)frei.LocalEndpoint).Port;
            frei.Stop();
            BasisAdresse = $"http://127.0.0.1:{port}/dl/";
            listener.Prefixes.Add(BasisAdresse);
            listener.Start();
            Task.Run(Bedienen);
        }

        /// <summary>Entspricht Konstanten.ServerBasePath; download.php liegt darunter.</summary>
        public string BasisAdresse { get; }

        private async Task Bedienen()
        {
            while (listener.IsListening)
            {
                var kontext = await listener.GetContextAsync();
                var anfrage = kontext.Request.Url;
                string pfad = Path.Combine(datenOrdner, Uri.UnescapeDataString(anfrage.AbsolutePath["/dl/".Length..]));
                if (anfrage.AbsolutePath.EndsWith("/download.php"))
                {
                    string paket = kontext.Request.QueryString["PackageName"];
                    string ordner = kontext.Request.QueryString["Sonderupdate"] == "True" ? Path.Combine(datenOrdner, "Sonder_Update") : datenOrdner;
                    pfad = Path.Combine(ordner, paket ?? "", paket + ".apk");
                }
                kontext.Response.StatusCode = File.Exists(pfad) ? 200 : 404;
                if (anfrage.AbsolutePath.EndsWith("/download.php") || !File.Exists(pfad))
                    protokoll($"Server: GET {anfrage.PathAndQuery} → {kontext.Response.StatusCode}");
                if (File.Exists(pfad))
                {
                    var inhalt = await File.ReadAllBytesAsync(pfad);
                    kontext.Response.ContentLength64 = inhalt.Length;
                    await kontext.Response.OutputStream.WriteAsync(inhalt);
                }
                kontext.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}
