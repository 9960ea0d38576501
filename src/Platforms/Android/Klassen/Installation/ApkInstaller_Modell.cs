using WelnoZa.Platforms.Android.Klassen.ApkDefinition.JsonHandling;
using WelnoZa.Platforms.Android.Klassen.Logging;
using Serilog;
using System.Collections.ObjectModel;
 
namespace WelnoZa.Platforms.Android.Klassen.Installation;
/// <summary>
/// Holds app-wide static state: the shown app list, the update flag and the model that marks the
/// special-update entry.
/// </summary>
public class ApkInstaller_Modell
{
    private static ILogger Logger = CustomLogger.Logger.ForContext<ApkInstaller_Modell>();

    static public ObservableCollection<ApkViewCellViewModel> ListApps = new ObservableCollection<ApkViewCellViewModel>();

    static public bool SindUpdatesVorhanden = false;
    static public ApkViewCellViewModel ApkViewCellViewModel_Installation_Update = new ApkViewCellViewModel();
 
 
    public static void UpdateAppList(ApkViewCellViewModel apkViewCellViewModel)
    {
        try
        {
            // With a null argument the ?. yields null, so the block runs only when the stored
            // Titel is null too.
            if (ApkViewCellViewModel_Installation_Update.Titel == apkViewCellViewModel?.Titel)
            {
                // Clearing this flag lets the title-bar tap enable the special update again.
                Konstanten.SonderUpdateLäuft = false;
                ApkViewListSaveJson.Instanz.Set(apkViewCellViewModel);
            }
        }
        catch (Exception ex)
        {
            CustomLogger.Error(ex, Logger);
        }
    }
}
