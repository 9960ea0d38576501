using System.Diagnostics;
using System.Text;

namespace WelnoZa.Tests;

/// <summary>
/// Startet WelnoZa wie der Start des README (stubs/Geraet: Update-Server-Stand-in und Gerät) in einem
/// eigenen Prozess, tippt Befehle und liest den Bildschirm.
/// </summary>
public sealed class GeraetProzess : IDisposable
{
    public static readonly string Beispieldaten = Path.Combine(Wurzel(), "stubs/UpdateServer/Daten");
    private readonly Process prozess;
    private readonly StringBuilder ausgabe = new();

    public GeraetProzess(string pakete = null, string serverdaten = null, Action<string> vorbereiten = null)
    {
        // Each instance gets its own temporary storage, so tests never share installed packages or
        // cache files; Dispose deletes it.
        Speicher = Directory.CreateTempSubdirectory("welnoza-test").FullName;
        // Runs before the device process starts, so files it places are there at startup;
        // DatenOrdner is not created beforehand, so the callback has to create it.
        vorbereiten?.Invoke(DatenOrdner);
        // The device build is found by swapping the test project folder for stubs/Geraet in this
        // build's output path.
        var geraet = Path.Combine(AppContext.BaseDirectory.Replace("tests/WelnoZa.Tests", "stubs/Geraet"), "Geraet.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { geraet, "--speicher", Speicher, "--serverdaten", serverdaten ?? Beispieldaten })
            start.ArgumentList.Add(argument);
        if (pakete is not null)
        {
            File.WriteAllText(Path.Combine(Speicher, "pakete.json"), pakete);
            start.ArgumentList.Add("--pakete");
            start.ArgumentList.Add(Path.Combine(Speicher, "pakete.json"));
        }
        prozess = Process.Start(start);
        // Both handlers run on other threads and write into one buffer, so reads and writes take
        // the same lock.
        prozess.OutputDataReceived += (_, e) => { lock (ausgabe) ausgabe.AppendLine(e.Data); };
        prozess.ErrorDataReceived += (_, e) => { lock (ausgabe) ausgabe.AppendLine(e.Data); };
        prozess.BeginOutputReadLine();
        prozess.BeginErrorReadLine();
    }

    public string Speicher { get; }

    public string DatenOrdner => Path.Combine(Speicher, "de.ixritra.ixritra_apps_updater", "files");

    public string CacheOrdner => Path.Combine(Speicher, "de.ixritra.ixritra_apps_updater", "cache");

    public string Ausgabe
    {
        get
        {
            lock (ausgabe)
                return ausgabe.ToString();
        }
    }

    /// <summary>Die zuletzt gezeigte Seite.</summary>
    public string Bildschirm => Ausgabe.Split("────────────────────────────────────────").Last();

    public void Tippe(string befehl) => prozess.StandardInput.WriteLine(befehl);

    /// <summary>Wartet, bis die gezeigte Seite die Bedingung erfüllt, und gibt sie zurück.</summary>
    public string WarteAuf(Func<string, bool> bedingung, int sekunden = 30)
    {
        var ende = DateTime.Now.AddSeconds(sekunden);
        while (!bedingung(Bildschirm))
        {
            if (DateTime.Now > ende)
                throw new TimeoutException("Bildschirm erreicht den Zustand nicht:\n" + Ausgabe);
            Thread.Sleep(50);
        }
        return Bildschirm;
    }

    public string WarteAuf(string text, int sekunden = 30) => WarteAuf(x => x.Contains(text), sekunden);

    /// <summary>Die Zeile eines Eintrags der Liste auf der zuletzt gezeigten Seite.</summary>
    public string Zeile(string app) => Bildschirm.Split('\n').FirstOrDefault(x => x.StartsWith($"  {app} ")) ?? "";

    /// <summary>Start auf einem neuen Telefon: die Einstellungen für unbekannte Quellen erlauben, dann die Liste.</summary>
    public string Erlauben()
    {
        WarteAuf("» Einstellungen: Apps aus unbekannten Quellen installieren");
        Tippe("erlauben");
        // Waits for a page that lists apps and is no longer the settings page.
        return WarteAuf(x => x.Contains(" Apps ") && !x.Contains("» Einstellungen"));
    }

    private static string Wurzel()
    {
        var ordner = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(ordner.FullName, "WelnoZa.sln")))
            ordner = ordner.Parent;
        return ordner.FullName;
    }

    public void Dispose()
    {
        Tippe("ende");
        // Asks the device to quit; after 5 seconds the whole process tree is killed before the
        // storage is deleted.
        if (!prozess.WaitForExit(5000))
            prozess.Kill(true);
        Directory.Delete(Speicher, true);
    }
}
