// Das Gerät des Stand-ins: spielt Androids Rolle für WelnoZa. Es liest das Manifest der App, hält
// die installierten Pakete (aus einer Datei, die der Start nennt), den UI-Thread mit MAUIs
// Dispatcher, Essentials' AppInfo, FileSystem und Connectivity, die offenen Dialoge (Einstellungen,
// Bestätigungen, Meldungen) und ruft den Lebenszyklus der App so auf, wie Android es tut.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using Application = Android.App.Application;

namespace Android.Geraet
{
    /// <summary>Ein Dialog über der App; aktivität: er ist eine eigene Activity, nach der die App fortgesetzt wird.</summary>
    public sealed record Dialog(string Text, Action<bool> Antwort, bool Aktivität = true);

    public sealed class Telefon : IAppInfo, IFileSystem, IConnectivity
    {
        private static readonly XNamespace android = "http://schemas.android.com/apk/res/android";
        private readonly List<Dialog> dialoge = [];
        private readonly string authority;
        private readonly string cacheName;
        private Activity aktivität;
        private Service dienst;
        private int startId;

        private Telefon(string speicher, string paketeDatei)
        {
            var manifest = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml")).Root;
            PackageName = (string)manifest.Attribute("package");
            VersionString = (string)manifest.Attribute(android + "versionName");
            BuildString = (string)manifest.Attribute(android + "versionCode");
            Name = (string)manifest.Element("application").Attribute(android + "label");
            var provider = manifest.Element("application").Element("provider");
            authority = (string)provider.Attribute(android + "authorities");
            var pfade = XDocument.Load(Path.Combine(AppContext.BaseDirectory, ((string)provider.Element("meta-data").Attribute(android + "resource")).Split('/')[1] + ".xml"));
            cacheName = (string)pfade.Root.Element("cache-path").Attribute("name");
            CacheDirectory = Directory.CreateDirectory(Path.Combine(speicher, PackageName, "cache")).FullName;
            AppDataDirectory = Directory.CreateDirectory(Path.Combine(speicher, PackageName, "files")).FullName;
            Pakete = new(JsonSerializer.Deserialize<List<PackageInfo>>(File.ReadAllText(paketeDatei)).ToDictionary(x => x.PackageName));
        }

        public static Telefon Aktuell { get; private set; }

        public UiThread Ui { get; } = new();

        public ConcurrentDictionary<string, PackageInfo> Pakete { get; }

        /// <summary>Wie auf einem neuen Telefon ist die Installation aus unbekannten Quellen zuerst nicht erlaubt.</summary>
        public bool UnbekannteQuellenErlaubt { get; private set; }

        public int BandbreiteKbps => 50000;

        /// <summary>Ohne Netz hat das Telefon kein aktives Netzwerk und Essentials meldet keinen Internetzugang.</summary>
        public bool Netz { get; set; } = true;

        public PackageManager PackageManager { get; } = new();

        public ContentResolver ContentResolver { get; } = new();

        public Microsoft.Maui.Controls.Window Fenster { get; private set; }

        public Action<string> Ausgabe { get; } = Console.WriteLine;

        public IReadOnlyList<Dialog> Dialoge
        {
            get
            {
                lock (dialoge)
                    return [.. dialoge];
            }
        }

        /// <summary>Das Telefon startet: UI-Thread und Dispatcher, Essentials, Speicher und Pakete.</summary>
        public static Telefon Hochfahren(string speicher, string paketeDatei)
        {
            Aktuell = new Telefon(speicher, paketeDatei);
            DispatcherProvider.SetCurrent(Aktuell.Ui);
            DependencyService.RegisterSingleton<IFontNamedSizeService>(new Schriftgrößen());
            foreach (var essentials in new[] { typeof(AppInfo), typeof(FileSystem), typeof(Connectivity) })
                essentials.GetMethod("SetCurrent", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, [Aktuell]);
            return Aktuell;
        }

