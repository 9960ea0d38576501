namespace WelnoZa.Platforms.Android.Klassen.Download
{

    using System.Collections;
    using WelnoZa.Platforms.Android.Klassen.ApkDefinition;
    using WelnoZa.Platforms.Android.Klassen.Enums;
    using WelnoZa.Platforms.Android.Klassen.Installation;
    using WelnoZa.Platforms.Android.Klassen.Logging;
    using Serilog;


    /// <summary>
    /// Downloads queued APKs one at a time into the cache. CachePathObserver picks up each finished
    /// file.
    /// </summary>
    public class Downloader
    {
        private static Serilog.ILogger Logger = CustomLogger.Logger.ForContext<Downloader>();
        /// <summary>
        /// Computed once, when the type is initialised, from the network active at that moment.
        /// </summary>
        private static int DownloadBuffer = GetDownloadBufferSize();
        private const string AnyDeskDownloadURL = "https://download.anydesk.com/anydesk.apk";
        public static Queue<WelnoZa.Platforms.Android.Klassen.ApkDefinition.Apk> DownloadQueue = new Queue<WelnoZa.Platforms.Android.Klassen.ApkDefinition.Apk>();
        public static bool DownloadLäuft { get; private set; } = false;
        public static bool IstInternetVerfügbar { get => Microsoft.Maui.Networking.Connectivity.Current.NetworkAccess == Microsoft.Maui.Networking.NetworkAccess.Internet; private set => IstInternetVerfügbar = value; }

        /// <summary>
        /// True while any app in ApkInstaller_Modell.ListApps is waiting for or running a download,
        /// independent of DownloadQueue itself.
        /// </summary>
        public static bool AreDownloadsQueuedOrRunning => ApkInstaller_Modell.ListApps.Any(x => x.DownloadInWarteschlange || x.DownloadLäuft);

        public Downloader() {}

        /// <summary>
        /// Apk der Download-Queue hinzufügen
        /// </summary>
        /// <param name="app"></param>
        public static void AddToDownloadQueue(WelnoZa.Platforms.Android.Klassen.ApkDefinition.Apk app)
        {
            CustomLogger.TraceStart("AddToDownloadQueue", Logger);
            CustomLogger.Information("App: {Name:l} Package: {PackageName:l}", Logger, app.Name, app.PackageName);

            // Füge die APK der Download-Queue hinzu
            // Sonderfall: Wenn es sich um ein SonderUpdate handelt, muss dieses als erstes heruntergeladen und installiert werden
            if (app.SonderUpdate)
            {
                // ToList is needed before Clear because Prepend is lazy and would otherwise
                // enumerate the already emptied queue. The result puts the SonderUpdate app first,
                // followed by the old order.
                var previousApks = DownloadQueue.Prepend(app).ToList();
                DownloadQueue.Clear();
                previousApks.ForEach(x => DownloadQueue.Enqueue(x));
            }
            else
            {
                DownloadQueue.Enqueue(app);
            }
            // Set in both branches so AreDownloadsQueuedOrRunning stays true until the download
            // starts and runs.
            app.DownloadInWarteschlange = true;
            CustomLogger.TraceStop("AddToDownloadQueue", Logger);
        }

        /// <summary>
        /// Download-Queue abarbeiten
        /// </summary>
        public static async Task DownloadAsync()
        {
            CustomLogger.TraceStart("DownloadAsync", Logger);

            // Re-entrant calls return at once. The running call works off the rest of the queue
            // when it ends.
            if (DownloadLäuft) return;
            DownloadLäuft = true;
            // The queue must not be empty here, because Dequeue throws otherwise.
            CustomLogger.Information("DownloadLäuft: {DownloadLäuft:l}", Logger, DownloadLäuft);

            // 1. Apk des aktiv herunterladen
            Apk app = DownloadQueue.Dequeue();
            
            Apk.LogApkProperties(app);

            // 2. entferne die App aus der Obesrvor-Queue (um Endlos-Events zu verhindern)
            CachePathObserver.RemoveDownloadingAppsFromList(app.Name);
            
            app.DownloadInWarteschlange = false;
            app.DownloadLäuft = true;

            // 3. aktiviere den FileObserver für den Cache-Ordner
            ApkInstaller_Modell.StartCacheObserver(app);

            #region download
            if (IstInternetVerfügbar)
            {
                try
                {
                    using (HttpClient client = new HttpClient())
                    {
                        // ResponseHeadersRead returns once the headers arrive, so the body is
                        // streamed in chunks below instead of being buffered in memory.
                        using (HttpResponseMessage response = await client.GetAsync(GetLink(app), HttpCompletionOption.ResponseHeadersRead))
                        {
                            try
                            {
                                // prüfe ob der Download erfolgreich war
                                try
                                {
                                    response.EnsureSuccessStatusCode();
                                }
                                catch (Exception e)
                                {
                                    app.DownloadLäuft = false;
                                    // The flag must be cleared before the recursive call,
                                    // otherwise the guard at the top of DownloadAsync returns
                                    // immediately.
                                    DownloadLäuft = false;
                                    // ohne Datei kein CloseWrite: die App aus der Observer-Liste nehmen,
                                    // sonst gilt die nächste fertige Datei als ihre
                                    CachePathObserver.RemoveDownloadingAppsFromList(app.Name);
                                    CustomLogger.Error(e, Logger);
                                    CustomLogger.TraceStop("DownloadAsync", Logger);

                                    // liegt ein Download im Queue vor dann starte den nächsten Download
                                    if (DownloadQueue.Count != 0)
                                    {
                                        // Herunterladen der APK via await rekursiv aufrufbar
                                        await DownloadAsync();
                                    }
                                    return;
                                }

                                // die Download Größe von der ersten Response "Content-Length" ...
                                int content_length = int.Parse(response.Content.Headers.First(h => h.Key.Equals("Content-Length")).Value.First());

                                // Content-Length must be present and fit in an int, otherwise
                                // First or int.Parse throws into the catch below. FileMode.Create
                                // overwrites an earlier file at the same path. Closing the stream
                                // raises the CloseWrite the observer waits for.
                                using (var contentStream = await response.Content.ReadAsStreamAsync())
                                using (Stream downloadStream =
                                    new FileStream(app.DownloadSavePath, FileMode.Create, FileAccess.Write, FileShare.None, DownloadBuffer, true))
                                {
                                    // Variablen initialisieren
                                    long totalRead = 0;
                                    long totalReads = 0;
                                    bool isMoreToRead = true;
                                    byte[] buffer = new byte[DownloadBuffer];

                                    while (isMoreToRead)
                                    {
                                        int read = await contentStream.ReadAsync(buffer, 0, DownloadBuffer);

                                        if (read == 0)
                                        {
                                            isMoreToRead = false;
                                        }
                                        else
                                        {
                                            await downloadStream.WriteAsync(buffer, 0, read);

                                            // Progress example: Content-Length 2,000,000 with
                                            // 500,000 bytes read gives 100.0 / 2,000,000 * 500,000
                                            // = 25.00.
                                            totalRead += read;
                                            totalReads += 1;

                                            // berechne den Aktuellen Prozentsatz...
                                            double prog = Math.Round(100.0 / content_length * totalRead, 2);

                                            // ProgressBar auf den neuen Wert setzen
                                            app.DownloadProgress = prog;
                                        }
                                    }

                                    // setze das Flag für die App auf Download fertig
                                    app.DownloadAbgeschlossen = true;
                                    app.DownloadLäuft = false;

                                    // flush and close the streams
                                    await downloadStream.FlushAsync();
                                    downloadStream.Close();
                                }
                            }
                            catch (Exception ex)
                            {
                                app.DownloadLäuft = false;

                                // falls der Download aufgrund eines Fehlers abgebrochen wird,
                                // muss die teilweise heruntergeladene Datei gelöscht werden...
                                app.ArchiveAusCacheLöschen();
                                CustomLogger.Error(ex, Logger);
                                CustomLogger.TraceStop("DownloadAsync", Logger);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Netzwerkfehler oder Timeout vor der Antwort: ohne Datei kein CloseWrite, die App
                    // verlässt die Observer-Liste, und der nächste Download kann starten
                    app.DownloadLäuft = false;
                    CachePathObserver.RemoveDownloadingAppsFromList(app.Name);
                    CustomLogger.Error(ex, Logger);
                }

            }
            else
            {
                // ohne Internet kein Download: die App gilt nicht länger als ladend
                app.DownloadLäuft = false;
                CachePathObserver.RemoveDownloadingAppsFromList(app.Name);
            }
            #endregion

            // nach dem vollständigen Download die Var auf false setzen, für manuelle erneute starts
            DownloadLäuft = false;

            // liegt ein Download im Queue vor dann starte den nächsten Download
            if (DownloadQueue.Count != 0)
            {
                // Herunterladen der APK via await rekursiv aufrufbar
                await DownloadAsync();
            }

            CustomLogger.TraceStop("DownloadAsync", Logger);
        }

        // Hilfmethoden
        private static int GetDownloadBufferSize()
        {
            using (var connectivityManager = MainActivity.ConnectivityManager)
            {
                // Integer division by 1000 turns any bandwidth under 1000 Kbps, or no active
                // network, into 0, and that falls back to 4096. Example: 100,000 Kbps gives 100,
                // then 100 / 8.388608 / 8.388608 ≈ 1.421, then × 10240 ≈ 14551 bytes.
                int buffer = (int)Math.Round(Math.Round(((connectivityManager.GetNetworkCapabilities(connectivityManager.ActiveNetwork)?.LinkDownstreamBandwidthKbps ?? 0) / 1000) / 8.388608 / 8.388608, 3) * 1024 * 10, 0);
                if (buffer == 0) buffer = 4096;
                return buffer;
            }
        }

        /// <summary>
        /// Erstellt anhand der übergebenen Apk die zugehörige URL, um die Datei herunterzuladen
        /// </summary>
        /// <param name="apk"></param>
        /// <returns></returns>
        private static string GetLink(Apk apk)
        {
            string link = string.Empty;

            // One app type uses a fixed download URL. All others go through the download script
            // with query parameters.
            if (apk.AppType == eApps.AnyDesk)
            {
                link = AnyDeskDownloadURL;
            }
            else
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // Hashtable keeps no fixed key order, so the order of the parameters in the URL
                // can vary.
                Hashtable htGET = new Hashtable
                {
                    { "PackageName", apk.PackageName },
                    { "AppName", ApkInstaller_Modell.lstPackages[apk.PackageName][0] }
                };

                if (apk.SonderUpdate)
                {
                    // The bool is appended through ToString, giving "True".
                    htGET.Add("Sonderupdate", apk.SonderUpdate);
                }

                IDictionaryEnumerator postKeys = htGET.GetEnumerator();

                sb.Append(Konstanten.DownloadPhpPfad);

                while (postKeys.MoveNext())
                {
                    sb.Append(postKeys.Key);
                    sb.Append("=");
                    sb.Append(postKeys.Value);
                    sb.Append("&");
                }
                link = sb.ToString();
                // Every pair ends with "&", so the last one is trimmed. For example,
                // "PackageName=a&AppName=b&" becomes "PackageName=a&AppName=b".
                if (link.EndsWith("&")) link = link.Remove(link.Length - 1, 1);
            }
            return link;
        }
    }
}
