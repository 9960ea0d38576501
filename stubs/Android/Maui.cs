// Stand-in für MAUIs Android-Schicht: MauiApplication, MauiAppCompatActivity,
// Platform.OnRequestPermissionsResult und die Resource-Konstanten des Android-Builds. Die Activity
// macht das Fenster aus der App (IApplication.CreateWindow) und gibt es dem Gerät (Geraet/Telefon).
using Android.Geraet;
using Android.OS;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui
{
    public abstract class MauiApplication : Android.App.Application
    {
        protected MauiApplication(IntPtr handle, Android.Runtime.JniHandleOwnership ownership) : base(handle, ownership)
        {
        }

        public static MauiApplication Current { get; private set; }

        public IServiceProvider Services { get; private set; }

        public IApplication Application { get; private set; }

        protected abstract MauiApp CreateMauiApp();

        public override void OnCreate()
        {
            Current = this;
            Services = CreateMauiApp().Services;
            Application = Services.GetRequiredService<IApplication>();
            base.OnCreate();
        }
    }

    public class MauiAppCompatActivity : Android.App.Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Telefon.Aktuell.FensterZeigen(MauiApplication.Current);
        }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class PlatformErweiterung
    {
        extension(Platform)
        {
            /// <summary>Gibt MAUIs eigenen Berechtigungsanfragen ihr Ergebnis; hier stellt MAUI keine.</summary>
            public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
            {
            }
        }
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    public class ResourceConstant
    {
    }
}
