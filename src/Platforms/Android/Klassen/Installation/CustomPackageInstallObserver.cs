/*
 * Receives Android package installer session callbacks and mirrors the install state onto
 * InstallManagerService. Progress reports set the service's running flag and, near completion,
 * mark the current Apk as installing. A finished session clears these flags and deletes the Apk's
 * cached archive. No callback compares sessionId, so events from every session act on
 * InstallManagerService.CurrentInstallingApk.
 */
using Android.Content.PM;
using WelnoZa.Platforms.Android.Klassen.ApkDefinition;
using WelnoZa.Platforms.Android.Klassen.Download;
using IXRITRA.Logging;
using Serilog;
using WelnoZa.Platforms.Android.Klassen.Logging;

namespace WelnoZa.Platforms.Android.Klassen.Installation
{
    public class CustomPackageInstallObserver : PackageInstaller.SessionCallback
    {
        private static ILogger Logger = CustomLogger.Logger.ForContext<CustomPackageInstallObserver>();

        public static Apk InstallingApk;

        #region Methoden

        public override void OnActiveChanged(int sessionId, bool active) { }

        public override void OnBadgingChanged(int sessionId) { }

        public override void OnCreated(int sessionId) { }

        /// <summary>
        /// Runs the same way for success and failure, since success isn't read; an exception, such
        /// as one from a missing current Apk, is logged.
        /// </summary>
        public override void OnFinished(int sessionId, bool success)
        {
            try
            {
                InstallManagerService.CurrentInstallingApk.DisableUpdateBtn = false;
                InstallManagerService.CurrentInstallingApk.InstallationLäuft = false;
                InstallManagerService.CurrentInstallingApk.ArchiveAusCacheLöschen();
                InstallManagerService.InstallationLäuft = false;
            }
            catch (Exception ex) { CustomLogger.Error(ex, Logger); }
        }

        public override void OnProgressChanged(int sessionId, float progress)
        {
            try
            {
                InstallManagerService.InstallationLäuft = true;
                // From 0.9 on, the Apk itself is marked as installing: progress 0.95 sets it,
                // while 0.5 sets only the service flag.
                if (progress >= .9f)
                {
                    InstallManagerService.CurrentInstallingApk.InstallationLäuft = true;
                }
            }
            catch (Exception ex) { CustomLogger.Error(ex, Logger); }
        }
        #endregion Methoden
    }
}
