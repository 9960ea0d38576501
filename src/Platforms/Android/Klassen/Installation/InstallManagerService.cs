/*
 * Queues APK install sessions and commits them one at a time through Android's PackageInstaller,
 * hosted in a started service. AddApkToInstallQueue waits until the service instance exists, then
 * builds a session from the cached file and enqueues it, with special updates placed in front.
 * InstallAsync dequeues one entry, commits it on the main dispatcher, and waits until
 * InstallationLäuft turns false before updating the app list and recursing for the next entry.
 * AppInstalledAction reads installer status intents and opens the user confirmation screen when
 * the installer asks for it. The static fields instanz, InstallationLäuft, CurrentInstallingApk
 * and InstallQueue carry state between these steps.
 */
namespace WelnoZa.Platforms.Android.Klassen.Installation
{
    using static global::Android.Content.PM.PackageInstaller;
    using WelnoZa.Platforms.Android.Klassen.ApkDefinition;
    using WelnoZa.Platforms.Android.Klassen.Logging;
    using Serilog;

    /// <summary>
    /// The service supplies the Context that the installer calls need: instanz is passed to
    /// GetInstallSession and GetIntentSender, and is used for StartActivity.
    /// </summary>
    [Service(Exported = true, Enabled = true, Name = Konstanten.InstallServiceName)]
    public class InstallManagerService : Service
    {
        /// <summary>
        /// OnStartCommand sets this field and OnDestroy clears it. AddApkToInstallQueue waits while
        /// it is null, so the service must be started before any session can be created.
        /// </summary>
        public static InstallManagerService instanz;
        private static Serilog.ILogger Logger = CustomLogger.Logger.ForContext<InstallManagerService>();
        /// <summary>
        /// CommitSession sets this field. AppInstalledAction looks it up by package name only when
        /// it is still null.
        /// </summary>
        internal static WelnoZa.Platforms.Android.Klassen.ApkDefinition.Apk CurrentInstallingApk;
        public static Intent startIntent = new Intent(global::Android.App.Application.Context,
                                              typeof(InstallManagerService)).AddFlags(ActivityFlags.NewTask);

        /// <summary>
        /// Shared busy flag. InstallAsync and CommitSession set it to true, and InstallAsync spins
        /// until it is false again.
        /// </summary>
        public static bool InstallationLäuft = false;
        /// <summary>
        /// Each session is created when its APK is enqueued, so the queue order is the commit
        /// order.
        /// </summary>
        public static Queue<(Session, WelnoZa.Platforms.Android.Klassen.ApkDefinition.Apk)> InstallQueue = new();

        /// <summary>
        /// Returning null makes the service unbindable, so it can only be started.
        /// </summary>
        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        public override StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId)
        {
            try
            {
                instanz = this;
                // On each start, every session this app still owns is abandoned, so no stale
                // session from an earlier run is left open.
                CancelInstallSession();
            }
            catch (Exception ex)
            {
                CustomLogger.Error(ex, Logger);
            }

            return base.OnStartCommand(intent, flags, startId);
        }

        public override void OnDestroy()
        {
            instanz = null;
            // Sessions that are still open are abandoned, and this includes those already created
            // for queued entries.
            CancelInstallSession();
            CustomLogger.Information("Installations-Service beendet.", Logger);
            base.OnDestroy();
        }

        public void CancelInstallSession()
        {
            // The loop walks the index downward; with 3 sessions, i takes the values 2, 1, 0. The
            // first failure ends the whole loop instead of skipping that entry.
            for (int i = (this.PackageManager.PackageInstaller.MySessions.Count - 1); i > -1; i--)
            {
                try
                {
                    SessionInfo info = this.PackageManager.PackageInstaller.MySessions.ElementAt(i);
                    this.PackageManager.PackageInstaller.AbandonSession(info.SessionId);
                }
                catch (Exception ex)
                {
                    CustomLogger.Error(ex, Logger);
                    break;
                }
            }
        }

        /// <summary>
        /// Apk der Installationsqueue hinzufügen
        /// </summary>
        /// <param name="apk"></param>
        public static async void AddApkToInstallQueue(WelnoZa.Platforms.Android.Klassen.ApkDefinition.Apk apk)
        {
            CustomLogger.TraceStart("AddApkToInstallQueue", Logger);
            try
            {
                Apk.LogApkProperties(apk);

                // For Name "Foo" the path is CachePath + "/Foo.apk".
                string pathToApk = Konstanten.CachePath + "/" + apk.Name + ".apk";

                if (instanz == null)
                {
                    // Spins on a pool thread with no timeout until OnStartCommand has stored the
                    // instance.
                    await Task.Run(() =>
                    {
                        do
                        {
                            // wait until the service is running
                        }
                        while (instanz == null);
                    });
                }

                Session session = apk.GetInstallSession(instanz, pathToApk);

                if (apk.SonderUpdate)
                {
                    // Prepend is lazy over the queue, so ToList must copy the entries before
                    // Clear. For a queue [A, B] and special update S, the result is [S, A, B].
                    var previousTuples = InstallQueue.Prepend(new(session, apk)).ToList();
                    InstallQueue.Clear();
                    previousTuples.ForEach(x => InstallQueue.Enqueue(x));
                }
                else
                {
                    InstallQueue.Enqueue(new(session, apk));
                }
            }
            catch (Exception ex)
            {
                CustomLogger.Error(ex, Logger);
            }
            CustomLogger.TraceStop("AddApkToInstallQueue", Logger);
        }

