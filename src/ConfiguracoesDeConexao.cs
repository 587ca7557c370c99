/*
 * Edits the server connection settings kept as the single local row with Id 0, and fills the
 * fields from that row when it exists. Saving writes the row first and only then runs a full sync.
 * The new values therefore stay saved even when the sync fails, and the screen stays open for
 * another try. Only a successful sync ends with an alert whose OK closes the activity.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.App;
using Android.Widget;
using SyraDor.DB.Local;
using SyraDor.Geral;

namespace SyraDor
{
    [Activity(Label = "Configurações de Conexão", Theme = "@style/MyThemeDarkNoActionBar", ScreenOrientation = ScreenOrientation.Portrait)]
    public class ConfiguracoesDeConexao : AppCompatActivity
    {
        /// <summary>
        /// The five fields map one to one onto the Conexao columns of the same names.
        /// </summary>
        private EditText hostConexao;
        private EditText hostName;
        private EditText database;
        private EditText username;
        private EditText password;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.ConfiguracoesDeConexao);

            hostConexao = FindViewById<EditText>(Resource.Id.edtHostConexao);
            hostName = FindViewById<EditText>(Resource.Id.edtHostName);
            database = FindViewById<EditText>(Resource.Id.edtDatabase);
            username = FindViewById<EditText>(Resource.Id.edtUsername);
            password = FindViewById<EditText>(Resource.Id.edtPassword);
            FindViewById<Button>(Resource.Id.btnSalvarConexao).Click += SalvarAsync;

            //Preenche os campos com a conexão gravada, se houver
            var conexao = MyDB.GetConexao();
            // GetConexao gives null both before the local database is opened and when row 0 was
            // never saved; in those cases the fields stay empty.
            if (conexao != null)
            {
                hostConexao.Text = conexao.hostConexao;
                hostName.Text = conexao.hostName;
                database.Text = conexao.database;
                username.Text = conexao.username;
                password.Text = conexao.password;
            }
        }

        private async void SalvarAsync(object sender, EventArgs e)
        {
            //Grava a conexão (sempre a linha Id = 0)
            MyDB.Conn.InsertOrReplace(new MyDB.Conexao
            {
                Id = 0,
                hostConexao = hostConexao.Text,
                hostName = hostName.Text,
                database = database.Text,
                username = username.Text,
                password = password.Text
            });

            //Sincroniza os dados com o servidor
            BD.Sincronizacao sinc = new BD.Sincronizacao();

            // Nothing above checks the fields, so empty values are saved as they are before this
            // sync starts.
            await Utils.Aguardar(this, "Sincronizando", "Sincronizando com o servidor...", sinc.Sincronizar);

            if (sinc.ErroSincronizacao)
            {
                Utils.CreateAlert(this, "Erro", "Erro ao sincronizar.\n" + sinc.Erro.ToString(), "Ok", null, null, null, null, null, true).Show();
            }
            else
            {
                //Volta para a tela de login
                Utils.CreateAlert(this, "Sucesso", "Conexão salva e dados sincronizados!", "Ok", (senderAlert, args) =>
                {
                    // Finish runs only from the OK callback, so the activity stays open until the
                    // user acknowledges the success alert.
                    Finish();
                }, null, null, null, null, false).Show();
            }
        }
    }
}
