/*
 * Converts bound values for the app list's UI, choosing the conversion by the runtime type of
 * value. An eAktion becomes button text, an eApps becomes an icon ImageSource, and a bool becomes
 * a button's enabled state or color. Any other type yields null. ConvertBack always returns null,
 * so bindings using this converter work in one direction only.
 */
using WelnoZa.Platforms.Android.Klassen.Enums;
using System;
using System.Globalization;

namespace WelnoZa.Platforms.Android.Klassen.Konverter
{
    public class ValueConverter : IValueConverter
    {
        private const string pngGeorg = "@drawable/geo_mobile.png";
        private const string pngGeoWert = "@drawable/geo_wert.png";
        private const string pngGeoMobileLt = "@drawable/geo_mobile_lt.png";
        private const string pngUpdater = "@drawable/updater.png";
        private const string pngWolClient = "@drawable/wol_client.png";
        private const string pngAnydesk = "@drawable/anydesk.png";
        private const string pngFlugplaner = "@drawable/flugplaner_icon.png";
        private const string pngPreisstaffel = "@drawable/preisstaffel_icon.png";

        /// <summary>
        /// value must be non-null, since GetType is called on it before any check.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            object retVal = null;

            if (value.GetType().Equals(typeof(eAktion)))
            {
                retVal = ConvertToButtonText(value, targetType, parameter, culture);
            }
            else if (value.GetType().Equals(typeof(eApps)))
            {
                retVal = ConvertToImageSource(value, targetType, parameter, culture);
            }
            else if (value.GetType().Equals(typeof(bool)))
            {
                retVal = ConvertToButtonState(value, targetType, parameter, culture);
            }
            return retVal;
        }

        private object ConvertToImageSource(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value.GetType().Equals(typeof(eApps)))
            {
                eApps t = (eApps)value;
                // The mapping is split over two switches; a member matched by neither returns
                // null.
                switch (t)
                {
                    case eApps.GEORG:
                        return ImageSource.FromFile(pngGeorg);
                    case eApps.GEOWert:
                        return ImageSource.FromFile(pngGeoWert);
                    case eApps.GEOmobileLT:
                        return ImageSource.FromFile(pngGeoMobileLt);
                    case eApps.AnyDesk:
                        return ImageSource.FromFile(pngAnydesk);
                    default:
                        break;
                }

                switch (t)
                {
                    case eApps.Apps_Updater:
                        return ImageSource.FromFile(pngUpdater);
                    case eApps.IXRITRA_WOL:
                        return ImageSource.FromFile(pngWolClient);
                    case eApps.Flugplaner:
                        return ImageSource.FromFile(pngFlugplaner);
                    case eApps.Preisstaffel:
                        return ImageSource.FromFile(pngPreisstaffel);
                    default:
                        break;
                }

                return null;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// For a bool target, the result is true only when value and a bool parameter are both
        /// false; value false with parameter true gives false. Without a bool parameter the result
        /// is simply the negation of value. For a Color target, true gives light grey and false
        /// gives the fixed ARGB color. Any other target type gives null.
        /// </summary>
        private object ConvertToButtonState(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            object retVal = null;
            if (targetType.Equals(typeof(bool)))
            {
                if (parameter != null && parameter.GetType().Equals(typeof(bool)))
                {
                    if (!(bool)value && !(bool)parameter)
                    {
                        retVal = true;
                    }
                    else
                    {
                        retVal = false;
                    }
                }
                else
                {
                    retVal = !(bool)value;
                }
            }
            else if (targetType.Equals(typeof(Color)))
            {
                retVal = ((bool)value ? Colors.LightGrey : Color.FromArgb("FF00A173"));
            }
            return retVal;
        }

        /// <summary>
        /// Aktualisieren and Deinstallieren_Aktualisieren share one label; Nichts and any other
        /// member give an empty string.
        /// </summary>
        private object ConvertToButtonText(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            eAktion _value = eAktion.Nichts;
            #region convert value
            if (value.GetType().Equals(typeof(eAktion)))
            {
                _value = (eAktion)value;
            }
            #endregion

            switch (_value)
            {
                case eAktion.Installieren:
                    return "installieren";
                case eAktion.Öffnen:
                    return "öffnen";
                case eAktion.Aktualisieren:
                case eAktion.Deinstallieren_Aktualisieren:
                    return "aktualisieren";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Returns null for every input; values are never converted back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
