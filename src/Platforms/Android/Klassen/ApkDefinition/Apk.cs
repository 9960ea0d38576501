/*
 * Models one installable Android app entry and raises PropertyChanged for each state flag, so
 * observers can follow its download and installation progress. Update either launches the app or
 * queues the entry with Downloader and starts a background run, first uninstalling the old package
 * when Aktion asks for that. AlleAktualisieren does the same for every entry in
 * ApkInstaller_Modell.ListApps that has an update. Several setters derive other state: Name sets
 * the cached APK path, a running download or installation disables the update button, and
 * DownloadProgress turns percentages into fractions. GetInstallSession and AddApkToInstallSession
 * open an Android PackageInstaller session and stream the cached APK into it through a
 * FileProvider URI.
 */
using Android;
using Android.Content;
using Android.Content.PM;
using WelnoZa.Platforms.Android.Klassen.Download;
using WelnoZa.Platforms.Android.Klassen.Enums;
using WelnoZa.Platforms.Android.Klassen.Installation;
using WelnoZa.Platforms.Android.Klassen.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Networking;
using Serilog;
using System.ComponentModel;
using System.Text.Json.Serialization;


using static WelnoZa.MainPage;
using static WelnoZa.Platforms.Android.Klassen.ApkDefinition.Apk;
using CustomLogger = WelnoZa.Platforms.Android.Klassen.Logging.CustomLogger;


namespace WelnoZa.Platforms.Android.Klassen.ApkDefinition
{
    public class Apk : INotifyPropertyChanged
    {
        private static readonly ILogger Logger = CustomLogger.Logger.ForContext<Apk>();

        public static bool CanRequestPackageInstall = false;

        private eAktion _aktion = eAktion.Nichts;

        bool _disableBtn = false;

        private bool _downloadInWarteschlange;

        bool _downloadLäuft = false;

        double _downloadProgress = 0;

        bool _installationLäuft = false;

        bool _istInstalliert = false;

        private bool _installationInWarteschlange;

        private string _name;

        private string _version;

        private CancellationTokenSource source;

        public bool IstDebug;

        public bool DownloadAbgeschlossen;

        public string DownloadSavePath;

        public bool InstallationAbgeschlossen;

        public bool InstallationAbgebrochen;

        /// <summary>
        /// Static, so one service instance is shared by every Apk entry.
        /// </summary>
        public static InstallManagerService InstallManagerService;

        public Apk()
        {
            source = new CancellationTokenSource();
            // Subscribing here keeps PropertyChanged non-null, which every setter below relies on
            // because they call Invoke without a null check.
            PropertyChanged += Apk_PropertyChanged;

            GetType().GetProperties().Select(x => x.GetValue(this));
        }

        /// <summary>
        ///     Propertys von Basisvariablen nehmen
        /// </summary>
        /// <param name="app"></param>
        /// <param name="istInstalliert"></param>
        public void CloneProps(Apk app, bool istInstalliert)
        {
            try
            {
                // Name is set before DownloadSavePath, so the path derived by the Name setter is
                // then replaced by the source entry's stored path.
                Name = app.Name;
                PackageName = app.PackageName;
                VersionName = app.VersionName;
                UpdateVorhanden = app.UpdateVorhanden;
                DownloadAbgeschlossen = app.DownloadAbgeschlossen;
                // The getter gives the stored fraction, the setter takes a percentage.
                DownloadProgress = app.DownloadProgress * 100;
                DownloadSavePath = app.DownloadSavePath;
                DownloadLäuft = app.DownloadLäuft;
                InstallationInWarteschlange = app.InstallationInWarteschlange;
                // DisableUpdateBtn comes after PackageName and UpdateVorhanden so its self-package
                // check sees the copied values; it also overrides the true forced by DownloadLäuft
                // above, while InstallationLäuft below can force it true again.
                DisableUpdateBtn = app.DisableUpdateBtn;
                InstallationAbgebrochen = app.InstallationAbgebrochen;
                InstallationAbgeschlossen = app.InstallationAbgeschlossen;
                InstallationLäuft = app.InstallationLäuft;
                IstDebug = app.IstDebug;
                IstInstalliert = istInstalliert;
                AppType = app.AppType;
                
                Aktion = app.Aktion;
                SonderUpdate = app.SonderUpdate;
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, leaving the properties copied up to that
                // point.
                CustomLogger.Error(e, Logger);
            }
        }

