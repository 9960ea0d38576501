// Stand-in für Android.OS (Bundle, Build, IBinder, FileObserver), Android.Net, Android.Content.Res,
// Android.Provider, Android.Widget und Android.Manifest. FileObserver ruht wie auf Android auf
// Linux' inotify und meldet die Ereignisse seines Ordners an OnEvent.
using System.Runtime.InteropServices;
using Android.Geraet;

namespace Android.OS
{
    public sealed class Bundle : Java.Lang.Object
    {
        private readonly Dictionary<string, object> werte = [];

        internal Bundle Setzen(string key, object wert)
        {
            werte[key] = wert;
            return this;
        }

        internal object Wert(string key) => werte.GetValueOrDefault(key);

        public int GetInt(string key) => Wert(key) is int wert ? wert : 0;

        public Java.Lang.Object Get(string key) => Wert(key) as Java.Lang.Object;
    }

    public enum BuildVersionCodes
    {
        NMr1 = 25,
        O = 26,
        UpsideDownCake = 34
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Always 34 here; Android reports the API level of the running device.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.UpsideDownCake;
        }
    }

    public interface IBinder
    {
    }

    [Flags]
    public enum FileObserverEvents
    {
        Modify = 0x2,
        CloseWrite = 0x8,
        Create = 0x100,
        AllEvents = 0xfff
    }

    public abstract class FileObserver : Java.Lang.Object
    {
        private readonly string pfad;
        private readonly FileObserverEvents maske;
        private readonly int inotify;
        private int watch = -1;

        protected FileObserver(string path, FileObserverEvents mask)
        {
            pfad = path;
            maske = mask;
            inotify = inotify_init();
            new Thread(Lesen) { IsBackground = true, Name = "FileObserver" }.Start();
        }

        public abstract void OnEvent(FileObserverEvents e, string path);

        public void StartWatching()
        {
            lock (this)
            {
                if (watch < 0)
                    watch = inotify_add_watch(inotify, pfad, (uint)maske);
            }
        }

        public void StopWatching()
        {
            lock (this)
            {
                if (watch >= 0)
                    inotify_rm_watch(inotify, watch);
                watch = -1;
            }
        }

        private void Lesen()
        {
            var puffer = new byte[4096];
            while (true)
            {
                int länge = (int)read(inotify, puffer, puffer.Length);
                if (länge <= 0)
                    return;
                // struct inotify_event { int wd; uint32 mask; uint32 cookie; uint32 len; char name[len]; }
                for (int i = 0; i < länge; i += 16 + BitConverter.ToInt32(puffer, i + 12))
                {
                    var ereignis = (FileObserverEvents)(BitConverter.ToUInt32(puffer, i + 4) & (uint)FileObserverEvents.AllEvents);
                    string name = System.Text.Encoding.UTF8.GetString(puffer, i + 16, BitConverter.ToInt32(puffer, i + 12)).TrimEnd('\0');
                    if (ereignis != 0 && BitConverter.ToInt32(puffer, i) == watch)
                        OnEvent(ereignis, name);
                }
            }
        }

        [DllImport("libc")]
        private static extern int inotify_init();

        [DllImport("libc")]
        private static extern int inotify_add_watch(int fd, string pathname, uint mask);

        [DllImport("libc")]
        private static extern int inotify_rm_watch(int fd, int wd);

        [DllImport("libc")]
        private static extern nint read(int fd, byte[] buf, nint count);
    }
}

namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object
    {
        private readonly string text;

        private Uri(string text)
        {
            this.text = text;
        }

        public static Uri Parse(string uriString) => new(uriString);

        public override string ToString() => text;
    }

    public sealed class Network : Java.Lang.Object
    {
    }

    public sealed class NetworkCapabilities : Java.Lang.Object
    {
        /// <summary>
        /// Fixed at BandbreiteKbps; Android reports an estimate that varies with the link.
        /// </summary>
        public int LinkDownstreamBandwidthKbps => Telefon.Aktuell.BandbreiteKbps;
    }

    public sealed class ConnectivityManager : Java.Lang.Object
    {
        public Network ActiveNetwork => Telefon.Aktuell.Netz ? new() : null;

        public NetworkCapabilities GetNetworkCapabilities(Network network) => network is null ? null : new();
    }
}

namespace Android.Content.Res
{
    public sealed class Configuration : Java.Lang.Object
    {
        public void SetToDefaults()
        {
        }
    }

    public sealed class Resources : Java.Lang.Object
    {
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new();

        /// <summary>
        /// Does nothing here; Android applies the configuration and metrics to these resources.
        /// </summary>
        public void UpdateConfiguration(Configuration config, Android.Util.DisplayMetrics metrics)
        {
        }
    }
}

namespace Android.Util
{
    public sealed class DisplayMetrics : Java.Lang.Object
    {
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionManageUnknownAppSources = "android.settings.MANAGE_UNKNOWN_APP_SOURCES";
    }
}

namespace Android.Widget
{
    public enum ToastLength
    {
        Short = 0
    }

    public sealed class Toast : Java.Lang.Object
    {
        private readonly string text;

        private Toast(string text)
        {
            this.text = text;
        }

        public static Toast MakeText(Android.Content.Context context, string text, ToastLength duration) => new(text);

        public void Show() => Telefon.Aktuell.Melden("Toast: " + text);
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string RequestInstallPackages = "android.permission.REQUEST_INSTALL_PACKAGES";
        }
    }
}
