// Stand-in für Android.Content.PM: PackageManager und PackageInstaller auf den Paketen des Geräts
// (Geraet/Telefon). Eine Sitzung nimmt die Bytes der APK; Commit schickt wie Android den Status
// PendingUserAction mit dem Bestätigungs-Intent in EXTRA_INTENT an den IntentSender, und erst die
// bestätigte Installation meldet OnProgressChanged und OnFinished an die SessionCallbacks.
using System.Text.Json;
using Android.Geraet;
using Android.OS;

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenLayout = 0x100,
        UiMode = 0x200,
        ScreenSize = 0x400,
        SmallestScreenSize = 0x800,
        Density = 0x1000
    }

    public enum LaunchMode
    {
        SingleTop = 1
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    [Flags]
    public enum PackageInfoFlags
    {
        MatchAll = 0x20000
    }

    [Flags]
    public enum ApplicationInfoFlags
    {
        Debuggable = 0x2
    }

    public enum PackageInstallMode
    {
        FullInstall = 1
    }

    public enum PackageInstallStatus
    {
        PendingUserAction = -1,
        Success = 0,
        FailureAborted = 3
    }

    /// <summary>Ein Paket auf dem Gerät; in derselben Form steht es in einer APK des Stand-ins.</summary>
    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; init; }
        public int VersionCode { get; init; }
        public string VersionName { get; init; }
        public bool Debug { get; init; }
    }

    public sealed class ApplicationInfo : Java.Lang.Object
    {
        public ApplicationInfoFlags Flags { get; init; }
    }

    public sealed class PackageManager : Java.Lang.Object
    {
        public sealed class NameNotFoundException(string name) : Exception(name);

        public PackageInstaller PackageInstaller { get; } = new();

        public IList<PackageInfo> GetInstalledPackages(PackageInfoFlags flags) => [.. Telefon.Aktuell.Pakete.Values];

        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            return Telefon.Aktuell.Pakete.TryGetValue(packageName, out var paket) ? paket : throw new NameNotFoundException(packageName);
        }

        public ApplicationInfo GetApplicationInfo(string packageName, PackageInfoFlags flags)
        {
            return new ApplicationInfo { Flags = GetPackageInfo(packageName, flags).Debug ? ApplicationInfoFlags.Debuggable : 0 };
        }

        public Intent GetLaunchIntentForPackage(string packageName)
        {
            return Telefon.Aktuell.Pakete.ContainsKey(packageName) ? new Intent(Intent.ActionMain) { Paket = packageName } : null;
        }

        public bool CanRequestPackageInstalls() => Telefon.Aktuell.UnbekannteQuellenErlaubt;
    }

    public sealed class PackageInstaller : Java.Lang.Object
    {
        public const string ExtraStatus = "android.content.pm.extra.STATUS";
        public const string ExtraPackageName = "android.content.pm.extra.PACKAGE_NAME";

        private readonly Dictionary<int, Session> sitzungen = [];
        private readonly List<SessionCallback> callbacks = [];
        private int letzteId;

        public IList<SessionInfo> MySessions
        {
            get
            {
                lock (sitzungen)
                    return [.. sitzungen.Keys.Select(id => new SessionInfo { SessionId = id })];
            }
        }

        public int CreateSession(SessionParams @params)
        {
            lock (sitzungen)
            {
                sitzungen[++letzteId] = new Session(this, letzteId);
                return letzteId;
            }
        }

        public Session OpenSession(int sessionId)
        {
            lock (sitzungen)
                return sitzungen[sessionId];
        }

        public void AbandonSession(int sessionId)
        {
            lock (sitzungen)
                sitzungen.Remove(sessionId);
        }

        public void RegisterSessionCallback(SessionCallback callback) => callbacks.Add(callback);

        public void Uninstall(string packageName, IntentSender statusReceiver)
        {
            var bestätigung = new Dialog($"Bestätigung: {packageName} deinstallieren? [ja|nein]", ja =>
            {
                if (ja)
                    Telefon.Aktuell.Pakete.TryRemove(packageName, out _);
                statusReceiver.Senden(Status(ja ? PackageInstallStatus.Success : PackageInstallStatus.FailureAborted, packageName));
            });
            statusReceiver.Senden(Status(PackageInstallStatus.PendingUserAction, packageName, bestätigung));
        }

        private static Bundle Status(PackageInstallStatus status, string paket, Dialog bestätigung = null)
        {
            var extras = new Bundle().Setzen(ExtraStatus, (int)status).Setzen(ExtraPackageName, paket);
            return bestätigung is null ? extras : extras.Setzen(Intent.ExtraIntent, new Intent("android.content.pm.action.CONFIRM") { Bestätigung = bestätigung });
        }

        public sealed class SessionParams(PackageInstallMode mode) : Java.Lang.Object;

        public sealed class SessionInfo : Java.Lang.Object
        {
            public int SessionId { get; init; }
        }

        public sealed class Session : Java.Lang.Object
        {
            private readonly PackageInstaller installer;
            private readonly int id;
            private readonly MemoryStream apk = new();

            internal Session(PackageInstaller installer, int id)
            {
                this.installer = installer;
                this.id = id;
            }

            /// <summary>
            /// Name, offset and length are ignored and every call returns the same stream, so all
            /// writes of a session land in one buffer; Android keeps a separate file per name.
            /// </summary>
            public Stream OpenWrite(string name, long offsetBytes, long lengthBytes) => apk;

            public void Commit(IntentSender statusReceiver)
            {
                var paket = JsonSerializer.Deserialize<PackageInfo>(apk.ToArray());
                var bestätigung = new Dialog($"Bestätigung: {paket.PackageName} v{paket.VersionName} installieren? [ja|nein]", antwort =>
                {
                    // Ohne die Erlaubnis für unbekannte Quellen installiert Android nichts.
                    bool ja = antwort && Telefon.Aktuell.UnbekannteQuellenErlaubt;
                    if (antwort && !ja)
                        Telefon.Aktuell.Melden("Installation aus unbekannten Quellen ist nicht erlaubt.");
                    if (ja)
                    {
                        // Progress is reported only once, as 0.9, and OnCreated is never called
                        // here, though Android calls it when a session is created.
                        installer.callbacks.ForEach(x => x.OnProgressChanged(id, 0.9f));
                        Telefon.Aktuell.Pakete[paket.PackageName] = paket;
                    }
                    installer.AbandonSession(id);
                    installer.callbacks.ForEach(x => x.OnFinished(id, ja));
                    statusReceiver.Senden(Status(ja ? PackageInstallStatus.Success : PackageInstallStatus.FailureAborted, paket.PackageName));
                });
                statusReceiver.Senden(Status(PackageInstallStatus.PendingUserAction, paket.PackageName, bestätigung));
            }
        }

        public abstract class SessionCallback : Java.Lang.Object
        {
            public abstract void OnActiveChanged(int sessionId, bool active);

            public abstract void OnBadgingChanged(int sessionId);

            public abstract void OnCreated(int sessionId);

            public abstract void OnFinished(int sessionId, bool success);

            public abstract void OnProgressChanged(int sessionId, float progress);
        }
    }
}
