/*
 * Shows the app name and the version string from OperacoesString.GetVersionNumber on a
 * portrait-only screen.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.App;
using Android.Widget;
using SyraDor.Geral;

namespace SyraDor
{
    [Activity(Label = "Sobre", Theme = "@style/MyThemeDarkNoActionBar", ScreenOrientation = ScreenOrientation.Portrait)]
    public class Sobre : AppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.Sobre);

            //Nome e versão do aplicativo
            FindViewById<TextView>(Resource.Id.txtSobreNome).Text = "Veldatix CHEF Mobile";
            // The version text comes entirely from GetVersionNumber; only the Versão prefix is
            // fixed here.
            FindViewById<TextView>(Resource.Id.txtSobreVersao).Text = "Versão " + OperacoesString.GetVersionNumber();
        }
    }
}
