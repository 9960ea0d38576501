/*
 * Holds an APK's version code and name from the server file info.json; an update is reported only
 * when the new code is strictly higher.
 */
namespace WelnoZa.Platforms.Android.Klassen.ApkDefinition;

[Serializable]
public class ApkVersionInfo
{
    public const string NameAufServer = "info.json";

    public int versionCode { get; set; }

    public string versionName { get; set; }

    public static bool KönnteUpdateSein(ApkVersionInfo Alt, ApkVersionInfo Neu)
    {

        if(Alt.versionCode < Neu.versionCode)
        {
            return true;
        }

        return false;

    }
}
