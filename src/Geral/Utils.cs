/*
 * Small Android helpers: a connectivity check, an AlertDialog builder, a wait dialog that wraps
 * background work, and a text file writer. Aguardar builds on CreateAlert to show a non-cancelable
 * dialog for as long as the given task runs.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Support.V7.App;
using AlertDialog = Android.Support.V7.App.AlertDialog;

namespace SyraDor.Geral
{
    public class Utils     
    {
        public static bool Internet(Activity act)
        {
            bool connected = false;
            try
            {
                // Any exception here gives false, including the null that ActiveNetworkInfo
                // returns when there is no active network.
                ConnectivityManager cm =(ConnectivityManager) act.GetSystemService(Context.ConnectivityService);
                NetworkInfo ni = cm.ActiveNetworkInfo;
                connected = ni.IsConnected;
            }
            catch (Exception)
            {
                return false;
            }

            return connected;
        }

        public static AlertDialog CreateAlert(Context act, string title, string message = null, string positiveButtonText = null, EventHandler<DialogClickEventArgs> positiveButtonAction = null,  string negativeButtonText = null, EventHandler<DialogClickEventArgs> negativeButtonAction = null, string neutralButtonText = null, EventHandler<DialogClickEventArgs> neutralButtonAction = null, bool cancelable = true)
        {
            var alert = new AlertDialog.Builder(act);

            alert.SetTitle(title);

            if (message != null) alert.SetMessage(message);
            // A button is added only when its text is given. A missing handler becomes an empty
            // delegate, so the button just closes the dialog.
            if (positiveButtonText != null) alert.SetPositiveButton(positiveButtonText, positiveButtonAction ?? delegate { });
            if (negativeButtonText != null) alert.SetNegativeButton(negativeButtonText, negativeButtonAction ?? delegate { });
            if (neutralButtonText != null) alert.SetNeutralButton(neutralButtonText, neutralButtonAction ?? delegate { });

            alert.SetCancelable(cancelable);

            // The dialog is created but not shown; the caller must call Show.
            return alert.Create();
        }

        //
        //Mostra um alerta de espera (não cancelável) enquanto a ação roda fora da thread de UI
        //
        public static async Task Aguardar(Context act, string title, string message, Func<Task> acao)
        {
            var alert = CreateAlert(act, title, message, null, null, null, null, null, null, false);
            alert.Show();
            try
            {
                // The work runs on the thread pool, so it must not touch views directly. The await
                // resumes on the caller's context.
                await Task.Run(acao);
            }
            finally
            {
                // Runs even when the work throws, so the dialog always closes and the exception
                // still reaches the caller.
                alert.Cancel();
            }
        }

        public static void SaveToFile(string fileName, string text)
        {
            //////Get the File's path
            var path = Android.OS.Environment.ExternalStorageDirectory.Path;

            // The file sits at the root of external storage with ".txt" appended. Opening the
            // writer with false overwrites any existing content.
            path = Path.Combine(path, fileName + ".txt");

            //////Write to File
            using (var streamWriter = new StreamWriter(path, false))
            {
                streamWriter.Write(text);
            }

            using (var streamReader = new StreamReader(path))
            {
                streamReader.ReadToEnd();

            }


        }


    }
}