        /// <summary>
        /// Session beenden. Das eigentliche Package wird jetzt installiert.
        /// </summary>
        /// <param name="app"></param>
        /// <param name="session"></param>
        private static void CommitSession(
                WelnoZa.Platforms.Android.Klassen.ApkDefinition.Apk app,
                Session session
            )
        {
            // The observer receives the APK before the commit, so a result that arrives later can
            // be matched to it.
            CustomPackageInstallObserver.InstallingApk = app;

            InstallationLäuft = true;

            CurrentInstallingApk = app;
            CurrentInstallingApk.InstallationInWarteschlange = false;

            // Commit runs on the main dispatcher. The service's intent sender receives the status
            // broadcast.
            MainPage.MainDispatcher.Dispatch(() =>
            {
                session.Commit(MainActivity.GetIntentSender(instanz));
            });
        }

        /// <summary>
        /// Installation einer APK aus der Queue
        /// </summary>
        public static async Task InstallAsync()
        {
            try
            {
                // es läuft eine Installation
                InstallationLäuft = true;

                // das hält den service am Leben
                await Task.Run(async () =>
                {
                    try
                    {
                        // nehme den ersten aus der Queue
                        (Session, WelnoZa.Platforms.Android.Klassen.ApkDefinition.Apk) sessionDetails =
                            InstallQueue
                                .Dequeue();

                        sessionDetails.Item2.InstallationLäuft = true;
                        sessionDetails.Item2.InstallationInWarteschlange = false;

                        // Installation der apk mit Observer
                        CommitSession(sessionDetails.Item2, sessionDetails.Item1);

                        // warte auf das Ende der Installation
                        await Task.Run(() =>
                        {
                            // Blocks this pool thread until InstallationLäuft is reset.
                            do
                            {
                                // wait until the install is finished
                            }
                            while (InstallationLäuft == true);
                        });

                        // Falls ein Sonderupdate von der Website läuft...
                        if (Konstanten.SonderUpdateLäuft && sessionDetails.Item2.SonderUpdate)
                        {
                            Konstanten.SonderUpdateLäuft = false;
                            sessionDetails.Item2.SonderUpdate = false;
                        }

                        // flags entfernen und prüfen ob der GsApp Installer noch einmal geupdatet werden muss
                        ApkInstaller_Modell.UpdateAppList(sessionDetails.Item2);

                        // prüfe ob es noch weitere Apps gibt die aktualisiert werden sollen...
                        if (InstallQueue.Count != 0)
                        {
                            // dann... starte die Installation der Apps...
                            await InstallAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        CustomLogger.Error(ex, Logger);
                    }
                });

            }
            catch (Exception ex)
            {
                CustomLogger.Error(ex, Logger);
            }

            CustomLogger.TraceStop("InstallAsync", Logger);
        }

        /// <summary>
        /// App Installierung durchgeführt, damit kann die nächste App installiert werden
        /// </summary>
        /// <param name="intent">Intent mit Extras</param>
        public static void AppInstalledAction(Intent intent)
        {
            CustomLogger.TraceStart("AppInstalledAction", Logger);

            string package = intent.GetStringExtra(global::Android.Content.PM.PackageInstaller.ExtraPackageName);

            if (CurrentInstallingApk == null)
            {
                // Returns null when no app has this package, and throws if more than one has it.
                CurrentInstallingApk = ApkInstaller_Modell.ListApps.SingleOrDefault(x => x.PackageName == package);
            }

            global::Android.OS.Bundle extras = intent.Extras;

            try
            {
                if (extras != null)
                {
                    int status_code = extras.GetInt(global::Android.Content.PM.PackageInstaller.ExtraStatus);

                    // PendingUserAction means the installer needs the user's consent. ExtraIntent
                    // carries the intent that shows that prompt.
                    if (status_code == (int)global::Android.Content.PM.PackageInstallStatus.PendingUserAction)
                    {
                        Intent confirmationIntent = (Intent)extras.Get(global::Android.Content.Intent.ExtraIntent);

                        try
                        {
                            // NewTask is required here because the activity is started from the
                            // service's context rather than from an activity.
                            confirmationIntent.AddFlags(ActivityFlags.NewTask | ActivityFlags.FromBackground);
                            // der Intent muss von einem Activity ausgelöst werden...
                            instanz.StartActivity(confirmationIntent);
                        }
                        catch (Exception ex)
                        {
                            CustomLogger.Error(ex, Logger);
                            // Without the confirmation screen the install cannot go on, so the
                            // flag is cleared to let the waiting loop in InstallAsync end.
                            InstallationLäuft = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CustomLogger.Error(ex, Logger);
            }

            CustomLogger.TraceStop("AppInstalledAction", Logger);
        }
    }
}
