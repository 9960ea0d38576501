/*
 * Each test starts its own device process, drives it with typed commands such as "haupt", "ja" or
 * "abbrechen", and waits on the rendered screen text or the accumulated output until an expected
 * state appears. WarteAuf returns the screen it matched, so later asserts check that same
 * snapshot. The assembly attribute makes every test here run one after another instead of in
 * parallel.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelnoZa.Tests;

/// <summary>Start, App-Liste, Öffnen, Suche nach Updates, Erlaubnis und Logging, über den Start des README.</summary>
public class StartTests
{
    /// <summary>Alle Apps auf dem neusten Stand: der eigene Updater und GEORG in der Version des Servers.</summary>
    private const string OhneUpdates = """
        [ { "PackageName": "de.ixritra.ixritra_apps_updater", "VersionCode": 1, "VersionName": "1.0" },
          { "PackageName": "de.ixritra.georg", "VersionCode": 11, "VersionName": "1.0.11" } ]
        """;

    [Fact]
    public void Start_ZeigtDieSeiteMitOrangerLeisteUndFragtAufNeuemTelefonNachUnbekanntenQuellen()
    {
        // The using declaration disposes the device process when the test method ends, including
        // when an assert fails.
        using var geraet = new GeraetProzess();

        // Without a call to Erlauben, a new phone opens with the unknown-sources settings prompt
        // for the updater package, so this is the first screen.
        var bildschirm = geraet.WarteAuf("» Einstellungen: Apps aus unbekannten Quellen installieren (package:de.ixritra.ixritra_apps_updater)");
        Assert.Contains("[WelnoZa] Leiste #FCA732", bildschirm);

        bildschirm = geraet.Erlauben();
        // After allowing, no line starting with "» " may remain, meaning no prompt or dialog is
        // left open.
        Assert.DoesNotContain("» ", bildschirm);
        geraet.Tippe("link gsupdate://appupdate.example");
        // The predicate ignores the screen and checks geraet.Ausgabe, because the opened message
        // is looked for in the output.
        geraet.WarteAuf(_ => geraet.Ausgabe.Contains("» gsupdate://appupdate.example geöffnet mit WelnoZa.MainActivity"));
    }

    [Fact]
    public void AppListe_ZeigtVersionenUpdatesUndNurInstallierteNichtÖffentlicheApps()
    {
        using var geraet = new GeraetProzess();

        var bildschirm = geraet.Erlauben();
        geraet.WarteAuf("(6) Apps   [Alle aktualisieren]");

        // App rows start with two spaces, and characters 2 to 13 are the name column, so "  App
        // Updater  v1.0 ..." yields "App Updater" after trimming.
        var namen = bildschirm.Split('\n').Where(x => x.StartsWith("  ")).Select(x => x[2..14].Trim()).ToList();
        Assert.Equal(["App Updater", "Flugplaner", "GEOmobileLT", "GEORG", "GEOWert", "IXRITRA WOL"], namen);
        Assert.Matches(@"v1\.0 +\[öffnen\] gesperrt$", geraet.Zeile("App Updater"));
        // GEORG is installed at 1.0.10 while the server offers 1.0.11, so its row offers an
        // update.
        Assert.Matches(@"v1\.0\.10 +\[aktualisieren\]$", geraet.Zeile("GEORG"));
        Assert.Matches(@"v2\.0\.5 +\[installieren\]$", geraet.Zeile("GEOWert"));
        // ohne info.json auf dem Server: gelistet, ohne Update
        Assert.Matches(@"v4\.0 +\[öffnen\]$", geraet.Zeile("GEOmobileLT"));
        // nicht öffentlich: WOL ist installiert (debuggable), Preisstaffel nicht
        Assert.Matches(@"v3\.0 - Debug +\[öffnen\]$", geraet.Zeile("IXRITRA WOL"));
        Assert.DoesNotContain("Preisstaffel", bildschirm);
    }

    [Fact]
    public void Öffnen_StartetDieInstallierteApp()
    {
        using var geraet = new GeraetProzess();
        geraet.Erlauben();
        geraet.WarteAuf("IXRITRA WOL");

        geraet.Tippe("tippe IXRITRA WOL");

        geraet.WarteAuf(_ => geraet.Ausgabe.Contains("» Gestartet: de.ixritra.wol"));
    }

    [Fact]
    public void NachUpdatesSuchen_ZeigtDenSpinnerMindestensDreiSekundenUndDannDieMeldung()
    {
        // With OhneUpdates as the server data, five apps are listed and the main button reads
        // "Nach Updates suchen" instead of "Alle aktualisieren".
        using var geraet = new GeraetProzess(OhneUpdates);
        geraet.Erlauben();
        geraet.WarteAuf("(5) Apps   [Nach Updates suchen]\n");

        // The time is taken before the tap, so the three-second check covers the whole spinner
        // phase up to the message.
        var gedrückt = DateTime.Now;
        geraet.Tippe("haupt");
        Assert.Contains("[Nach Updates suchen] gesperrt", geraet.WarteAuf("(Spinner läuft)"));
        var bildschirm = geraet.WarteAuf("» Meldung: Alle Apps sind auf dem neusten Stand. [OK]");
        Assert.True(DateTime.Now - gedrückt >= TimeSpan.FromSeconds(3));
        Assert.DoesNotContain("Spinner", bildschirm);

        geraet.Tippe("ok");
        geraet.WarteAuf(x => x.Contains("(5) Apps   [Nach Updates suchen]\n") && !x.Contains("» Meldung"));
    }

    [Fact]
    public void Erlaubnis_AbgebrochenGibtDieKnöpfeAllerEinträgeWiederFrei()
    {
        using var geraet = new GeraetProzess();
        // Erlauben is never called here, so the settings prompt stays open while "haupt" queues
        // the installations.
        geraet.WarteAuf("» Einstellungen");
        geraet.WarteAuf("(6) Apps");

        // Vor der Antwort alles aktualisieren: Flugplaner wartet auf die Bestätigung, GEORG in der Schlange.
        geraet.Tippe("haupt");
        geraet.WarteAuf(x => x.Contains("» Bestätigung: de.ixritra.flugplaner") && geraet.Zeile("GEORG").EndsWith("gesperrt   Installation ausstehend ..."));
        // Cancelling re-enables GEORG's button but keeps its pending label, and the updater row
        // stays locked.
        geraet.Tippe("abbrechen");

        geraet.WarteAuf(x => !x.Contains("» Einstellungen") && geraet.Zeile("GEORG").EndsWith("[aktualisieren]            Installation ausstehend ..."));
        Assert.DoesNotContain("wird installiert", geraet.Zeile("Flugplaner"));
        Assert.EndsWith("gesperrt", geraet.Zeile("App Updater"));

        // Ohne die Erlaubnis installiert das Telefon nichts.
        geraet.Tippe("ja");
        geraet.WarteAuf(_ => geraet.Ausgabe.Contains("» Installation aus unbekannten Quellen ist nicht erlaubt."));
    }

    [Fact]
    public void Erlaubnis_ErlaubtLässtDieWartendenInstallationenWeiterlaufen()
    {
        using var geraet = new GeraetProzess();
        geraet.WarteAuf("» Einstellungen");
        geraet.WarteAuf("(6) Apps");
        geraet.Tippe("haupt");
        geraet.WarteAuf(x => x.Contains("» Bestätigung: de.ixritra.flugplaner") && geraet.Zeile("GEORG").EndsWith("gesperrt   Installation ausstehend ..."));

        // Der Einstellungs-Bildschirm meldet auch nach dem Erlauben Canceled.
        geraet.Tippe("erlauben");
        // Settings also reports Canceled after allowing; waiting a second shows GEORG is not
        // released the way it is after a real cancel.
        geraet.WarteAuf(x => !x.Contains("» Einstellungen"));
        Thread.Sleep(1000);
        Assert.EndsWith("gesperrt   Installation ausstehend ...", geraet.Zeile("GEORG"));
        geraet.Tippe("ja");
        // Confirming Flugplaner lets the queue move on to GEORG.
        geraet.WarteAuf(x => x.Contains("» Bestätigung: de.ixritra.georg v1.0.11 installieren?"));
    }

    [Fact]
    public void Logging_SchreibtDasLogDesTagesUndLöschtDieFrüherer()
    {
        var heute = DateTime.Now;
        // Old logs dated a day, a month and a year back must be deleted, while notiz.json must
        // survive because its name does not follow the dated log pattern.
        string[] alt = [$"GAU {heute.AddDays(-1):yyyy-MM-dd} .json", $"GAU {heute.AddYears(-1):yyyy-MM-dd} .json", $"GAU {heute.AddMonths(-1):yyyy-MM-dd} .json"];
        // The vorbereiten callback fills the data folder before the device process starts.
        using var geraet = new GeraetProzess(vorbereiten: ordner =>
        {
            Directory.CreateDirectory(ordner);
            foreach (var name in alt.Append("notiz.json"))
                File.WriteAllText(Path.Combine(ordner, name), "{}");
        });
        geraet.Erlauben();

        var log = Path.Combine(geraet.DatenOrdner, $"GAU {heute:yyyy-MM-dd} .json");
        // Deletion is awaited instead of asserted at once, since it happens after startup.
        geraet.WarteAuf(_ => alt.All(x => !File.Exists(Path.Combine(geraet.DatenOrdner, x))));
        Assert.True(File.Exists(Path.Combine(geraet.DatenOrdner, "notiz.json")));
        // Today's log file holds JSON entries that carry a MessageTemplate field.
        Assert.Contains("\"MessageTemplate\":", File.ReadAllText(log));
    }
}
