/*
 * Builds and refreshes the shared list of apps offered for installation or update, one Apk per
 * known package. UpdateAppList either rebuilds ListApps from lstPackages or refreshes the existing
 * entries in place. Both paths call GetAppAsync, which combines the locally installed version with
 * the version info GetServerAppInfoAsync fetches from the server, then uses IsUpdateAvailable to
 * pick the entry's action. ListApps, lstPackages and the flags in Konstanten are static state
 * shared with the rest of the program. A run that doesn't return early ends by setting the main
 * page's button mode from SindUpdatesVorhanden.
 */
using Android.Content;
using Android.Content.PM;
using WelnoZa.Platforms.Android.Klassen.ApkDefinition;
using WelnoZa.Platforms.Android.Klassen.ApkDefinition.JsonHandling;
using WelnoZa.Platforms.Android.Klassen.Download;
using WelnoZa.Platforms.Android.Klassen.Enums;
using IXRITRA.Logging;
using Serilog;
using System.Collections.ObjectModel;
using AndroidX.Core.Content;
using WelnoZa.Platforms.Android.Klassen.Logging;
using System.Text.Json;

namespace WelnoZa.Platforms.Android.Klassen.Installation
{
    public partial class ApkInstaller_Modell
    {
        /// <summary>
        /// Packages listed here are shown only when they are already installed; every other key in
        /// lstPackages is listed even when absent, so it can be installed.
        /// </summary>
        private static readonly string[] lstNichtÖffentlich = ["de.ixritra.wol", "de.ixritra.preisstaffel"];
        #region Properties
        /// <summary>
        /// Bound list of entries, rebuilt or updated in place by UpdateAppList.
        /// </summary>
        public static ObservableCollection<Apk> ListApps { get; set; } = [];
        private static ILogger Logger = CustomLogger.Logger.ForContext<ApkInstaller_Modell>();
        public static CachePathObserver CacheObserver;


        /// <summary>
        /// relevante Package und Appnamen, sowie eazu gehörender Typ des Arrays value[2] für die Appart in appTypes (Enum)
        /// </summary>
        public static readonly Dictionary<string, string[]> lstPackages = new()
        {
                {"de.ixritra.georg", new string[] { "GEORGmobile.Android", "GEORG", "0"} },
                {"de.ixritra.geowert", new string[] { "GEOWertWF.Android", "GEOWert", "1" } },
                {"de.ixritra.geomobilelt", new string[] { "GEOmobileLT.Android", "GEOmobileLT", "2" } },
                {AppInfo.PackageName, new string[] { AppInfo.Name, "App Updater", "3" } },
                {"de.ixritra.wol", new string[] { "Wol", "IXRITRA WOL", "4" } },
                {"de.ixritra.flugplaner", new string[] { "Flugplaner.Android", "Flugplaner", "6" } },
                {"de.ixritra.preisstaffel", new string[] { "Preisstaffel.Android", "Preisstaffel", "7" } }
        };

        #endregion Properties

        public static bool SindUpdatesVorhanden
        {
            // True as soon as any entry reports an update; an empty list gives false.
            get => ListApps.Any(x => x.UpdateVorhanden == true);
        }

        public static void StartCacheObserver(Apk app)
        {
            // Does nothing while CacheObserver hasn't been assigned.
            CacheObserver?.StartWatching(app);
        }

