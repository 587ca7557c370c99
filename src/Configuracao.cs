/*
 * A settings screen that shows the Limite preference, which defaults to 1, and offers a full
 * server sync and an image update. The image update first writes the field's current text to
 * Limite, so the value stays saved even if the update fails; the sync button never saves it. Each
 * action creates a new Sincronizacao and reads its error flags only after Utils.Aguardar finishes.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Preferences;
using Android.Support.V7.App;
using Android.Widget;
using SyraDor.Geral;

namespace SyraDor
{
    [Activity(Label = "Configuração", Theme = "@style/MyThemeDarkNoActionBar", ScreenOrientation = ScreenOrientation.Portrait)]
    public class Configuracao : AppCompatActivity
    {
        private EditText limite;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.Configuracao);

            limite = FindViewById<EditText>(Resource.Id.edtConfigLimite);
            // The value is kept and shown as plain text; nothing here checks that it is a number.
            limite.Text = PreferenceManager.GetDefaultSharedPreferences(this).GetString("Limite", "1");

            FindViewById<Button>(Resource.Id.btnConfigSincronizar).Click += SincronizarAsync;
            FindViewById<Button>(Resource.Id.btnConfigImagens).Click += AtualizarImagensAsync;
        }

        private async void SincronizarAsync(object sender, EventArgs e)
        {
            BD.Sincronizacao sinc = new BD.Sincronizacao();

            // Sincronizar is passed as a method group, and its outcome is known only through
            // sinc's flags afterwards.
            await Utils.Aguardar(this, "Sincronizando", "Sincronizando com o servidor...", sinc.Sincronizar);

            if (sinc.ErroSincronizacao)
                Utils.CreateAlert(this, "Erro", "Erro ao sincronizar.\n" + sinc.Erro.ToString(), "Ok", null, null, null, null, null, true).Show();
            else
                Utils.CreateAlert(this, "Sucesso", "Sincronização concluída!", "Ok", null, null, null, null, null, true).Show();
        }

        private async void AtualizarImagensAsync(object sender, EventArgs e)
        {
            //Grava o limite de imagens por consulta, lido por VerificaImagens
            PreferenceManager.GetDefaultSharedPreferences(this).Edit().PutString("Limite", limite.Text).Commit();

            BD.Sincronizacao sinc = new BD.Sincronizacao();

            // There are two failure paths. Errors that Sincronizacao records itself come back
            // through ErroSincronizacao, while an exception that escapes Aguardar lands in the
            // catch and shows its Message.
            try
            {
                await Utils.Aguardar(this, "Atualizando", "Atualizando imagens...", sinc.AtualizarImagens);

                if (sinc.ErroSincronizacao)
                    Utils.CreateAlert(this, "Erro", "Erro ao atualizar imagens.\n" + sinc.Erro.ToString(), "Ok", null, null, null, null, null, true).Show();
                else
                    Utils.CreateAlert(this, "Sucesso", "Imagens atualizadas!", "Ok", null, null, null, null, null, true).Show();
            }
            catch (Exception ex)
            {
                //AtualizarImagens não trata as próprias exceções
                Utils.CreateAlert(this, "Erro", "Erro ao atualizar imagens.\n" + ex.Message, "Ok", null, null, null, null, null, true).Show();
            }
        }
    }
}