        /// <summary>Wie Android: die [Application]-Klasse, dann die MainLauncher-Activity mit OnCreate und OnResume.</summary>
        public void AppStarten(Assembly app)
        {
            Ui.Invoke(() =>
            {
                var anwendung = (Application)Activator.CreateInstance(app.GetTypes().Single(x => x.IsDefined(typeof(ApplicationAttribute))), IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
                anwendung.OnCreate();
                aktivität = (Activity)Activator.CreateInstance(app.GetTypes().Single(x => x.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true));
                aktivität.Erstellen();
            });
            Ui.Post(aktivität.Fortsetzen);
        }

        /// <summary>Das Fenster kommt aus der App; Fenster und Seite bekommen einen Handler, damit Meldungen den Bildschirm erreichen.</summary>
        internal void FensterZeigen(MauiApplication app)
        {
            var kontext = new MauiContext(new Dienste(app.Services, this));
            Fenster = (Microsoft.Maui.Controls.Window)app.Application.CreateWindow(new ActivationState(kontext));
            var seite = ((NavigationPage)Fenster.Page).CurrentPage;
            foreach (var (element, handler) in new (Element, IElementHandler)[] { (Fenster, new FensterHandler()), (Fenster.Page, new SeitenHandler()), (seite, new SeitenHandler()) })
            {
                handler.SetMauiContext(kontext);
                element.Handler = handler;
            }
        }

        public void Melden(string text) => Ausgabe("» " + text);

        private void DialogÖffnen(Dialog dialog)
        {
            lock (dialoge)
                dialoge.Add(dialog);
        }

        /// <summary>Beantwortet den ältesten offenen Dialog; false, wenn keiner offen ist.</summary>
        public bool Antworten(bool ja)
        {
            Dialog dialog;
            lock (dialoge)
            {
                if (dialoge.Count == 0)
                    return false;
                dialog = dialoge[0];
                dialoge.RemoveAt(0);
            }
            Ui.Post(() =>
            {
                dialog.Antwort(ja);
                if (dialog.Aktivität)
                    aktivität.Fortsetzen();
            });
            return true;
        }

        internal void AktivitätFürErgebnisStarten(Activity activity, Intent intent, int requestCode)
        {
            // Only the unknown-sources settings screen exists here; any other action throws, where
            // Android would start whichever activity matches it.
            if (intent.Action != Provider.Settings.ActionManageUnknownAppSources)
                throw new ActivityNotFoundException(intent.Action);
            DialogÖffnen(new Dialog($"Einstellungen: Apps aus unbekannten Quellen installieren ({intent.Data}) [erlauben|abbrechen]", ja =>
            {
                // Verlassen wird der Bildschirm mit Zurück: das Ergebnis ist Canceled, auch wenn erlaubt
                // wurde; ob erlaubt ist, sagt nur CanRequestPackageInstalls().
                UnbekannteQuellenErlaubt |= ja;
                activity.ErgebnisLiefern(requestCode, Result.Canceled);
            }));
        }

        internal void AktivitätStarten(Intent intent)
        {
            if (intent.Bestätigung is not null)
                DialogÖffnen(intent.Bestätigung);
            else if (intent.Paket is not null)
                Melden("Gestartet: " + intent.Paket);
            else
                throw new ActivityNotFoundException(intent.Action);
        }

        internal void DienstStarten(Intent intent)
        {
            Ui.Post(() =>
            {
                // Keeps the first service for every later intent, whatever its component, and
                // calls no OnCreate; Android creates the service each intent names and calls
                // onCreate before onStartCommand.
                dienst ??= (Service)Activator.CreateInstance(intent.Komponente);
                dienst.OnStartCommand(intent, 0, ++startId);
            });
        }

        /// <summary>Ein Intent an die laufende SingleTop-Activity kommt in ihrem OnNewIntent an.</summary>
        internal void IntentZustellen(Intent intent)
        {
            // An intent for any other activity is dropped, and no OnResume follows OnNewIntent
            // here, unlike Android, which starts the named activity or pauses and resumes it
            // around onNewIntent.
            if (aktivität?.GetType() == intent.Komponente)
                Ui.Post(() => aktivität.NeuenIntentLiefern(intent));
        }

        /// <summary>Öffnet einen Link mit der Activity, deren IntentFilter Schema und Host nennt.</summary>
        public bool LinkÖffnen(string link)
        {
            var uri = new System.Uri(link);
            // Matches only scheme and host on the running activity's filters, where Android also
            // checks action and categories and searches every installed activity.
            if (!aktivität.GetType().GetCustomAttributes<IntentFilterAttribute>().Any(x => x.DataScheme == uri.Scheme && x.DataHost == uri.Host))
                return false;
            Ui.Post(() =>
            {
                aktivität.NeuenIntentLiefern(new Intent(Intent.ActionView, Net.Uri.Parse(link)));
                aktivität.Fortsetzen();
            });
            Melden($"{link} geöffnet mit {aktivität.GetType().FullName}");
            return true;
        }

        internal Net.Uri UriZumPfad(string authority, string pfad)
        {
            if (authority != this.authority || !pfad.StartsWith(CacheDirectory + "/"))
                throw new ArgumentException($"Keine FileProvider-Wurzel für {authority} und {pfad}");
            return Net.Uri.Parse($"content://{authority}/{cacheName}/{Path.GetRelativePath(CacheDirectory, pfad)}");
        }

        internal string PfadZurUri(Net.Uri uri)
        {
            return Path.Combine(CacheDirectory, uri.ToString()[$"content://{authority}/{cacheName}/".Length..]);
        }

        // Essentials auf dem Gerät
        public string PackageName { get; }
        public string Name { get; }
        public string VersionString { get; }
        public Version Version => new(VersionString);
        public string BuildString { get; }
        /// <summary>
        /// Always Light, where Essentials reads the system theme.
        /// </summary>
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
        /// <summary>
        /// Only prints, where Essentials opens the app's settings page.
        /// </summary>
        public void ShowSettingsUI() => Melden("Einstellungen der App");
        public string CacheDirectory { get; }
        public string AppDataDirectory { get; }
        /// <summary>
        /// Reads from the program folder, where Essentials on Android opens the APK's assets.
        /// </summary>
        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
        /// <summary>
        /// Stays WiFi even when Netz is false, where Essentials lists only the active connections.
        /// </summary>
        public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.WiFi];
        public NetworkAccess NetworkAccess => Netz ? NetworkAccess.Internet : NetworkAccess.None;
        /// <summary>
        /// Handlers are ignored, so switching Netz raises no event, unlike Essentials, which raises
        /// ConnectivityChanged when the network changes.
        /// </summary>
        public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged { add { } remove { } }

