using System.Reflection;
using System.Web;
using Android.Content;
using Android.Content.PM;
using Android.Geraet;
using Android.OS;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using WelnoZa.Platforms.Android.Klassen;
using WelnoZa.Platforms.Android.Klassen.ApkDefinition;
using WelnoZa.Platforms.Android.Klassen.Download;
using WelnoZa.Platforms.Android.Klassen.Enums;
using WelnoZa.Platforms.Android.Klassen.Installation;
using WelnoZa.Platforms.Android.Klassen.Konverter;
using Xunit;

namespace WelnoZa.Tests;

/// <summary>Die Regeln, die kein Gerät brauchen: Knopftext, Bild und Zustand, und wann ein Update vorliegt.</summary>
public class ValueConverterTests
{
    private readonly ValueConverter konverter = new();

    [Fact]
    public void KnopftextJeAktion()
    {
        Assert.Equal("installieren", konverter.Convert(eAktion.Installieren, typeof(string), null, null));
        Assert.Equal("öffnen", konverter.Convert(eAktion.Öffnen, typeof(string), null, null));
        Assert.Equal("aktualisieren", konverter.Convert(eAktion.Aktualisieren, typeof(string), null, null));
        Assert.Equal("aktualisieren", konverter.Convert(eAktion.Deinstallieren_Aktualisieren, typeof(string), null, null));
        Assert.Equal("", konverter.Convert(eAktion.Nichts, typeof(string), null, null));
    }

    [Fact]
    public void BildJeApp()
    {
        // Every app except Unbekannt must have its own drawable; Unbekannt gives null.
        var bilder = Enum.GetValues<eApps>().Where(x => x != eApps.Unbekannt)
            .Select(x => ((FileImageSource)konverter.Convert(x, typeof(ImageSource), null, null)).File).ToList();
        Assert.Equal(bilder.Count, bilder.Distinct().Count());
        Assert.All(bilder, x => Assert.StartsWith("@drawable/", x));
        Assert.Null(konverter.Convert(eApps.Unbekannt, typeof(ImageSource), null, null));
    }

    [Fact]
    public void GesperrtWirdZuAktivUndFarbe()
    {
        // A bool target inverts "locked" into "enabled"; with a parameter of true, an unlocked
        // value (false) gives false as well.
        Assert.Equal(true, konverter.Convert(false, typeof(bool), null, null));
        Assert.Equal(false, konverter.Convert(true, typeof(bool), null, null));
        Assert.Equal(true, konverter.Convert(false, typeof(bool), false, null));
        Assert.Equal(false, konverter.Convert(false, typeof(bool), true, null));
        // Locked shows light grey, unlocked FF00A173.
        Assert.Equal(Colors.LightGrey, konverter.Convert(true, typeof(Color), null, null));
        Assert.Equal(Color.FromArgb("FF00A173"), konverter.Convert(false, typeof(Color), null, null));
    }

    [Fact]
    public void UpdateNurBeiHöheremVersionCode()
    {
        // Only versionCode counts: 10 to 11 is an update though the name drops from 9.9 to 1.0,
        // while equal codes are not, even with a higher name.
        Assert.True(ApkVersionInfo.KönnteUpdateSein(new() { versionCode = 10, versionName = "9.9" }, new() { versionCode = 11, versionName = "1.0" }));
        Assert.False(ApkVersionInfo.KönnteUpdateSein(new() { versionCode = 11, versionName = "1.0" }, new() { versionCode = 11, versionName = "2.0" }));
        Assert.False(ApkVersionInfo.KönnteUpdateSein(new() { versionCode = 12 }, new() { versionCode = 11 }));
    }
}

