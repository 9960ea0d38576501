/*
 * Holds app-wide constants and mutable static settings shared across the Android code. These cover
 * service and activity names, the FileProvider authority, server paths, intent sender strings,
 * storage folders and the SonderUpdate flags.
 */
using WelnoZa.Platforms.Android.Klassen.ApkDefinition;
using Microsoft.VisualStudio.Threading;

namespace WelnoZa.Platforms.Android.Klassen
{
    public class Konstanten
    {
        #region Konstanten Servicenamen

        public const string InstallServiceName = "de.ixritra.ixritra_installer.Platforms.Android.Klassen.Installation.InstallManagerService";
        #endregion Konstanten Servicenamen

        public const string MainActivityName = "de.ixritra.ixritra_apps_updater.MainActivity";
        public const string MainTheme = "@style/Maui.SplashTheme";

        #region Konstanten Dateipfade

        public const string FileProvider = "de.ixritra.FileProvider";
        /// <summary>
        /// GetJSONServerPath appends the package name and the info file name directly to this
        /// value, so it must end with a slash.
        /// </summary>
        public static string ServerBasePath = "https://ixritra.example/dl/";
        public static string DownloadPhpPfad = "https://updates.example/dl/download.php?";
        #endregion Konstanten Dateipfade

        #region Konstanten Absender
        public const string ApkInstallierenIntentSenderString = "APK_INSTALLIEREN";
        public const string ApkDeinstallierenIntentSenderString = "APK_DEINSTALLIEREN";

        #endregion Konstanten Absender

        public static ApkDefinition.Apk CurrentInstallingApk = null;

        //Wegen kleiner Schreibrechte d. Systems auf den AppData Store wird hier der Cache-Ordner genutzt
        public static string CachePath = FileSystem.CacheDirectory;
        /// <summary>
        /// CustomLogger writes its log here, and DeleteOldLogs prunes the *.json files in this
        /// folder.
        /// </summary>
        public static string LogPath = FileSystem.AppDataDirectory;

        /// <summary>
        /// One shared JoinableTaskFactory for the whole app, created with a new JoinableTaskContext
        /// when the type is initialized.
        /// </summary>
        public static readonly JoinableTaskFactory Factory = new(new JoinableTaskContext());

        public static bool SonderUpdateAktiviert = false;
        /// <summary>
        /// UpdateAppList resets this to false when the refreshed Apk has the Name stored in
        /// ApkViewCellViewModel_Installation_Update.
        /// </summary>
        public static bool SonderUpdateLäuft = false;
    }

}
