// Stand-in für Android.App: Application, Activity, Service und PendingIntent. Den Lebenszyklus
// (OnCreate, OnResume, OnActivityResult, OnNewIntent, OnStartCommand) ruft das Gerät (Geraet/Telefon)
// auf dem UI-Thread auf, wie Android es tut.
using Android.Content;
using Android.Content.PM;
using Android.Geraet;
using Android.OS;

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        Ok = -1
    }

    public enum StartCommandResult
    {
        Sticky = 1
    }

    [Flags]
    public enum StartCommandFlags
    {
    }

    [Flags]
    public enum PendingIntentFlags
    {
        UpdateCurrent = 0x08000000,
        Mutable = 0x02000000
    }

    public class Application : Context
    {
        public Application(IntPtr handle, Android.Runtime.JniHandleOwnership transfer)
        {
            Context = this;
        }

        public static Context Context { get; private set; }

        public virtual void OnCreate()
        {
        }
    }

    public class Activity : Context
    {
        public Java.Lang.Class Class => new(GetType());

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        public void StartActivityForResult(Intent intent, int requestCode)
        {
            Telefon.Aktuell.AktivitätFürErgebnisStarten(this, intent, requestCode);
        }

        // Der Lebenszyklus, wie ihn das Gerät aufruft.
        internal void Erstellen() => OnCreate(null);

        internal void Fortsetzen() => OnResume();

        internal void ErgebnisLiefern(int requestCode, Result resultCode) => OnActivityResult(requestCode, resultCode, null);

        internal void NeuenIntentLiefern(Intent intent) => OnNewIntent(intent);
    }

    public abstract class Service : Context
    {
        public abstract IBinder OnBind(Intent intent);

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            return StartCommandResult.Sticky;
        }

        public virtual void OnDestroy()
        {
        }
    }

    public sealed class PendingIntent : Java.Lang.Object
    {
        private readonly Intent basis;

        private PendingIntent(Intent basis)
        {
            this.basis = basis;
        }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            // The requestCode and flags are ignored and each call gives a new object, unlike
            // Android, where an equal intent and requestCode with UpdateCurrent reuse and update
            // one PendingIntent.
            return new PendingIntent(intent);
        }

        public IntentSender IntentSender => new(basis);
    }
}
