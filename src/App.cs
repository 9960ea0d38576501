/*
 * Builds the app's root on startup: it takes a logger tagged with App, then shows MainPage inside
 * a navigation stack with an orange bar and white title text.
 */
using System.Runtime.CompilerServices;
using Serilog;
using Microsoft.Maui.Controls;
using WelnoZa.Platforms.Android.Klassen.Logging;
using Application = Microsoft.Maui.Controls.Application;

namespace WelnoZa;

public partial class App : Application
{
    private static ILogger Logger;
    public App()
   {
       InitializeComponent();
       // The field is static, so each new App overwrites it; ForContext tags log entries with App
       // as their source.
       Logger = CustomLogger.Logger.ForContext<App>();
       MainPage = new NavigationPage(new MainPage())
       {
           BarBackground = new SolidColorBrush(Color.FromArgb("#fca732")),
           BarTextColor = Color.FromArgb("#FFF"), // Set text (title) color
       };
    }
}