        public sealed class ActivityNotFoundException(string action) : Exception("Keine Activity für " + action);

        /// <summary>Handler ohne Plattform-Ansicht: genug, damit MAUI Fenster und Seite als angezeigt führt.</summary>
        private sealed class FensterHandler() : ElementHandler<IElement, object>(ElementMapper)
        {
            protected override object CreatePlatformElement() => new();
        }

        private sealed class SeitenHandler() : ViewHandler<IView, object>(ViewMapper)
        {
            protected override object CreatePlatformView() => new();
        }

        /// <summary>Androids benannte Schriftgröße, die MainPage.xaml nennt (FontSize="Title").</summary>
        private sealed class Schriftgrößen : IFontNamedSizeService
        {
            /// <summary>
            /// Every size but Title gives 14, where MAUI on Android maps each named size to its own
            /// value.
            /// </summary>
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
            {
                NamedSize.Title => 24,
                _ => 14
            };
        }

        /// <summary>Die Dienste der App, dazu die Meldung (DisplayAlert) auf dem Bildschirm des Geräts.</summary>
        private sealed class Dienste(IServiceProvider app, Telefon telefon) : IKeyedServiceProvider
        {
            public object GetService(Type serviceType) => app.GetService(serviceType);

            public object GetKeyedService(Type serviceType, object serviceKey)
            {
                if (serviceKey as string == "Microsoft.Maui.Controls.DisplayAlert")
                    return new Func<Page, AlertArguments, Task<bool>>(telefon.Meldung);
                return ((IKeyedServiceProvider)app).GetKeyedService(serviceType, serviceKey);
            }

            public object GetRequiredKeyedService(Type serviceType, object serviceKey)
            {
                return GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException(serviceKey?.ToString());
            }
        }

        private Task<bool> Meldung(Page seite, AlertArguments meldung)
        {
            var antwort = new TaskCompletionSource<bool>();
            DialogÖffnen(new Dialog($"Meldung: {string.Join(" ", new[] { meldung.Title, meldung.Message }.Where(x => x is not null))} [{meldung.Accept ?? meldung.Cancel}]", ja => antwort.SetResult(ja && meldung.Accept is not null), false));
            return antwort.Task;
        }
    }
}
