/*
 * Hosts the app in a single launcher activity and exposes its package-manager functions to the
 * rest of the app through the static Instanz reference. OnCreate sets that reference, starts the
 * install service, watches the cache folder and hooks package-installer session callbacks. If
 * installs from unknown sources are not allowed, it opens the system settings page. The static
 * async request method and OnActivityResult cooperate through two static flags. Static helpers
 * build the mutable IntentSender that install and uninstall results come back on, check installed
 * and debuggable packages, and launch apps.
 */
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using WelnoZa.Platforms.Android.Klassen;
using WelnoZa.Platforms.Android.Klassen.ApkDefinition;
using WelnoZa.Platforms.Android.Klassen.Download;
using WelnoZa.Platforms.Android.Klassen.Installation;
using WelnoZa.Platforms.Android.Klassen.Logging;
using Serilog;
using Debug = System.Diagnostics.Debug;

namespace WelnoZa
{
    /// <summary>
    /// The listed configuration changes are handled without recreating the activity. SingleTop
    /// delivers intents aimed at the running instance to OnNewIntent, and the filter below lets
    /// browsable links with the declared scheme and host open it.
    /// </summary>
    [Activity(Name = Konstanten.MainActivityName, Theme = Konstanten.MainTheme, MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density, LaunchMode = LaunchMode.SingleTop, ResumeWhilePausing = true, Exported = true, Icon = "@mipmap/appicon", RoundIcon = "@mipmap/appicon")]
    [IntentFilter([Intent.ActionView], Categories = [Intent.CategoryDefault, Intent.CategoryBrowsable], DataScheme = "gsupdate", DataHost = "appupdate.example")]
    public class MainActivity : MauiAppCompatActivity
    {
        /// <summary>
        /// Every static helper dereferences this, so none may run before OnCreate has assigned it.
        /// </summary>
        public static MainActivity Instanz = null;
        /// <summary>
        /// The two request codes tell the runtime-permission result apart from the settings-screen
        /// result.
        /// </summary>
        private const int RequestInstallPermissionCode = 1611;
        private const int RequestUnknownSourcesCode = 11;
        public static ConnectivityManager ConnectivityManager;

        /// <summary>
        /// These flags are shared between RequestInstallUnknowSourcePermissionAsync, which resets
        /// and polls them, and OnActivityResult, which sets them.
        /// </summary>
        private static bool PermRequestAbgebrochen = false;
        private static bool PermRequestErfolgreich = false;

        private static Serilog.ILogger Logger = CustomLogger.Logger.ForContext<MainActivity>();
        private Resources _Resources;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            try
            {
                // This is assigned first so that everything after it, including the permission
                // request, can use the static helpers.
                Instanz = this;

                CustomLogger.DeleteOldLogs();

                // Checks for network connectivity change  
                ConnectivityManager = (ConnectivityManager)GetSystemService(ConnectivityService);

                // The observer is stored on the installer model and watches the cache path for
                // creation, modification and finished writes.
                ApkInstaller_Modell.CacheObserver = new CachePathObserver(Konstanten.CachePath, FileObserverEvents.AllEvents | FileObserverEvents.CloseWrite |
                    FileObserverEvents.Create | FileObserverEvents.Modify);

                StartService(InstallManagerService.startIntent);
                // Register a callback to monitor the result of the install session creation
                PackageManager.PackageInstaller.RegisterSessionCallback(new CustomPackageInstallObserver());

                if (!PackageManager.CanRequestPackageInstalls())
                {
                    // The task is discarded, so OnCreate returns while the settings screen is
                    // pending.
                    _ = RequestInstallUnknowSourcePermissionAsync();
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and the activity stays open with whatever setup completed
                // before it.
                CustomLogger.Error(ex, Logger);
            }
        }