        public Task Deinstallieren()
        {
            // Only starts the uninstall; the returned task spins on GetIstAppInstalliert and
            // completes once the package no longer reports as installed.
            MainActivity.UninstallPackage(PackageName);

            return Task.Run(
                () =>
                {
                    do
                    {
                    }
                    while (MainActivity.GetIstAppInstalliert(PackageName));
                }
            );
        }

        public void Starten()
        {
            MainActivity.LaunchActivity(MainActivity.GetLaunchIntentForPackage(PackageName));
        }

        public void ArchiveAusCacheLöschen()
        {
            // File.Delete does nothing for a missing file but throws if DownloadSavePath is null,
            // which happens while Name has never been set to a non-empty value.
            File.Delete(DownloadSavePath);
        }

        public static void LogApkProperties(Apk apk)
        {
            // The @ operator makes Serilog destructure the object, logging all readable
            // properties, including the live connectivity check of IstInternetVerfügbar.
            Logger.Debug("Apk: {@Apk}", apk);
        }

        public void Update(bool sonderUpdate = false)
        {
            try
            {
                // Nichts and Öffnen both fall through to Starten, so the same button opens an
                // up-to-date app; Installieren, Aktualisieren and Deinstallieren_Aktualisieren all
                // go through the download queue.
                if (Aktion != eAktion.Nichts && Aktion != eAktion.Öffnen)
                {
                    DisableUpdateBtn = true;
                    DownloadInWarteschlange = true;
                    SonderUpdate = sonderUpdate;
                    if (sonderUpdate)
                    {
                        // A special update sets the global running flag and clears the activation
                        // flag before the entry is queued.
                        Konstanten.SonderUpdateLäuft = true;
                        Konstanten.SonderUpdateAktiviert = false;
                    }

                    // The entry is queued synchronously, before the background task starts, so it
                    // is already in the queue when the download run begins.
                    Downloader.AddToDownloadQueue(this);

                    Task.Run(
                        async () =>
                        {
                            try
                            {
                                // The uninstall is awaited before any download starts, so the old
                                // package is gone before the new APK is fetched.
                                if (Aktion == eAktion.Deinstallieren_Aktualisieren)
                                {
                                    await Deinstallieren();
                                }

                                // Starts a download run only when Downloader reports none running,
                                // so one Update call does not launch a second concurrent run.
                                if (!Downloader.DownloadLäuft)
                                {
                                    await Downloader.DownloadAsync();
                                }
                            }
                            catch (Exception e)
                            {
                                // Failures in the background task are logged only; Update has
                                // already returned and cannot report them.
                                CustomLogger.Error(e, Logger);
                            }
                        }
                    );
                }
                else
                {
                    Starten();
                }
            }
            catch (Exception e)
            {
                CustomLogger.Error(e, Logger);
            }
        }

        /// <summary>
        /// Queues every app that has an update and is not already queued for download or install,
        /// so no entry is queued twice.
        /// </summary>
        public static void AlleAktualisieren()
        {
            try
            {
                ApkInstaller_Modell.ListApps
                    .Where(x => x.UpdateVorhanden && !x.DownloadInWarteschlange &&
                                !x.InstallationInWarteschlange).ToList().ForEach(
                        x => { Downloader.AddToDownloadQueue(x); }
                    );
                // Unlike Update, this starts a download run without checking
                // Downloader.DownloadLäuft, and the method returns without awaiting it.
                Task.Run(
                    async () => { await Downloader.DownloadAsync(); }
                );
            }
            catch (Exception e)
            {
                CustomLogger.Error(e, Logger);
            }
        }

