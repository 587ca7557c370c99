/*
 * Shows the main menu after login, with a toolbar used as the action bar and five buttons that
 * each open another screen. Cardapio is opened with a boolean "cardapio" extra set to true. On
 * creation it fetches, in the background, the cashier messages for the operator stored in the
 * VendaQmc singleton and shows them in one dialog. Both the Sair button and Back ask for
 * confirmation and then finish, which returns the user to the login screen below.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using Android.Views;
using Android.Support.V7.Widget;
using Android.Support.V7.App;
using SyraDor.Geral;

namespace SyraDor
{
    [Activity(Label = "Menu Principal", Theme = "@style/MyThemeDarkNoActionBar", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class MainMenu : AppCompatActivity
    {
        
        
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.MainMenu);

            Android.Support.V7.Widget.Toolbar toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.myToolbar);
            SetSupportActionBar(toolbar);

            Button btnVenda, btnConta, btnCardapio,btnConf, btnSair ;
            
            btnVenda = FindViewById<Button>(Resource.Id.btnMenuVenda);
            btnConta = FindViewById<Button>(Resource.Id.btnMenuConferir);
            btnCardapio = FindViewById<Button>(Resource.Id.btnMenuCardapio);
            btnConf = FindViewById<Button>(Resource.Id.btnMenuConfigurar);
            btnSair = FindViewById<Button>(Resource.Id.btnMenuSair);

            btnVenda.Click += MenuVenda;
            btnConta.Click += MenuConferencia;
            btnCardapio.Click += MenuCardapio;
            btnConf.Click += MenuConfiguracao;
            btnSair.Click += MenuSair;

            // MensagensCaixa is async void, so OnCreate finishes without waiting for it. The
            // dialog appears later, only if messages arrive.
            MensagensCaixa();
        }

        //
        //Busca em segundo plano as mensagens do caixa para o operador logado e as mostra num alerta
        //
        private async void MensagensCaixa()
        {
            BD.Sincronizacao sinc = new BD.Sincronizacao();
            // Task.Run moves the request off the UI thread. The await then resumes on the UI
            // thread, where the dialog below can be built.
            var mensagens = await Task.Run(async () => await sinc.MensagemCaixa(Vendas.VendaQmc.Instance.Usuario.idOperador));

            // When there is no result or an empty list, no dialog is shown and nothing is marked
            // as read.
            if (mensagens == null || mensagens.Count == 0)
                return;

            string texto = "";
            // Each message becomes one "Criador: obs" line. For two messages the text is "A: x\nB:
            // y\n", and TrimEnd removes the final newline.
            foreach (var msg in mensagens)
                texto += msg.Criador + ": " + msg.obs + "\n";

            var alert = new Android.Support.V7.App.AlertDialog.Builder(this);
            alert.SetTitle("Mensagens do caixa");
            alert.SetMessage(texto.TrimEnd());
            alert.SetCancelable(false);
            // The dialog cannot be cancelled, so Ok is the only way to close it. Messages are
            // marked as read only after the user has seen them.
            alert.SetPositiveButton("Ok", async (senderAlert, args) =>
            {
                //Marca as mensagens como lidas no servidor
                foreach (var msg in mensagens)
                    msg.Leitura = true;
                // The whole list, with each Leitura flag set locally, is sent back in one call.
                await Task.Run(async () => { await sinc.LeituraMensagemCaixa(mensagens); });
            });
            alert.Show();
        }

        
       
        //////////////////////////////////////////////////////// botões tela

        private void MenuVenda(object sender, EventArgs e)
        {
            StartActivity(new Intent(this, typeof(Venda)));
        }

        private void MenuConferencia(object sender, EventArgs e)
        {
            StartActivity(new Intent(this, typeof(Conferencia)));
        }

        private void MenuCardapio(object sender, EventArgs e)
        {
            Intent cardapio = new Intent(this, typeof(Cardapio));
            cardapio.PutExtra("cardapio", true);
            StartActivity(cardapio);
        }

        private void MenuConfiguracao(object sender, EventArgs e)
        {
            StartActivity(new Intent(this, typeof(Configuracao)));
        }

        private void MenuSair(object sender, EventArgs e)
        {
            var alert = new Android.Support.V7.App.AlertDialog.Builder(this);
            alert.SetTitle("Confirmação");
            alert.SetMessage("Deseja trocar de usuário?");
            alert.SetPositiveButton("Sim", (senderAlert, args) =>
            {
                // Finishing exposes the login activity, which was left on the back stack, so a
                // different user can log in.
                this.Finish();
            });
            alert.SetNegativeButton("Não", (senderAlert, args) =>
            {
                return;
            });
            alert.Show();
        }

        public override void OnBackPressed()
        {
           
            var alert = new Android.Support.V7.App.AlertDialog.Builder(this);
            alert.SetTitle("Confirmação");
            alert.SetMessage("Deseja trocar de usuário?");
            // Unlike the Sair dialog, this one cannot be dismissed without choosing an answer. The
            // base method is not called, so Back leaves only through "Sim".
            alert.SetCancelable(false);
            alert.SetPositiveButton("Sim", (senderAlert, args) =>
            {
                this.Finish();
            });
            alert.SetNegativeButton("Não", (senderAlert, args) =>
            {
                return;
            });
            alert.Show();
        }

        protected override void OnPause()
        {
            base.OnPause();
        }




    }
}
