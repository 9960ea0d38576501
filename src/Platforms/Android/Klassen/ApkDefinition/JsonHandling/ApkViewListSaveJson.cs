using System.Text.Json;

namespace WelnoZa.Platforms.Android.Klassen.ApkDefinition.JsonHandling
{
    /// <summary>
    /// Saves an app entry as JSON into the app data folder.
    /// </summary>
    public class ApkViewListSaveJson
    {
        public const string DateiName = "ApkViewList.json";

        public static ApkViewListSaveJson Instanz { get; } = new ApkViewListSaveJson();

        public void Set(Apk apk)
        {
            File.WriteAllText(Path.Combine(FileSystem.AppDataDirectory, DateiName), JsonSerializer.Serialize(apk));
        }
    }
}