        public static void UpdateAppList(Apk singleRefreshApk = null)
        {
            try
            {
                // With a null argument the ?. yields null, so the block runs only when the stored
                // Name is null too.
                if (ApkViewCellViewModel_Installation_Update.Name == singleRefreshApk?.Name)
                {
                    Konstanten.SonderUpdateLäuft = false;
                    ApkViewListSaveJson.Instanz.Set(singleRefreshApk);
                }
            }
            catch (Exception ex)
            {
                CustomLogger.Error(ex, Logger);
            }

            #region Refresh Button Text

            // Wait blocks the calling thread inside the lock until the background work ends, so
            // the lock covers the whole rebuild or refresh and overlapping callers run one after
            // another.
            lock (ListApps)
            {
                Task.Run(async () =>
                {
                    // A full rebuild happens when the list is empty or holds more entries than
                    // there are known packages; otherwise the existing entries are refreshed in
                    // place, so their objects and anything bound to them stay the same.
                    if (ListApps.Count == 0 || (ListApps.Count > lstPackages.Count))
                    {
                        ListApps.Clear();
                        CustomLogger.TraceStart(nameof(UpdateAppList), Logger);

                        List<Apk> lst = [];
                        foreach (var package in lstPackages.Keys)
                        {
                            bool nichtÖffentlich = lstNichtÖffentlich.Contains(package);
                            bool istInstalliert = MainActivity.GetIstAppInstalliert(package);
                            // Equivalent to installed or public: a package from lstNichtÖffentlich
                            // that isn't installed is skipped, while a public package that isn't
                            // installed is added with the Installieren action.
                            if (istInstalliert || (!istInstalliert && !nichtÖffentlich))
                            {
                                lst.Add(await GetAppAsync(package, istInstalliert));
                            }

                        }

                        #region AnyDesk zum Ende

                        // Ordering by a bool puts false before true, so entries of that AppType
                        // come last and the rest sort by Name.
                        lst = lst.OrderBy(x => x.AppType == eApps.AnyDesk)
                            .ThenBy(x => x.Name)
                            .ToList();

                        #endregion AnyDesk zum Ende

                        lst.ForEach(x => ListApps.Add(x));
                        // If the list now holds more entries than there are packages, only the
                        // first entry per AppType is kept, in the current order.
                        if (ListApps.Count > lstPackages.Count)
                        {
                            var lstApps = ListApps.ToList();
                            ListApps.Clear();
                            lstApps.GroupBy(x => x.AppType)
                                .Select(x => x.First())
                                .ToList()
                                .ForEach(x => ListApps.Add(x));
                        }
                        CustomLogger.TraceStop(nameof(UpdateAppList), Logger);
                    }
                    else
                    {
                        bool istInstalliert;
                        if (singleRefreshApk != null)
                        {
                            istInstalliert = MainActivity.GetIstAppInstalliert(singleRefreshApk.PackageName);
                            Apk neueApp = await GetAppAsync(singleRefreshApk.PackageName, istInstalliert);
                            // The entry stays unchanged when the lookup failed, its update button
                            // is disabled, or a download or installation is running for it; this
                            // return also skips the button update at the end.
                            if (neueApp is null || neueApp.DisableUpdateBtn || singleRefreshApk.DownloadLäuft || singleRefreshApk.InstallationLäuft)
                            {
                                return;
                            }
                            else
                            {
                                singleRefreshApk.CloneProps(neueApp, istInstalliert);
                            }
                        }
                        else
                        {
                            // Entries that are downloading or installing are skipped, and an
                            // exception for one entry is logged so the loop still refreshes the
                            // rest.
                            for (var i = 0; i < ListApps.Count; i++)
                            {
                                try
                                {
                                    Apk item = ListApps[i];
                                    if (item.DownloadLäuft || item.InstallationLäuft)
                                    {
                                        continue;
                                    }

                                    istInstalliert = MainActivity.GetIstAppInstalliert(item.PackageName);
                                    Apk neueApp = await GetAppAsync(item.PackageName, istInstalliert);
                                    if (neueApp is not null)
                                    {
                                        item.CloneProps(neueApp, istInstalliert);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    CustomLogger.Error(ex, Logger);
                                }
                            }
                        }
                    }

                    // With no pending updates the main button acts as a refresh button.
                    MainPage.Set_UseBtnAsRefresh(!SindUpdatesVorhanden);
                }).Wait();
            }
            #endregion Refresh Button Text
        }

        /// <summary>
        /// Creates a new Apk for packageName, or returns null if building it throws. Server info is
        /// always fetched; for an installed package the local PackageInfo supplies the version,
        /// otherwise the server's version is shown.
        /// </summary>
        private static async Task<Apk> GetAppAsync(string packageName, bool istInstalliert)
        {
            PackageManager pm = MainActivity.Instanz.PackageManager;
            // Debug state is queried only for installed packages.
            bool isDebug = istInstalliert && MainActivity.GetIstAppDebug(packageName);
            string versionName = string.Empty;
            ApkVersionInfo serverInfo = await GetServerAppInfoAsync(packageName);

            var versionCode = 0;

            if (istInstalliert)
            {
                PackageInfo packageInfo = MainActivity.GetPackageInfo(packageName);
                versionName = packageInfo.VersionName;
                versionCode = packageInfo.VersionCode;
            }
            else
            {
                versionName = serverInfo.versionName;
                versionCode = serverInfo.versionCode;
            }

            try
            {
                // The suffix is added before the update check, and IsUpdateAvailable strips it
                // again before comparing.
                versionName = isDebug ? versionName + " - Debug" : versionName;

                #region Check Update Available

                bool UpdateVorhanden = false;

                // This package never reports an update; GetServerAppInfoAsync also returns an
                // empty info for it without making a request.
                if (packageName != "com.anydesk.anydeskandroid")
                {
                    UpdateVorhanden = istInstalliert && IsUpdateAvailable(versionName, versionCode, serverInfo);
                }

                #endregion Check Update Available

                // Installed with an update gives Deinstallieren_Aktualisieren, installed without
                // one gives Öffnen, and not installed gives Installieren.
                eAktion actionEnum = istInstalliert ? UpdateVorhanden ? eAktion.Deinstallieren_Aktualisieren : eAktion.Öffnen : eAktion.Installieren;

                // AppType comes from the last array element; for example "de.ixritra.geowert"
                // holds "1" and becomes (eApps)1. A key missing from lstPackages throws here and
                // yields null through the catch.
                return new Apk
                {
                    Name = lstPackages[packageName][1],
                    IstDebug = isDebug,
                    IstInstalliert = istInstalliert,
                    VersionName = $"v{versionName}",
                    AppType = (eApps)int.Parse(lstPackages[packageName][lstPackages[packageName].Length - 1]),
                    UpdateVorhanden = UpdateVorhanden,
                    Aktion = actionEnum,
                    PackageName = packageName,
                    DisableUpdateBtn = false
                };
            }
            catch (Exception ex)
            {
                CustomLogger.Error(ex, Logger);
                return null;
            }
        }

        /// <summary>
        /// Downloads and deserializes the info file for packageName. Any failure is logged and an
        /// empty ApkVersionInfo is returned, so callers never see the exception.
        /// </summary>
        private static async Task<ApkVersionInfo> GetServerAppInfoAsync(string packageName, bool sonderUpdate = false)
        {
            if (packageName == "com.anydesk.anydeskandroid")
                return new ApkVersionInfo();
            using HttpClient dl = new();
            try
            {
                // sonderUpdate selects the alternate server folder; the call in GetAppAsync uses
                // the default.
                var response = JsonSerializer.Deserialize(await dl.GetStringAsync(GetJSONServerPath(packageName, sonderUpdate)), typeof(ApkVersionInfo));
                return response as ApkVersionInfo;
            }
            catch (Exception ex)
            {
                CustomLogger.Error(ex, Logger);
                return new ApkVersionInfo();
            }
        }

        /// <summary>
        /// Example: package "de.ixritra.georg" gives ServerBasePath + "de.ixritra.georg/info.json";
        /// with sonderUpdate it gives ServerBasePath + "Sonder_Update/de.ixritra.georg/info.json".
        /// </summary>
        private static string GetJSONServerPath(string packageName, bool sonderUpdate = false)
        {
            string downloadPath = $"{Konstanten.ServerBasePath}{packageName}/{ApkVersionInfo.NameAufServer}";
            if (!sonderUpdate)
                return downloadPath;

            downloadPath = $"{Konstanten.ServerBasePath}Sonder_Update/{packageName}/{ApkVersionInfo.NameAufServer}";
            return downloadPath;
        }

        /// <summary>
        /// Compares the local version with the server's through ApkVersionInfo.KönnteUpdateSein.
        /// Returns false when the server info has no versionName or when the comparison throws.
        /// </summary>
        private static bool IsUpdateAvailable(string versionName, int versionCode, ApkVersionInfo apkInfo)
        {
            bool UpdateVorhanden = false;

            // Removes the suffix GetAppAsync adds for debug builds, so only the plain version is
            // compared.
            versionName = versionName.Replace(" - Debug", string.Empty);

            try
            {
                if (apkInfo.versionName is null)
                    return UpdateVorhanden;

                var currentAppInfo = new ApkVersionInfo()
                {
                    versionCode = versionCode,
                    versionName = versionName
                };

                UpdateVorhanden = ApkVersionInfo.KönnteUpdateSein(currentAppInfo, apkInfo);
                return UpdateVorhanden;
            }
            catch (Exception ex)
            {
                CustomLogger.Error(ex, Logger);
                return UpdateVorhanden;
            }
        }
    }
}