        /// <summary>
        ///     Beobachter der einzelnen Eigenschaften von der Klasse APK
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Apk_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        #region Properties

        public event PropertyChangedEventHandler PropertyChanged;

        public bool UpdateVorhanden { get; set; }

        public eApps AppType { get; set; }

        public string PackageName { get; set; }

        public bool SonderUpdate { get; set; }

        public bool IstInstalliert
        {
            get => _istInstalliert;
            set
            {
                _istInstalliert = value;
                PropertyChanged.Invoke(
                    this,
                    new PropertyChangedEventArgs(nameof(IstInstalliert))
                );
            }
        }

        /// <summary>
        /// Update reads this value to decide between launching the app and queuing a download.
        /// </summary>
        public eAktion Aktion
        {
            get => _aktion;
            set
            {
                _aktion = value;
                PropertyChanged.Invoke(
                    this,
                    new PropertyChangedEventArgs(nameof(Aktion))
                );
            }
        }

        public bool InstallationLäuft
        {
            get => _installationLäuft;
            set
            {
                _installationLäuft = value;
                // Only true forces the button off; setting false leaves DisableUpdateBtn as it
                // was.
                if (value)
                {
                    DisableUpdateBtn = true;
                }

                PropertyChanged.Invoke(
                    this,
                    new PropertyChangedEventArgs(nameof(InstallationLäuft))
                );
            }
        }

        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                // A null or empty name keeps the previous DownloadSavePath; a name "Foo" gives
                // CachePath + "/Foo.apk".
                if (value != null && value != string.Empty)
                {
                    DownloadSavePath = Konstanten.CachePath + "/" + Name + ".apk";
                }