/// <summary>WelnoZa, im Testprozess so gestartet wie von stubs/Geraet, mit erlaubten unbekannten Quellen.</summary>
public sealed class AppImTestprozess
{
    /// <summary>
    /// Runs the app inside the test process so its static queues and lists can be inspected; one
    /// instance is shared by all WarteschlangenTests.
    /// </summary>
    public AppImTestprozess()
    {
        var speicher = Directory.CreateTempSubdirectory("welnoza-regeln").FullName;
        var server = new UpdateServer.UpdateServer(GeraetProzess.Beispieldaten, _ => { });
        Telefon = Telefon.Hochfahren(speicher, Path.Combine(GeraetProzess.Beispieldaten, "../../Geraet/pakete.json"));
        // Both paths point at a local server on a free port, so downloads never leave the machine.
        Konstanten.ServerBasePath = server.BasisAdresse;
        Konstanten.DownloadPhpPfad = server.BasisAdresse + "download.php?";
        Telefon.AppStarten(typeof(MainApplication).Assembly);
        // Answers the open prompt with yes, so installs from unknown sources are allowed.
        Telefon.Antworten(true);
        // Waits up to 30 seconds for all six apps; on timeout SpinUntil just returns false and
        // construction goes on.
        SpinWait.SpinUntil(() => ApkInstaller_Modell.ListApps.Count == 6, 30000);
    }

    public Telefon Telefon { get; }
}

/// <summary>Die Regeln unter Installieren und Sonderupdate: Schlangen, Link, Fortschritt, Bestätigung.</summary>
public class WarteschlangenTests(AppImTestprozess app) : IClassFixture<AppImTestprozess>
{
    [Fact]
    public void AddToDownloadQueue_StelltEinSonderupdateNachVorn()
    {
        var normal = new Apk { Name = "Normal", PackageName = "de.ixritra.georg" };
        var sonder = new Apk { Name = "Sonder", PackageName = "de.ixritra.geowert", SonderUpdate = true };

        Downloader.AddToDownloadQueue(normal);
        Downloader.AddToDownloadQueue(sonder);

        // The special update goes to the front although it was added last.
        Assert.Equal([sonder, normal], Downloader.DownloadQueue);
        Assert.True(normal.DownloadInWarteschlange && sonder.DownloadInWarteschlange);
        // The queue is static and the fixture shared, so each test empties what it added.
        Downloader.DownloadQueue.Clear();
    }

    [Fact]
    public async Task DownloadAsync_NachNetzwerkfehlerIstDerDownloaderWiederFrei()
    {
        var pfad = Konstanten.DownloadPhpPfad;
        var apk = new Apk { Name = "Unerreichbar", PackageName = "de.ixritra.geowert" };
        // The server is closed right away, so the address it leaves behind has no listener and the
        // download fails with a network error.
        using (var weg = new UpdateServer.UpdateServer(GeraetProzess.Beispieldaten, _ => { }))
            Konstanten.DownloadPhpPfad = weg.BasisAdresse + "download.php?";
        Downloader.AddToDownloadQueue(apk);

        await Downloader.DownloadAsync();
        // Restored before the asserts, so later tests reach the real server even if an assert
        // fails.
        Konstanten.DownloadPhpPfad = pfad;

        Assert.False(Downloader.DownloadLäuft);
        Assert.False(apk.DownloadLäuft);
        Assert.DoesNotContain(apk, CachePathObserver.ListDownloadingApps);
    }

    [Fact]
    public void OnEvent_CloseWriteOhneLadendeAppBleibtOhneFolgen()
    {
        // Precondition: no app is downloading, so a CloseWrite for an unknown file has nothing to
        // match and must queue no install.
        Assert.Empty(CachePathObserver.ListDownloadingApps);

        ApkInstaller_Modell.CacheObserver.OnEvent(FileObserverEvents.CloseWrite, "Fremd.apk");

        Assert.Empty(InstallManagerService.InstallQueue);
    }

