/*
 * Runs the login screen: it binds the layout's views, restores or prefills the credentials, opens
 * the local SQLite database file serv.db in the app's personal folder and keeps a query over its
 * Operadores table. Each button handler runs that query again, so the operator count and the login
 * check always reflect the current table. A successful login copies the operator's fields into the
 * shared VendaQmc singleton and opens MainMenu without finishing this screen. While the table is
 * empty, both Login and Settings lead straight to ConfiguracoesDeConexao; otherwise Settings first
 * asks for the daily password.
 */
using System;
using System.Linq;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Support.V7.App;
using SyraDor.Vendas;
using SyraDor.Geral;
using SyraDor.DB.Local;
using SQLite;
using Android.Preferences;
using Android.Support.V7.Widget;
using System.IO;

namespace SyraDor
{
    [Activity(Label = "Veldatix CHEF Mobile", Icon = "@drawable/icon", Theme = "@style/MyThemeDarkNoActionBar", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class MainActivity : AppCompatActivity
    {
        //Cria um objeto do tipo VendaQmc e inicializa com a instancia do objeto criado
        //Desta forma é possivel controlar as vendas do QMC
        VendaQmc venda = VendaQmc.Instance;

        // Declaração dos objetos da classe principal
        Button btnLogin, btnCancelar,btnSenha;
        EditText Login, Senha;
        TextView btnAbout;
        CheckBox checkLembrar;
        //
        //Prefs gerenciador das configurações da tela de login
        //
        ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(Application.Context);
        //
        //Define um cursor do tipo operadores para verificar a tabela
        //
        TableQuery<MyDB.Operadores> operadores;

        // Onde a maior parte é inicializada
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Carrega a tela
            SetContentView(Resource.Layout.Main);
            // Must run after SetContentView, because CapturarID looks the views up in the inflated
            // layout and the handlers are attached to those views.
            Inicializar();
        }

        //
        //Inicaliza todos os componentes necessários para a tela de Login
        //
        void Inicializar()
        { 
            //
            //Captura o ID de cada componente
            //
            CapturarID();
            //
            //Configura todos os eventos dos botões
            //
            btnLogin.Click += LoginAutenticar;
            btnCancelar.Click += LoginCancelar;
            btnSenha.Click += LoginSettings;
            btnAbout.Click += LoginAbout;

            // Each tick or untick saves at once. Unticking only rewrites the Lembrar flag, so the
            // stored Login and Senha keys remain, but they are ignored at the next start because
            // the flag no longer equals "sim".
            checkLembrar.Click += LembrarSenha;

            // Only the exact value "sim" restores the saved fields. A missing key returns "" and
            // falls into the else branch, which prefills fixed values.
            if (prefs.GetString("Lembrar", "").Equals("sim"))
            {
                checkLembrar.Checked = true;
                Login.Text = prefs.GetString("Login", "");
                Senha.Text = prefs.GetString("Senha", "");
            }
            else
            {
                checkLembrar.Checked = false;
                Login.Text = "demo";
                Senha.Text = "demo";
            }

            var path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "serv.db");
            // The new instance is not kept; the code after it reads the static MyDB.Conn.
            new MyDB(path);

            // A SQLite-net TableQuery is lazy, and each Count() or enumeration issues a new query.
            // Operators saved in the settings screen are therefore seen when the user returns
            // here.
            operadores = MyDB.Conn.Table<MyDB.Operadores>();


            // The host check runs only when at least one operator is stored.
            if (operadores.Count() > 0)
            {
                AlterarHost();

            }


        }

        //
        //Captura todos os ID dos componentes da tela
        //
        void CapturarID()
        {
            
            Login = FindViewById<EditText>(Resource.Id.etxtLogin);
            Senha = FindViewById<EditText>(Resource.Id.etxtSenha);
            checkLembrar = FindViewById<CheckBox>(Resource.Id.checkLembra);
            btnLogin = FindViewById<Button>(Resource.Id.btnLogar);
            btnCancelar = FindViewById<Button>(Resource.Id.btnCancelar);
            btnSenha = FindViewById<Button>(Resource.Id.btnSenha);
            btnAbout = FindViewById<TextView>(Resource.Id.btnabout);
        }
        //
        //Autentica o login e a senha no banco local
        //
        private void LoginAutenticar(object sender, EventArgs e)
        {

            // With no operators there is nothing to match. The dialog cannot be dismissed and its
            // only button opens the connection settings, and the return skips the query below.
            if (operadores.Count() == 0)
            {

                var alert = new Android.Support.V7.App.AlertDialog.Builder(this);
                alert.SetTitle("Login");
                alert.SetMessage("Nenhum usuário registrado. \n Ir para configurações.");
                alert.SetCancelable(false);
                alert.SetPositiveButton("Ok", (senderAlert, args) =>
                {
                   StartActivity(new Intent(this, typeof(ConfiguracoesDeConexao)));
                });
                alert.Show();

                return;
                 
            }
        
            // Both fields must match the stored login and senha exactly. Count() and First() below
            // each run this query against the database.
            var LoginQuery = from s in operadores
                                        where (s.login == Login.Text && s.senha == Senha.Text)
                                        select s;

            if (LoginQuery.Count() > 0)
            {
                //Encontrou o operador
                var lq = LoginQuery.First();
                // MainMenu later reads Usuario.idOperador from this same singleton, so these
                // fields must be set before StartActivity.
                venda.Usuario.idPessoa = lq.idPessoa;
                venda.Usuario.idOperador = lq.idOperador;
                venda.Usuario.comissaoVenda = lq.comissaoVenda;
                venda.Usuario.login = lq.login;
                // The handler is reused with null arguments because it reads only the checkbox and
                // the fields. It stores the credentials that actually logged in, including edits
                // made after the box was ticked.
                if (checkLembrar.Checked)
                    LembrarSenha(null, null); //Guarda o login e a senha com que entrou
                // This activity stays on the back stack, so finishing MainMenu returns the user to
                // this screen.
                StartActivity(new Intent(this, typeof(MainMenu)));   
            }
            else
            {
                //Não encontrou o operador
                Toast.MakeText(this,"Usuário ou senha inválido.",ToastLength.Short).Show();
            }
        }

        //
        //Cancela a execução do aplicativo
        //
        private void LoginCancelar(object sender, EventArgs e)
        {
            // "Sim" finishes the activity and "Não" only closes the dialog.
            Utils.CreateAlert(this, "Confirmação", "Deseja fechar o Veldatix CHEF?", "Sim", (senderAlert, args) =>
            {
                this.Finish();
            }, "Não", (senderAlert, args) =>
            {
                return;
            }, null, null , true).Show();
        }

        private void LembrarSenha(object sender, EventArgs e)
        {
            if (checkLembrar.Checked)
            {
                ISharedPreferencesEditor editarprefs = prefs.Edit();
                editarprefs.PutString("Lembrar", "sim");
                editarprefs.PutString("Login", Login.Text);
                editarprefs.PutString("Senha", Senha.Text);
                editarprefs.Commit();
            }
            else
            {
                ISharedPreferencesEditor editarprefs = prefs.Edit();
                editarprefs.PutString("Lembrar", "não");
                editarprefs.Commit();
            }
        }

        private void LoginAbout(object sender, EventArgs e)
        {
            StartActivity(new Intent(this,typeof(Sobre)));

        }


        private void LoginSettings(object sender, EventArgs e)
        {

            // When there are no operators, the daily password is not asked for, so a first setup
            // can reach the connection screen.
            if (operadores.Count() == 0)
            {
                StartActivity(new Intent(this, typeof(ConfiguracoesDeConexao)));
                return;
            }
         


                var alert = new Android.Support.V7.App.AlertDialog.Builder(this);

                View view = LayoutInflater.Inflate(Resource.Layout.search, null);
                var search = view.FindViewById<EditText>(Resource.Id.edtPesquisar);

                alert.SetView(view);
                alert.SetTitle("Insira a senha do dia: ");

                // An AlertDialog closes when its button is pressed, so every outcome below happens
                // after the prompt is gone.
                alert.SetPositiveButton("Confirmar", (senderAlert, args) =>
                {
                    // An empty entry shows a message whose Ok does nothing more. The user must
                    // press the settings button again to get a new prompt.
                    if (search.Text == "")
                    {
                        var alertSenha = new Android.Support.V7.App.AlertDialog.Builder(this);
                        alertSenha.SetMessage("Digite a senha.");
                        alertSenha.SetCancelable(false);
                        alertSenha.SetPositiveButton("Ok", (senderSenha, argsSenha) =>
                        {
                            return;

                        });
                        alertSenha.Show();
                    }
                    else
                    {
                        // The typed text is compared with the string form of SenhaDia()'s result.
                        if (search.Text == OperacoesString.SenhaDia().ToString())
                        {
                            StartActivity(new Intent(this, typeof(ConfiguracoesDeConexao)));
                        }
                        else
                        {
                            var alertSenha = new Android.Support.V7.App.AlertDialog.Builder(this);
                            alertSenha.SetTitle("Acesso Restrito");
                            alertSenha.SetMessage("Somente o suporte técnico tem acesso.");
                            alertSenha.SetCancelable(false);
                            alertSenha.SetPositiveButton("Ok", (senderSenha, argsSenha) =>
                            {
                                // A wrong password reopens the prompt after Ok, so the user loops
                                // until the entry is correct or the prompt is dismissed.
                                LoginSettings(null,null);
                            });
                            alertSenha.Show();
                        }
                    }
                    

                });
                


                var dialog = alert.Create();
                // The soft input mode is set on the created dialog before Show, so the keyboard
                // opens together with it.
                dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
                dialog.Show(); 
        }

        /// <summary>
        /// Back does not call the base method, so the screen closes only through "Sim" in the same
        /// confirmation used by Cancelar.
        /// </summary>
        public override void OnBackPressed()
        {
            {
                Utils.CreateAlert(this, "Confirmação", "Deseja fechar o Veldatix CHEF?", "Sim", (senderAlert, args) =>
                {
                    this.Finish();
                }, "Não", (sender, args) =>
                {
                    return;
                }, null, null, true).Show();
                
            }
        }



        //
        //Função temporária para alterar o host do stocchef
        //
        private void AlterarHost()
        {
            // Any failure here, including a null result from GetConexao, is swallowed so that it
            // cannot stop the login screen from opening.
            try
            {
                var conect = MyDB.GetConexao();
                // When the stored host equals one fixed address, row Id 0 of conexao is rewritten
                // to another fixed address. The null check keeps Equals from throwing on an empty
                // column, and the rows returned by Query are ignored.
                if (conect.hostConexao != null && conect.hostConexao.Equals("http://legacy-host.example/winphone2mysql/index.php/main"))
                {
                    MyDB.Conn.Query<MyDB.Conexao>("UPDATE conexao SET hostConexao = 'http://service-host.example/winphone2mysql/index.php/main' WHERE Id = " + 0);
                }

            }
            catch (Exception e)
            {
                //Nothing
            }
        }
    }
}