                PropertyChanged.Invoke(
                    this,
                    new PropertyChangedEventArgs(nameof(Name))
                );
            }
        }

        public string VersionName
        {
            get => _version;
            set
            {
                _version = value;
                PropertyChanged.Invoke(
                    this,
                    new PropertyChangedEventArgs(nameof(VersionName))
                );
            }
        }

        public bool DownloadLäuft
        {
            get => _downloadLäuft;
            set
            {
                _downloadLäuft = value;
                if (value)
                {
                    DisableUpdateBtn = true;
                }

                PropertyChanged.Invoke(
                    this,
                    new PropertyChangedEventArgs(nameof(DownloadLäuft))
                );
            }
        }

        public double DownloadProgress
        {
            get => _downloadProgress;
            set
            {
                // A value of 45 is stored as 0.45, so callers write percentages and read fractions
                // back from the getter.
                _downloadProgress = (value / 100);
                PropertyChanged.Invoke(
                    this,
                    new PropertyChangedEventArgs(nameof(DownloadProgress))
                );
            }
        }

        public bool DisableUpdateBtn
        {
            get => _disableBtn;
            set
            {
                // When the entry is the running app's own package and it has no update, the button
                // is forced off whatever value is assigned.
                if (PackageName == AppInfo.PackageName && !UpdateVorhanden)
                {
                    _disableBtn = true;
                }
                else
                {
                    _disableBtn = value;
                }

                PropertyChanged.Invoke(
                    this,
                    new PropertyChangedEventArgs(nameof(DisableUpdateBtn))
                );
            }
        }

        IConnectivity CurrentConnectivity => Connectivity.Current;


        public bool IstInternetVerfügbar
        {
            // Only full internet access counts; other NetworkAccess states such as
            // ConstrainedInternet or Local give false.
            get => CurrentConnectivity.NetworkAccess == NetworkAccess.Internet;
            private set => IstInternetVerfügbar = value;
        }

        public bool DownloadInWarteschlange
        {
            get => _downloadInWarteschlange;
            set
            {
                _downloadInWarteschlange = value;
                PropertyChanged.Invoke(
                    this,
                    new PropertyChangedEventArgs(nameof(DownloadInWarteschlange))
                );
            }
        }

        public bool InstallationInWarteschlange
        {
            get => _installationInWarteschlange;
            set
            {
                _installationInWarteschlange = value;
                PropertyChanged.Invoke(
                    this,
                    new PropertyChangedEventArgs(nameof(InstallationInWarteschlange))
                );
            }
        }
        #endregion

        /// <summary>
        /// Creates a full-install session, writes the APK into it and returns it still open and
        /// uncommitted; it returns null when creating or opening the session throws.
        /// </summary>
        public global::Android.Content.PM.PackageInstaller.Session GetInstallSession(Context context, string pathToApk)
        {
            CustomLogger.TraceStart(nameof(GetInstallSession), Logger);
            CustomLogger.Information("Pfad zur Apk: {pathToApk:l}", Logger, pathToApk);

            try
            {
                Java.IO.File apkFile = new(pathToApk);



                global::Android.Net.Uri apkUri = AndroidX.Core.Content.FileProvider.GetUriForFile(global::Android.App.Application.Context, Konstanten.FileProvider, apkFile);

                PackageInstaller.SessionParams sessionParams = new PackageInstaller.SessionParams(PackageInstallMode.FullInstall);
                PackageInstaller packageInstaller = context.PackageManager.PackageInstaller;
                // CreateSession only registers the session by id; OpenSession is needed to get the
                // writable Session object.
                int sessionId = packageInstaller.CreateSession(sessionParams);
                PackageInstaller.Session session = packageInstaller.OpenSession(sessionId);

                // This helper logs its own failures and does not rethrow them, so the session is
                // returned even when writing the APK did not succeed.
                AddApkToInstallSession(apkFile, session);

                CustomLogger.TraceStop(nameof(GetInstallSession), Logger);

                return session;
            }
            catch (Exception e)
            {
                CustomLogger.Error(e, Logger);
                CustomLogger.TraceStop(nameof(GetInstallSession), Logger);

                return null;
            }
        }


        /// <summary>
        /// Copies the APK bytes into the session entry named "package", reading through a content
        /// URI from the FileProvider instead of the raw file path.
        /// </summary>
        private static void AddApkToInstallSession(Java.IO.File apkFile, global::Android.Content.PM.PackageInstaller.Session session)
        {
            CustomLogger.TraceStart(nameof(AddApkToInstallSession), Logger);
            try
            {
                var fileUri = AndroidX.Core.Content.FileProvider.GetUriForFile(MainActivity.Instanz, Konstanten.FileProvider, apkFile);

                CustomLogger.Information("FileUri: {uri:l}", Logger, fileUri);

                using var inputStream = MainActivity.Instanz.ContentResolver.OpenInputStream(fileUri);

                // Offset 0 and length -1 tell PackageInstaller the total size is not known in
                // advance.
                using var outputStream = session.OpenWrite("package", 0, -1);

                inputStream?.CopyTo(outputStream);

                // Checked only after CopyTo, which the null-conditional skips; on this path and on
                // an exception the using declarations close both streams.
                if (inputStream == null)
                {
                    CustomLogger.Error(new Exception("Inputstream is null"), Logger);
                    CustomLogger.TraceStop(nameof(AddApkToInstallSession), Logger);
                    return;
                }

                // Both streams are closed explicitly here; the using declarations dispose them
                // again when the method leaves this scope.
                outputStream.Close();

                inputStream.Close();

                // Forces a full collection and waits for finalizers to finish before the method
                // returns.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                CustomLogger.TraceStop(nameof(AddApkToInstallSession), Logger);
            }
            catch (Exception e)
            {
                CustomLogger.Error(e, Logger);
                CustomLogger.TraceStop(nameof(AddApkToInstallSession), Logger);
            }
        }

    }
}
