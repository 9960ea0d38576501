/*
 * Android application class that the runtime creates through the handle constructor, handing MAUI
 * app construction to MauiProgram.
 */
using Android.App;
using Android.Runtime;

namespace WelnoZa
{
    [Application]
    public class MainApplication : MauiApplication
    {
        public MainApplication(IntPtr handle, JniHandleOwnership ownership)
            : base(handle, ownership)
        {
        }

        protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
    }
}
