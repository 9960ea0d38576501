// Stand-in für Android.Content: Context, Intent, IntentSender, ContentResolver. Was ein Context vom
// System will (Dienste, Aktivitäten, Pakete, Dateien), beantwortet das Gerät (Geraet/Telefon).
using Android.Content.PM;
using Android.Content.Res;
using Android.Geraet;
using Android.Net;
using Android.OS;

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags
    {
        NewTask = 0x10000000,
        FromBackground = 0x00000004
    }

    public class Context : Java.Lang.Object
    {
        public const string ConnectivityService = "connectivity";

        private Resources resources;

        public PackageManager PackageManager => Telefon.Aktuell.PackageManager;

        public ContentResolver ContentResolver => Telefon.Aktuell.ContentResolver;

        public virtual Resources Resources => resources ??= new Resources();

        public Java.Lang.Object GetSystemService(string name)
        {
            // Only the connectivity service exists here; any other name gives null, where Android
            // returns its system service.
            return name == ConnectivityService ? new ConnectivityManager() : null;
        }

        public void StartService(Intent service)
        {
            Telefon.Aktuell.DienstStarten(service);
        }

        public void StartActivity(Intent intent)
        {
            Telefon.Aktuell.AktivitätStarten(intent);
        }

        public Context CreateConfigurationContext(Configuration overrideConfiguration)
        {
            // Ignores the configuration and returns a plain Context, unlike Android, whose new
            // context applies the override.
            return new Context();
        }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionMain = "android.intent.action.MAIN";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string ExtraIntent = "android.intent.extra.INTENT";

        public Intent(string action, Android.Net.Uri uri = null)
        {
            Action = action;
            Data = uri;
        }

        public Intent(Context packageContext, Type type)
        {
            Komponente = type;
        }

        public Intent(Context packageContext, Java.Lang.Class cls)
        {
            Komponente = cls.Typ;
        }

        public string Action { get; private set; }

        public Android.Net.Uri Data { get; }

        public Bundle Extras { get; internal set; }

        /// <summary>Die Klasse, an die der Intent geht (explizit), sonst null.</summary>
        internal Type Komponente { get; init; }

        /// <summary>Das Paket, das ein Start-Intent öffnet.</summary>
        internal string Paket { get; init; }

        /// <summary>Was ein Bestätigungs-Intent des Installers fragt und bei der Antwort tut.</summary>
        internal Dialog Bestätigung { get; init; }

        public Intent AddFlags(ActivityFlags flags)
        {
            // The flags are dropped, unlike Android, which adds them to the intent's flags.
            return this;
        }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public string GetStringExtra(string name)
        {
            return Extras?.Wert(name) as string;
        }
    }

    public sealed class IntentSender : Java.Lang.Object
    {
        private readonly Intent basis;

        internal IntentSender(Intent basis)
        {
            this.basis = basis;
        }

        /// <summary>Schickt den Intent des PendingIntent mit den Extras von fillIn ab.</summary>
        internal void Senden(Bundle extras)
        {
            Telefon.Aktuell.IntentZustellen(new Intent(basis.Action) { Komponente = basis.Komponente, Extras = extras });
        }
    }

    public sealed class ContentResolver : Java.Lang.Object
    {
        public Stream OpenInputStream(Android.Net.Uri uri)
        {
            return File.OpenRead(Telefon.Aktuell.PfadZurUri(uri));
        }
    }
}