        private void CheckAndRequestPermission()
        {
            if (!CheckInstallPermission())
            {
                RequestInstallPermission(RequestInstallPermissionCode);
            }
            else
            {
                // Berechtigung bereits erteilt
                Toast.MakeText(this, "Installationsberechtigung ist bereits erteilt.", ToastLength.Short)?.Show();
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // This is forwarded to MAUI first so that its own permission requests complete,
            // whatever the request code.
            Microsoft.Maui.ApplicationModel.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            if (requestCode == RequestInstallPermissionCode)
            {
                if (grantResults.Length > 0 && grantResults[0] == Permission.Granted)
                {
                    Toast.MakeText(this, "Installationsberechtigung erteilt.", ToastLength.Short)?.Show();
                }
                else
                {
                    Toast.MakeText(this, "Installationsberechtigung verweigert.", ToastLength.Short)?.Show();
                    // On denial, the settings page for unknown sources is opened as a second route
                    // to the same right.
                    RequestInstallUnknowSourcePermissionAsync();
                }
            }
            else
            {
                base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            }
        }

        private bool CheckInstallPermission()
        {
            // Below Android O this returns true without checking.
            return Build.VERSION.SdkInt < BuildVersionCodes.O ||
            ContextCompat.CheckSelfPermission(this, Manifest.Permission.RequestInstallPackages) == Permission.Granted;
        }

        private void RequestInstallPermission(int requestCode)
        {
            // Below Android O nothing is requested, so OnRequestPermissionsResult is never
            // reached.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                string[] permissions = [Manifest.Permission.RequestInstallPackages];
                ActivityCompat.RequestPermissions(this, permissions, requestCode);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            // The list is reloaded only while no app is queued or installing, so an install in
            // progress keeps its entry state; an empty list also triggers the reload.
            if (ApkInstaller_Modell.ListApps.All(x => !x.InstallationInWarteschlange && !x.InstallationLäuft))
                ApkInstaller_Modell.UpdateAppList();
        }

        public static IntentSender GetIntentSender(Context context = null)
        {
            context ??= Instanz;

            // The intent targets this activity with the install action, so results arrive through
            // OnNewIntent, which matches that action.
            var intent = new Intent(Instanz, Instanz.Class).SetAction(Konstanten.ApkInstallierenIntentSenderString);
            // From Android T, mutability flags are mandatory when creating a PendingIntent.
            // The mutability flag should only be FLAG_MUTABLE and FLAG_IMMUTABLE should be
            // used for most cases. PackageInstaller is not able to use the FLAG_IMMUTABLE.
            var intentFlags = PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Mutable;
            // Request code 10 is fixed and UpdateCurrent is set, so each call reuses one
            // PendingIntent and replaces the extras of the previous one.
            return PendingIntent.GetActivity(context, 10, intent, intentFlags).IntentSender;
        }

        /// <summary>
        /// Abfragen der Berechtigung, Apps aus unbekannten Quellen zu installieren
        /// </summary>
        public static async Task RequestInstallUnknowSourcePermissionAsync()
        {
            PermRequestAbgebrochen = false;
            PermRequestErfolgreich = false;

            Instanz.StartActivityForResult(new Intent(Android.Provider.Settings.ActionManageUnknownAppSources,
                Android.Net.Uri.Parse($"package:{Microsoft.Maui.ApplicationModel.AppInfo.Current.PackageName}")), RequestUnknownSourcesCode);
            // The background loop spins until OnActivityResult sets one of the two flags, so
            // awaiting callers resume only after the settings screen returns.
            await Task.Run(() =>
            {
                do
                {
                    // Nichts anderes machen
                } while (!PermRequestAbgebrochen && !PermRequestErfolgreich);
            });
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            if (requestCode != RequestUnknownSourcesCode)
                return;
            // The settings screen may report Canceled even after the user allowed installs, so the
            // permission itself decides whether the request counts as cancelled.
            PermRequestAbgebrochen = !PackageManager.CanRequestPackageInstalls();
            PermRequestErfolgreich = !PermRequestAbgebrochen;
            // When the right is still missing, every listed app is reset to not installing and its
            // update button is enabled again.
            if (PermRequestAbgebrochen)
            {
                for (var i = 0; i < ApkInstaller_Modell.ListApps.Count; i++)
                {
                    ApkInstaller_Modell.ListApps[i].InstallationLäuft = false;
                    ApkInstaller_Modell.ListApps[i].DisableUpdateBtn = false;
                }
            }
        }

        protected override void OnNewIntent(Intent intent)
        {
            // Only intents that carry extras and the installer action are passed on to the install
            // service.
            if (intent.Extras != null)
            {
                var action = intent.Action;
                if (action == Konstanten.ApkInstallierenIntentSenderString)
                {
                    InstallManagerService.AppInstalledAction(intent);
                }
            }
            base.OnNewIntent(intent);
        }

        public static PackageInfo GetPackageInfo(string packageName)
        {
            // Each call logs a warning naming this method and the package.
            CustomLogger.Warning("Obsolete: {name} packageName={pkg}", Logger, "GetPackageInfo(string packageName)", packageName);
            return Instanz.PackageManager.GetPackageInfo(packageName, 0);
        }

        public static void LaunchActivity(Intent intent)
        {
            Instanz.StartActivity(intent);
        }

        public static Intent GetLaunchIntentForPackage(string package)
        {
            // NewTask makes the target app start in its own task.
            return Instanz.PackageManager.GetLaunchIntentForPackage(package).AddFlags(ActivityFlags.NewTask);
        }

        public static void UninstallPackage(string packageName)
        {
            // The result of the uninstall comes back through the same IntentSender as install
            // results.
            Instanz.PackageManager.PackageInstaller.Uninstall(packageName, GetIntentSender());
        }

        public static bool GetIstAppInstalliert(string packageName)
        {
            // This scans every installed package and compares names exactly.
            return Instanz.PackageManager.GetInstalledPackages(PackageInfoFlags.MatchAll).Any(x => x.PackageName == packageName);
        }

        private static ApplicationInfo GetApplicationInfo(string packageName)
        {
            return Instanz.PackageManager.GetApplicationInfo(packageName, PackageInfoFlags.MatchAll);
        }
        public static bool GetIstAppDebug(string packageName)
        {
            // A result of true means the Debuggable bit is set in the application flags.
            return (GetApplicationInfo(packageName).Flags & ApplicationInfoFlags.Debuggable) != 0;
        }

        public override Resources Resources
        {
            get
            {
                try
                {
                    // The resources are built once and cached, so later configuration changes do
                    // not alter them.
                    if (_Resources == null)
                    {
                        var config = new Configuration();
                        // Defaults replace the device configuration, for example font scale
                        // becomes 1.
                        config.SetToDefaults();
                        if (Build.VERSION.SdkInt >= BuildVersionCodes.NMr1)
                        {
                            // From API 25 a separate configuration context supplies the resources.
                            _Resources = CreateConfigurationContext(config).Resources;
                        }
                        else
                        {
                            var resources = base.Resources;
                            // Older versions update the base resources in place with the default
                            // configuration.
                            resources.UpdateConfiguration(config, resources.DisplayMetrics);
                            _Resources = resources;
                        }
                    }
                    return _Resources;
                }
                catch (Exception ex)
                {
                    CustomLogger.Error(ex, Logger);
                    // On failure the cached value is returned, which is null if the first build
                    // failed.
                    return _Resources;
                }
            }
        }


    }
}
