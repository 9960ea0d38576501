/*
 * Actions an app entry can trigger, from none through uninstall-then-update.
 */
namespace WelnoZa.Platforms.Android.Klassen.Enums;

public enum eAktion
{
    Nichts = -1,
    Öffnen = 0,
    Installieren = 1,
    Aktualisieren = 2,
    Deinstallieren_Aktualisieren = 3
}
