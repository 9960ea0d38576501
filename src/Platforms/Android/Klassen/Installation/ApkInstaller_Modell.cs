/*
 * Adds to the partial model class a single static Apk instance that is created once and shared.
 */
using WelnoZa.Platforms.Android.Klassen.ApkDefinition;
using WelnoZa.Platforms.Android.Klassen.Logging;
using Serilog;
using System.Collections.ObjectModel;
 
namespace WelnoZa.Platforms.Android.Klassen.Installation;
public partial class ApkInstaller_Modell
{
    static public Apk ApkViewCellViewModel_Installation_Update = new Apk();
}
