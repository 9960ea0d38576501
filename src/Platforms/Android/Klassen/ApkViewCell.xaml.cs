/*
 * A list cell for one Apk whose button starts a normal update and whose tap starts a special
 * update, but only while that mode is enabled and not already running.
 */
using WelnoZa.Platforms.Android.Klassen.ApkDefinition;
using WelnoZa.Platforms.Android.Klassen.Konverter;
using static WelnoZa.Platforms.Android.Klassen.Konstanten;

namespace WelnoZa.Platforms.Android.Klassen;

public partial class ApkViewCell : ViewCell
{
    private static ValueConverter valueConverter = new ValueConverter();

    public ApkViewCell()
    {
        InitializeComponent();
    }

    private void btnUpdate_Clicked(object sender, EventArgs e)
    {
        // The button shares the cell's binding context, and the null check skips an unbound cell.
        var apk = (Apk)((Button)sender).BindingContext;
        apk?.Update(false);
    }

    private void ViewCell_Tapped(object sender, EventArgs e)
    {
        // Prevents a second special update from starting while one is running.
        if (SonderUpdateLäuft == false && SonderUpdateAktiviert)
        {
            ((Apk)BindingContext).Update(true);
        }
    }
}
