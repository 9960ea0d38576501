namespace WelnoZa.Platforms.Android.Klassen.Download
{
    using WelnoZa.Platforms.Android.Klassen.ApkDefinition;
    using WelnoZa.Platforms.Android.Klassen.Installation;
    using WelnoZa.Platforms.Android.Klassen.Logging;
    using Serilog;

    /// <summary>
    /// Watches the cache folder and passes the oldest entry of ListDownloadingApps to the install
    /// queue on each finished write. Files are matched by list order, not by the event path, so
    /// entries must be added in download order.
    /// </summary>
    public class CachePathObserver : FileObserver
    {
        private static Serilog.ILogger Logger = CustomLogger.Logger.ForContext<CachePathObserver>();
        public static List<Apk> ListDownloadingApps;

        public CachePathObserver(string path, [GeneratedEnum] FileObserverEvents mask) : base(path, mask)
        {
            CustomLogger.Warning("Obsolete: {name:l}", Logger, "CachePathObserver(string path, [GeneratedEnum] FileObserverEvents mask)");
            // The list is static, so every new observer discards the entries collected by earlier
            // instances.
            ListDownloadingApps = new List<Apk>();
        }

        /// <summary>
        /// Called by FileObserver when a file event occurs.
        /// </summary>
        /// <param name="e"></param>
        /// <param name="path"></param>
        public override async void OnEvent([GeneratedEnum] FileObserverEvents e, string path)
        {
            // Stays null if the failure comes before the list is read, and the catch then removes
            // nothing.
            Apk apkModel = null;
            try
            {
                // prüfe ob das Event ausgelöst wurde, weil eine Datei im Cache-Verzeichnis fertig geschrieben wurde (also der Download abgeschlossen ist)
                if (e == FileObserverEvents.CloseWrite)
                {
                    // Only CloseWrite counts as a finished download. The entry taken next is
                    // always index 0. An empty list throws there, and the catch only logs it.
                    CustomLogger.TraceStart("OnEvent", Logger);

                    // hole das als erstes hinzugefügte App-Modell
                    apkModel = ListDownloadingApps[0];

                    CustomLogger.Information("Apkname: {Name:l}", Logger, apkModel.Name);

                    // setze die Model-Werte
                    apkModel.DownloadInWarteschlange = false;
                    // Clearing both download flags before the check below lets
                    // AreDownloadsQueuedOrRunning turn false once the last download is done, so
                    // installation can start.
                    apkModel.DownloadLäuft = false;
                    apkModel.DownloadProgress = 0;
                    apkModel.InstallationInWarteschlange = true;

                    // füge die APK zur Installations-Queue hinzu...
                    InstallManagerService.AddApkToInstallQueue(apkModel);

                    // lösche den ersten Datensatz der Queue in der Observer Liste
                    ListDownloadingApps.RemoveAt(0);

                    // prüfe, ob keine weiteren Installationen anstehen
                    if (!Downloader.AreDownloadsQueuedOrRunning && !InstallManagerService.InstallationLäuft)
                    {
                        // Aufruf der Methode zur Installation
                        await InstallManagerService.InstallAsync();
                    }

                    // prüfe, ob die Downloadliste leer ist und beende anschließend das Re-Monitoring des Cache-Ordners
                    if (ListDownloadingApps.Count == 0) StopWatching();

                    CustomLogger.TraceStop("OnEvent", Logger);
                }
            }
            catch (Exception ex)
            {
                CustomLogger.Error(ex, Logger);

                // die Datei der App dieses Events wieder von der Handy-Oberfläche löschen, solange sie
                // noch in der Observer-Liste steht (nicht die der nächsten App)...
                if (ListDownloadingApps.Remove(apkModel))
                    apkModel.ArchiveAusCacheLöschen();
            }
        }

        /// <summary>
        /// entferne bestimmte App aus der DownloadingHistorie
        /// </summary>
        /// <param name="appName"></param>
        public static void RemoveDownloadingAppsFromList(string appName)
        {
            // Removes every entry with this name, not just the first.
            if (ListDownloadingApps.Any(x => x.Name == appName))
            {
                ListDownloadingApps.RemoveAll(x => x.Name == appName);
            }
        }

        /// <summary>
        /// Überwacht den Vorgang das Ende des Downloads einer apk
        /// </summary>
        /// <param name="apk"></param>
        public void StartWatching(Apk apk)
        {
            // prüfe, ob die Apk nicht schon Teil der Downloadhistorie ist...
            if (!ListDownloadingApps.Any(x => x.Name == apk.Name))
            {
                // füge der Liste die aktuelle App hinzu
                ListDownloadingApps.Add(apk);
            }

            // Watching restarts even when the app was already listed. A duplicate name is never
            // added twice.
            this.StartWatching();
        }
    }
}
