// Der Bildschirm des Stand-in-Geräts: zeigt die Seite der App als Text, sobald sie sich ändert
// (Titel, "(N) Apps", Hauptknopf, Spinner, jeder Eintrag so, wie ApkViewCell ihn bindet, offene
// Dialoge), und macht aus getippten Befehlen Taps. Die Zellen kommen wie bei einem Renderer aus
// ListView.TemplatedItems; Tippen auf Zelle und Geste geht über MAUIs interne OnTapped/SendTapped.
using System.Reflection;
using System.Text;
using Microsoft.Maui.Controls;

namespace Android.Geraet
{
    public sealed class Bildschirm
    {
        public const string Hilfe = "Befehle: tippe <App> | zelle <App> | haupt | sonderupdate | erlauben | abbrechen | ja | nein | ok | link <Uri> | netz an|aus | ende";

        private readonly Telefon telefon;
        private string letzter = "";

        public Bildschirm(Telefon telefon)
        {
            this.telefon = telefon;
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(100);
                    Zeigen();
                }
            }) { IsBackground = true, Name = "Bildschirm" }.Start();
        }

        /// <summary>Gibt die Seite aus, wenn sie sich seit der letzten Ausgabe geändert hat.</summary>
        public void Zeigen()
        {
            var jetzt = telefon.Ui.Invoke(Zeichnen);
            lock (this)
            {
                if (jetzt == letzter)
                    return;
                letzter = jetzt;
            }
            telefon.Ausgabe("────────────────────────────────────────\n" + jetzt);
        }

        private MainPageAnsicht Seite => telefon.Fenster?.Page is NavigationPage nav ? new(nav, nav.CurrentPage) : null;

        private string Zeichnen()
        {
            var text = new StringBuilder();
            if (Seite is { } ansicht)
            {
                var seite = ansicht.Seite;
                var farbe = (ansicht.Navigation.BarBackground as SolidColorBrush)?.Color.ToHex();
                var spinner = seite.FindByName<ActivityIndicator>("loadingCircle");
                text.AppendLine($"[{seite.FindByName<Label>("lblTitle").Text}] Leiste {farbe}{(spinner.IsVisible && spinner.IsRunning ? "   (Spinner läuft)" : "")}");
                text.AppendLine($"{seite.FindByName<Label>("lblAppCount").Text}   {Knopf(seite.FindByName<Button>("btnAlleAktualisieren"))}");
                foreach (var zelle in Zellen(seite))
                {
                    var status = new[] { "lblInstallatonLäuft", "lblInstallationsQueue", "lblDownloadQueue" }
                        .Select(zelle.FindByName<Label>).Where(x => x.IsVisible).Select(x => x.Text).ToList();
                    var fortschritt = zelle.FindByName<ProgressBar>("pbDownloadProgress");
                    if (fortschritt.IsVisible)
                        status.Insert(0, $"Download {fortschritt.Progress:P0}");
                    text.AppendLine($"  {Text(zelle, "lblAppName"),-12} {Text(zelle, "lblAppVersion"),-16} {Knopf(zelle.FindByName<Button>("btnUpdate")),-26} {string.Join(" ", status)}".TrimEnd());
                }
            }
            foreach (var dialog in telefon.Dialoge)
                text.AppendLine("» " + dialog.Text);
            return text.ToString();
        }

        private static string Text(Element element, string name) => element.FindByName<Label>(name).Text;

        private static string Knopf(Button knopf) => $"[{knopf.Text}]{(knopf.IsEnabled ? "" : " gesperrt")}";

        private static IEnumerable<Cell> Zellen(Page seite)
        {
            var liste = seite.FindByName<ListView>("ListApps");
            return Enumerable.Range(0, liste.TemplatedItems.Count).Select(i => liste.TemplatedItems[i]);
        }

        /// <summary>Führt einen getippten Befehl aus; gibt zurück, was nicht ging, sonst null.</summary>
        public string Befehl(string zeile)
        {
            var teile = zeile.Trim().Split(' ', 2);
            var ergebnis = teile[0] switch
            {
                "ja" or "erlauben" or "ok" => telefon.Antworten(true) ? null : "Kein Dialog offen.",
                "nein" or "abbrechen" => telefon.Antworten(false) ? null : "Kein Dialog offen.",
                "link" when teile.Length == 2 => telefon.LinkÖffnen(teile[1]) ? null : "Keine App öffnet " + teile[1],
                "netz" when teile.Length == 2 && teile[1] is "an" or "aus" => NetzSchalten(teile[1] == "an"),
                "" => null,
                _ => telefon.Ui.Invoke(() => Tippen(teile[0], teile.Length == 2 ? teile[1] : null))
            };
            Zeigen();
            return ergebnis;
        }

        private string Tippen(string befehl, string app)
        {
            var seite = Seite?.Seite;
            if (seite is null)
                return "Die App zeigt noch keine Seite.";
            var zelle = Zellen(seite).FirstOrDefault(x => string.Equals(Text(x, "lblAppName"), app, StringComparison.OrdinalIgnoreCase));
            switch (befehl)
            {
                case "haupt":
                    return Klicken(seite.FindByName<Button>("btnAlleAktualisieren"));
                case "tippe" when zelle is not null:
                    return Klicken(zelle.FindByName<Button>("btnUpdate"));
                case "zelle" when zelle is not null:
                    // Raises only the cell's Tapped event, whereas a row tap in MAUI's ListView on
                    // Android also sets SelectedItem and raises ItemTapped.
                    typeof(Cell).GetMethod("OnTapped", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(zelle, null);
                    return null;
                case "sonderupdate":
                    // Wischen über den Titel zeigt "Sonderupdate"; getippt wird dessen TapGestureRecognizer.
                    var label = seite.FindByName<Label>("lblSonderUpdate");
                    var geste = label.GestureRecognizers.OfType<TapGestureRecognizer>().Single();
                    typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(geste, [label, null]);
                    telefon.Melden("Titel gewischt, \"" + label.Text + "\" getippt");
                    return null;
                case "tippe" or "zelle":
                    return "Keine App " + app;
                default:
                    return Hilfe;
            }
        }

        private string NetzSchalten(bool an)
        {
            telefon.Netz = an;
            telefon.Melden("Netz " + (an ? "an" : "aus"));
            return null;
        }

        private static string Klicken(Button knopf)
        {
            if (!knopf.IsEnabled)
                return "Der Knopf ist gesperrt.";
            // Raises Clicked and the Command only; a real touch on Android also raises Pressed and
            // Released.
            knopf.SendClicked();
            return null;
        }

        private sealed record MainPageAnsicht(NavigationPage Navigation, Page Seite);
    }
}
