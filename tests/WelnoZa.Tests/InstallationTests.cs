using System.Text.RegularExpressions;
using Xunit;

namespace WelnoZa.Tests;

/// <summary>Installieren, Aktualisieren, Alle aktualisieren, Sonderupdate und ein fehlender Download, über den Start des README.</summary>
public class InstallationTests
{
    private static bool Zeigt(GeraetProzess geraet, string app, string muster) => Regex.IsMatch(geraet.Zeile(app), muster);

    [Fact]
    public void Installieren_LädtInstalliertUndZeigtDannÖffnen()
    {
        using var geraet = new GeraetProzess();
        geraet.Erlauben();
        geraet.WarteAuf("GEOWert");

        geraet.Tippe("tippe GEOWert");
        geraet.WarteAuf("» Bestätigung: de.ixritra.geowert v2.0.5 installieren? [ja|nein]");
        // Checked against the whole output, because the pending download showed on an earlier page
        // than the confirmation.
        Assert.Matches(@"GEOWert +v2\.0\.5 +\[installieren\] gesperrt +Download ausstehend \.\.\.", geraet.Ausgabe);
        Assert.EndsWith("wird installiert ...", geraet.Zeile("GEOWert"));
        geraet.Tippe("ja");

        geraet.WarteAuf(_ => Zeigt(geraet, "GEOWert", @"v2\.0\.5 +\[öffnen\]$"));
        // After installing, the downloaded APK is gone from the cache.
        Assert.Empty(Directory.GetFiles(geraet.CacheOrdner));
    }

    [Fact]
    public void Aktualisieren_DeinstalliertLädtUndInstalliertDieNeueVersion()
    {
        using var geraet = new GeraetProzess();
        geraet.Erlauben();
        geraet.WarteAuf("GEORG");

        geraet.Tippe("tippe GEORG");
        // Updating GEORG first uninstalls, then installs the new version.
        geraet.WarteAuf("» Bestätigung: de.ixritra.georg deinstallieren? [ja|nein]");
        geraet.Tippe("ja");
        geraet.WarteAuf("» Bestätigung: de.ixritra.georg v1.0.11 installieren? [ja|nein]");
        geraet.Tippe("ja");

        geraet.WarteAuf(_ => Zeigt(geraet, "GEORG", @"v1\.0\.11 +\[öffnen\]$"));
    }

    [Fact]
    public void AlleAktualisieren_InstalliertBeideUpdatesNacheinander()
    {
        using var geraet = new GeraetProzess();
        geraet.Erlauben();
        geraet.WarteAuf("[Alle aktualisieren]");

        geraet.Tippe("haupt");
        geraet.WarteAuf("» Bestätigung: de.ixritra.flugplaner v2.1 installieren?");
        // Updates install one after another: while Flugplaner waits for confirmation, GEORG stays
        // pending.
        Assert.EndsWith("Installation ausstehend ...", geraet.Zeile("GEORG"));
        geraet.Tippe("ja");
        geraet.WarteAuf("» Bestätigung: de.ixritra.georg v1.0.11 installieren?");
        geraet.Tippe("ja");

        var bildschirm = geraet.WarteAuf(_ => Zeigt(geraet, "GEORG", @"v1\.0\.11 +\[öffnen\]$") && Zeigt(geraet, "Flugplaner", @"v2\.1 +\[öffnen\]$"));
        // Once every update is installed, the main button is back to searching for updates.
        Assert.Contains("[Nach Updates suchen]", bildschirm);

        geraet.Tippe("tippe GEOWert");
        geraet.WarteAuf("» Bestätigung: de.ixritra.geowert v2.0.5 installieren?");
        geraet.Tippe("ja");
        geraet.WarteAuf(_ => Zeigt(geraet, "GEOWert", @"v2\.0\.5 +\[öffnen\]$"));
    }

