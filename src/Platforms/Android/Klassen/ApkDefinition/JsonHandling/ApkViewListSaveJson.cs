using System.Text.Json;

namespace WelnoZa.Platforms.Android.Klassen.ApkDefinition.JsonHandling
{
    /// <summary>
    /// Saves an app entry as JSON into the app data folder.
    /// </summary>
    public class ApkViewListSaveJson
    {
        public static ApkViewListSaveJson Instanz { get; } = new ApkViewListSaveJson();

        public void Set(Apk apk)
        {
            File.WriteAllText(Path.Combine(FileSystem.AppDataDirectory, "ApkViewList.json"), JsonSerializer.Serialize(apk));
        }
    }
}
