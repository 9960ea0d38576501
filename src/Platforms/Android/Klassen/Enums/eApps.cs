/*
 * Identifies which known app an entry is, with Unbekannt for any other app.
 */
namespace WelnoZa.Platforms.Android.Klassen.Enums;

public enum eApps
{
    Unbekannt = -1,
    GEORG,
    GEOWert,
    GEOmobileLT,
    Apps_Updater,
    IXRITRA_WOL,
    AnyDesk,
    Flugplaner,
    Preisstaffel
}
