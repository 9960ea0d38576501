/*
 * Builds the MAUI app with App as its root and registers two Open Sans font files under short
 * aliases, which can be used as font family names.
 */
using WelnoZa.Platforms.Android.Klassen;
using Microsoft.Maui.Hosting;

namespace WelnoZa
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder
                .UseMauiApp<App>()
                .ConfigureFonts(fonts =>
                {
                    fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                    fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                });

            return builder.Build();
        }


    }

}
