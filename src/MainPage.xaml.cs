/*
 * Shows the app list from ApkInstaller_Modell.ListApps with a live count, and drives one button
 * that alternates between installing all updates and checking for new ones. Init stores the page
 * and its dispatcher in static fields. Other code can then switch the button's mode through
 * Set_UseBtnAsRefresh from any thread. A tap elsewhere arms the special update unless one is
 * already running.
 */
using WelnoZa.Platforms.Android.Klassen;
using WelnoZa.Platforms.Android.Klassen.ApkDefinition;
using WelnoZa.Platforms.Android.Klassen.Installation;
using WelnoZa.Platforms.Android.Klassen.Logging;
using Serilog;
using System.Collections.Specialized;

namespace WelnoZa
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Init replaces this with the page's own dispatcher, so Set_UseBtnAsRefresh lands on the
        /// UI thread.
        /// </summary>
        public static Microsoft.Maui.Dispatching.IDispatcher MainDispatcher = Microsoft.Maui.Dispatching.Dispatcher.GetForCurrentThread();
        /// <summary>
        /// Set in Init; while it is null, Set_UseBtnAsRefresh does nothing.
        /// </summary>
        static MainPage instanz;
        private static ILogger Logger = CustomLogger.Logger.ForContext<MainPage>();
        bool _enableBtnAlleAktualisieren;
        /// <summary>
        /// Assign through this property, not the field, so the enabled state and text colour change
        /// together.
        /// </summary>
        bool EnableBtnAlleAktualisieren
        {
            get
            {
                return _enableBtnAlleAktualisieren;
            }
            set
            {
                _enableBtnAlleAktualisieren = value;
                btnAlleAktualisieren.IsEnabled = value;
                btnAlleAktualisieren.TextColor = Color.FromArgb(value ? "#FF00A173" : "FFF");
            }
        }
        bool _useBtnAsRefresh;
        /// <summary>
        /// True means the next click checks for updates, and false means it installs all of them.
        /// </summary>
        bool UseBtnAsRefresh
        {
            get
            {
                return _useBtnAsRefresh;
            }
            set
            {
                _useBtnAsRefresh = value;
                btnAlleAktualisieren.Text =  value ? "Nach Updates suchen" : "Alle aktualisieren";
            }
        }

        public MainPage()
        {
            InitializeComponent();
            Init();
        }

        /// <summary>
        /// Lets code without a page reference switch the button text, dispatched so the UI is
        /// touched only on its thread.
        /// </summary>
        public static void Set_UseBtnAsRefresh(bool value)
        {
            if (instanz is not null)
            {
                MainDispatcher?.Dispatch(() => instanz.UseBtnAsRefresh = value);
            }
        }

        void ListApps_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            lblAppCount.Text = $"({ApkInstaller_Modell.ListApps.Count}) Apps";
        }
        public void Init()
        {
            try
            {
                instanz = this;
                // Each call to Init adds another handler to the shared collection.
                ApkInstaller_Modell.ListApps.CollectionChanged += ListApps_CollectionChanged;
                MainDispatcher = this.Dispatcher;
                ListApps!.ItemsSource = ApkInstaller_Modell.ListApps;
            }
            catch (Exception e)
            {
                CustomLogger.Error(e, Logger);
            }
        }

        /// <summary>
        /// The button stays disabled for the whole handler, so repeated taps cannot start
        /// overlapping runs.
        /// </summary>
        async void btnAlleAktualisieren_Clicked(object sender, EventArgs e)
        {
            EnableBtnAlleAktualisieren = false;

            if (_useBtnAsRefresh)
            {
                loadingCircle.IsVisible = true;
                loadingCircle.IsRunning = true;

                // Started before the refresh, so the spinner shows for at least three seconds from
                // here, however quickly the refresh returns.
                var delay = Task.Delay(3000); // damit es nicht so schnell geht re-funktioniert btn nicht so schnell ist doof an sich
                // With null, UpdateAppList refreshes every entry from device and server; as the
                // stored special-update entry has no Name, it also clears SonderUpdateLäuft.
                ApkInstaller_Modell.UpdateAppList(null);
                await delay;

                loadingCircle.IsVisible = false;
                loadingCircle.IsRunning = false;

                if (!ApkInstaller_Modell.SindUpdatesVorhanden)
                {
                    await DisplayAlert(null, "Alle Apps sind auf dem neusten Stand.", "OK");
                }
            }
            else
            {
                // Not awaited, so the button switches to refresh mode and is re-enabled while
                // installation may still be running.
                Apk.AlleAktualisieren(); // awaiten ist sogar schlecht
                UseBtnAsRefresh = true;
            }

            EnableBtnAlleAktualisieren = true;
        }

        private void TapGestureRecognizer_Tapped(object sender, TappedEventArgs e)
        {
            // A tap only arms the special update when none is already running.
            if (!Konstanten.SonderUpdateLäuft)
                Konstanten.SonderUpdateAktiviert = true;
        }
    }
}