    [Fact]
    public void UpdateAppList_LässtDenEintragWährendSeinesDownloadsUnberührt()
    {
        var apk = ApkInstaller_Modell.ListApps.Single(x => x.Name == "GEOmobileLT");
        apk.DownloadLäuft = true;
        // Stored as a fraction: 50 becomes 0.5.
        apk.DownloadProgress = 50;

        ApkInstaller_Modell.UpdateAppList(apk);

        Assert.True(apk.DownloadLäuft);
        Assert.Equal(0.5, apk.DownloadProgress, 6);
        // The entry belongs to the shared list, so it is reset for the other tests.
        apk.DownloadLäuft = false;
        apk.DownloadProgress = 0;
        apk.DisableUpdateBtn = false;
    }

    [Fact]
    public void AddApkToInstallQueue_StelltEinSonderupdateNachVorn()
    {
        var normal = new Apk { Name = "Normal", PackageName = "de.ixritra.georg" };
        var sonder = new Apk { Name = "Sonder", PackageName = "de.ixritra.geowert", SonderUpdate = true };
        foreach (var apk in new[] { normal, sonder })
            File.WriteAllText(apk.DownloadSavePath, $$"""{ "PackageName": "{{apk.PackageName}}", "VersionCode": 1 }""");

        InstallManagerService.AddApkToInstallQueue(normal);
        InstallManagerService.AddApkToInstallQueue(sonder);

        Assert.Equal([sonder, normal], InstallManagerService.InstallQueue.Select(x => x.Item2));
        Assert.All(InstallManagerService.InstallQueue, x => Assert.NotNull(x.Item1));
        InstallManagerService.InstallQueue.Clear();
        // Queuing opened an install session and left files in the cache; both are cleaned up for
        // the shared fixture.
        InstallManagerService.instanz.CancelInstallSession();
        normal.ArchiveAusCacheLöschen();
        sonder.ArchiveAusCacheLöschen();
    }

    [Fact]
    public void GetLink_NenntPaketAppNameUndNurBeimSonderupdateDenSchalter()
    {
        // GetLink is private and reached by name through reflection, so renaming it breaks this
        // test only at run time.
        var getLink = typeof(Downloader).GetMethod("GetLink", BindingFlags.NonPublic | BindingFlags.Static);
        var apk = new Apk { Name = "GEOWert", PackageName = "de.ixritra.geowert", AppType = eApps.GEOWert };

        var link = (string)getLink.Invoke(null, [apk]);
        Assert.StartsWith(Konstanten.DownloadPhpPfad, link);
        var parameter = HttpUtility.ParseQueryString(new Uri(link).Query);
        // Without the special update the query holds exactly these two keys.
        Assert.Equal(["PackageName", "AppName"], parameter.AllKeys.Order().Reverse());
        Assert.Equal("de.ixritra.geowert", parameter["PackageName"]);
        // AppName is not the display name: GEOWert is sent as GEOWertWF.Android.
        Assert.Equal("GEOWertWF.Android", parameter["AppName"]);

        apk.SonderUpdate = true;
        Assert.Equal("True", HttpUtility.ParseQueryString(new Uri((string)getLink.Invoke(null, [apk])).Query)["Sonderupdate"]);
    }

    [Fact]
    public void DownloadProgress_WirdAlsAnteilGespeichert()
    {
        var apk = new Apk { DownloadProgress = 45 };

        Assert.Equal(0.45, apk.DownloadProgress, 6);
    }

    [Fact]
    public void AppInstalledAction_StartetBeiPendingUserActionDieBestätigung()
    {
        var bestätigung = new Dialog("Bestätigung: Test", _ => { }, false);
        // Built the way the stub installer sends it: PendingUserAction with the confirmation in
        // EXTRA_INTENT.
        var status = new Intent("APK_INSTALLIEREN")
        {
            Extras = new Bundle().Setzen(PackageInstaller.ExtraStatus, (int)PackageInstallStatus.PendingUserAction)
                .Setzen(Intent.ExtraIntent, new Intent("android.content.pm.action.CONFIRM") { Bestätigung = bestätigung })
        };

        InstallManagerService.AppInstalledAction(status);

        Assert.Contains(bestätigung, app.Telefon.Dialoge);
        // Answers no so the dialog does not stay open for the other tests.
        app.Telefon.Antworten(false);
    }
}
