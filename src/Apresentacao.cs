/*
 * Launch splash screen: shows the splash theme, waits one second on the UI thread, then opens
 * MainActivity.
 */
using Android.App;
using Android.OS;
using Android.Content;
using System.Threading;
using Android.Content.PM;

namespace SyraDor
{
    [Activity(Label = "Veldatix CHEF Mobile",
                         MainLauncher = true,  //Essa é a Activity que vai abrir primeiro com o App (ícone)
                         Icon = "@drawable/icon", NoHistory = true, Theme = "@style/splashscreen.Theme", ScreenOrientation = ScreenOrientation.Portrait)]
    public class Apresentacao : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // The wait blocks the UI thread, so the splash theme stays visible and input is frozen
            // for that second.
            Thread.Sleep(System.TimeSpan.FromSeconds(1));
            // Because of NoHistory, pressing back in MainActivity will not return to this screen.
            StartActivity(typeof(MainActivity));
        }
    }
}