    [Fact]
    public void Sonderupdate_KommtAusSonderUpdateUndIstDanachWiederFrei()
    {
        using var geraet = new GeraetProzess();
        geraet.Erlauben();
        geraet.WarteAuf("GEOWert");

        // "sonderupdate" arms the special update for the next tapped cell, which is then loaded
        // with Sonderupdate=True.
        geraet.Tippe("sonderupdate");
        geraet.Tippe("zelle GEOWert");
        geraet.WarteAuf("» Bestätigung: de.ixritra.geowert v2.0.6-Sonder installieren?");
        // The lookaheads accept the query parameters in any order.
        Assert.Matches(@"download\.php\?(?=\S*PackageName=de\.ixritra\.geowert)(?=\S*Sonderupdate=True)\S* → 200", geraet.Ausgabe);
        // Während das Sonderupdate läuft, bleibt "Sonderupdate" ohne Wirkung.
        geraet.Tippe("sonderupdate");
        geraet.Tippe("ja");
        geraet.WarteAuf(_ => Zeigt(geraet, "GEOWert", @"v2\.0\.6-Sonder +\[öffnen\]$"));

        geraet.Tippe("zelle GEORG");
        // A fixed wait, since the check is for something not happening: the special update was
        // used up, so tapping GEORG must start nothing.
        Thread.Sleep(1500);
        Assert.DoesNotContain("georg deinstallieren", geraet.Ausgabe);

        geraet.Tippe("sonderupdate");
        geraet.Tippe("zelle GEORG");
        geraet.WarteAuf("» Bestätigung: de.ixritra.georg deinstallieren?");
    }

    [Fact]
    public void OhneNetz_LädtNichtsUndMitNetzGehenDieDownloadsWeiter()
    {
        using var geraet = new GeraetProzess();
        geraet.Erlauben();
        geraet.WarteAuf("GEOWert");

        // Der Downloader wird erst ohne Netz gebraucht.
        geraet.Tippe("netz aus");
        geraet.Tippe("tippe GEOWert");
        // Without network the entry stays locked, with no download pending.
        geraet.WarteAuf(_ => Zeigt(geraet, "GEOWert", @"\[installieren\] gesperrt$"));

        geraet.Tippe("netz an");
        geraet.Tippe("haupt");
        geraet.WarteAuf("» Bestätigung: de.ixritra.flugplaner v2.1 installieren?");
    }

    [Fact]
    public void DownloadMit404_VerlässtDieSchlangeUndDerNächsteDownloadLäuft()
    {
        var daten = Directory.CreateTempSubdirectory("welnoza-server").FullName;
        // Copies the sample data without the Flugplaner APK, so its download gets a 404.
        foreach (var datei in Directory.GetFiles(GeraetProzess.Beispieldaten, "*", SearchOption.AllDirectories).Where(x => !x.EndsWith("de.ixritra.flugplaner.apk")))
        {
            var ziel = Path.Combine(daten, Path.GetRelativePath(GeraetProzess.Beispieldaten, datei));
            Directory.CreateDirectory(Path.GetDirectoryName(ziel));
            File.Copy(datei, ziel);
        }
        using var geraet = new GeraetProzess(serverdaten: daten);
        geraet.Erlauben();
        geraet.WarteAuf("[Alle aktualisieren]");

        geraet.Tippe("haupt");
        geraet.WarteAuf("» Bestätigung: de.ixritra.georg v1.0.11 installieren?");
        Assert.Matches(@"download\.php\?\S*PackageName=de\.ixritra\.flugplaner\S* → 404", geraet.Ausgabe);
        // After the 404, Flugplaner has left the queue while GEORG still went ahead.
        Assert.DoesNotContain("ausstehend", geraet.Zeile("Flugplaner"));
        geraet.Tippe("ja");
        geraet.WarteAuf(_ => Zeigt(geraet, "GEORG", @"v1\.0\.11 +\[öffnen\]$"));
        Directory.Delete(daten, true);
    }
}
