// Stand-in für AndroidX.Core (ActivityCompat, ContextCompat, FileProvider). FileProvider gibt
// content-Uris für die Authority, die das Manifest der App erklärt (Geraet/Telefon).
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Geraet;

namespace AndroidX.Core.App
{
    public static class ActivityCompat
    {
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            // Reports only permissions[0], granted or denied by the unknown-sources setting, with
            // no dialog and no result for the other permissions, unlike Android.
            var ergebnis = AndroidX.Core.Content.ContextCompat.CheckSelfPermission(activity, permissions[0]);
            Telefon.Aktuell.Ui.Post(() => activity.OnRequestPermissionsResult(requestCode, permissions, [ergebnis]));
        }
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission)
        {
            return Telefon.Aktuell.UnbekannteQuellenErlaubt ? Permission.Granted : Permission.Denied;
        }
    }

    public static class FileProvider
    {
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            return Telefon.Aktuell.UriZumPfad(authority, file.AbsolutePath);
        }
    }
}
