// Stand-in for the Android device and for Xamarin's Mono.Android and Android.Support.V7 libraries:
// activities, intents, dialogs, preferences and the few services the app calls. Not Xamarin's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    public enum Result { Canceled = 0, FirstUser = 1, Ok = -1 }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public string Icon { get; set; }
        public bool NoHistory { get; set; }
        public string Theme { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }

    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public class Activity : Context
    {
        Activity chamador;
        int pedido;
        Result resultado = Result.Canceled;
        Intent dadosResultado;
        internal View Conteudo;

        public Intent Intent { get; set; }
        public string Title { get; set; }
        public LayoutInflater LayoutInflater => new LayoutInflater(this);

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnPause() { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnBackPressed() => Finish();

        public void SetContentView(int layoutResID) => Conteudo = LayoutInflater.Inflate(layoutResID, null);
        public T FindViewById<T>(int id) where T : View => Conteudo?.FindViewById<T>(id);

        public void StartActivity(Type tipo) => StartActivity(new Intent(this, tipo));
        /// <summary>
        /// This runs synchronously in this stub: the caller is paused and the new activity's
        /// OnCreate finishes before StartActivity returns. Android instead queues the start and
        /// creates the activity later.
        /// </summary>
        public void StartActivity(Intent intent) => Abrir(intent, null, 0);
        public void StartActivityForResult(Intent intent, int requestCode) => Abrir(intent, this, requestCode);

        // Cria a activity, pausa a de baixo (que sai da pilha se NoHistory) e chama OnCreate
        internal static void Abrir(Intent intent, Activity chamador, int pedido)
        {
            var pilha = Dispositivo.Atual.Pilha;
            var atributo = intent.Classe.GetCustomAttribute<ActivityAttribute>();
            var nova = (Activity)Activator.CreateInstance(intent.Classe);
            nova.Intent = intent;
            nova.Title = atributo?.Label ?? intent.Classe.Name;
            nova.chamador = chamador;
            nova.pedido = pedido;

            var anterior = pilha.LastOrDefault();
            if (anterior != null)
            {
                anterior.OnPause();
                if (anterior.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true)
                    anterior.Fechar();
            }
            pilha.Add(nova);
            nova.OnCreate(null);
        }

        public void SetResult(Result resultCode) => SetResult(resultCode, null);
        public void SetResult(Result resultCode, Intent data)
        {
            resultado = resultCode;
            dadosResultado = data;
        }

        bool Fechar()
        {
            Dispositivo.Atual.Dialogos.RemoveAll(d => d.Contexto == this);
            return Dispositivo.Atual.Pilha.Remove(this);
        }

        public void Finish()
        {
            // The caller's OnActivityResult fires at once inside Finish, and only if the caller is
            // still on the stack. Android delivers it later, when the caller comes back to the
            // front.
            if (Fechar() && chamador != null && Dispositivo.Atual.Pilha.Contains(chamador))
                chamador.OnActivityResult(pedido, resultado, dadosResultado);
        }
    }
}

namespace Android.Content
{
    public class Context
    {
        public const string ConnectivityService = "connectivity";

        /// <summary>
        /// Every name except the connectivity one gives null in this stub; Android returns real
        /// services for its other names.
        /// </summary>
        public object GetSystemService(string name) => name == ConnectivityService ? new Android.Net.ConnectivityManager() : null;
    }

    public class Intent
    {
        internal Type Classe;
        readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        public Intent() { }
        public Intent(Context context, Type type) => Classe = type;

        public Intent PutExtra(string name, string value) => Por(name, value);
        public Intent PutExtra(string name, int value) => Por(name, value);
        public Intent PutExtra(string name, bool value) => Por(name, value);

        Intent Por(string name, object value)
        {
            extras[name] = value;
            return this;
        }

        public string GetStringExtra(string name) => extras.GetValueOrDefault(name) as string;
        public int GetIntExtra(string name, int defaultValue) => extras.GetValueOrDefault(name) is int v ? v : defaultValue;
        public bool GetBooleanExtra(string name, bool defaultValue) => extras.GetValueOrDefault(name) is bool v ? v : defaultValue;
    }

    public enum DialogButtonType { Positive = -1, Negative = -2, Neutral = -3 }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) => Which = which;
        public int Which { get; }
    }

    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        bool Commit();
        void Apply();
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1 }
}

namespace Android.Preferences
{
    // Preferências guardadas num arquivo JSON em $HOME, como o aparelho as guarda em disco
    public class PreferenceManager : ISharedPreferences, ISharedPreferencesEditor
    {
        readonly string arquivo = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "shared_prefs.json");
        readonly Dictionary<string, string> valores;

        PreferenceManager() => valores = File.Exists(arquivo)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(arquivo))
            : new Dictionary<string, string>();

        public static ISharedPreferences GetDefaultSharedPreferences(Context context) => new PreferenceManager();

        public string GetString(string key, string defValue) => valores.GetValueOrDefault(key, defValue);
        /// <summary>
        /// Edit returns the same object, so PutString changes what GetString returns even without
        /// Commit. On Android, edits stay invisible until Commit or Apply.
        /// </summary>
        public ISharedPreferencesEditor Edit() => this;

        public ISharedPreferencesEditor PutString(string key, string value)
        {
            valores[key] = value;
            return this;
        }

        public bool Commit()
        {
            File.WriteAllText(arquivo, JsonSerializer.Serialize(valores));
            return true;
        }

        /// <summary>
        /// Apply writes the file synchronously in this stub, unlike Android, which writes to disk
        /// in the background.
        /// </summary>
        public void Apply() => Commit();
    }
}

namespace Android.Net
{
    public class ConnectivityManager
    {
        // Só a chamada de um teste desliga a rede
        public static bool Conectado = true;

        /// <summary>
        /// This is never null in the stub; on Android, ActiveNetworkInfo can be null when no
        /// network is active.
        /// </summary>
        public NetworkInfo ActiveNetworkInfo => new NetworkInfo { IsConnected = Conectado };
    }

    public class NetworkInfo
    {
        public bool IsConnected { get; set; }
    }
}

namespace Android.OS
{
    public class Bundle { }

    public static class Environment
    {
        public static Java.IO.File ExternalStorageDirectory
        {
            get
            {
                var pasta = Path.Combine(System.Environment.GetEnvironmentVariable("HOME"), "sdcard");
                Directory.CreateDirectory(pasta);
                return new Java.IO.File(pasta);
            }
        }
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path) => Path = path;
        public string Path { get; }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName) => FullName = fullName;
        public string FullName { get; }
        public bool IsApplication { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class GeneratedEnumAttribute : Attribute { }
}

namespace Android.Support.V7.App
{
    using Android.App;

    public class AppCompatActivity : Activity
    {
        public ActionBar SupportActionBar { get; private set; }

        public void SetSupportActionBar(Android.Support.V7.Widget.Toolbar toolbar) => SupportActionBar = new ActionBar(this);
    }

    public class ActionBar
    {
        readonly Activity activity;

        internal ActionBar(Activity activity) => this.activity = activity;

        public string Title
        {
            get => activity.Title;
            set => activity.Title = value;
        }
    }

    public class AlertDialog
    {
        internal Context Contexto;
        internal string Titulo, Mensagem;
        internal View Vista;
        internal bool Cancelavel = true;
        internal readonly Button[] Botoes = new Button[3];
        internal readonly EventHandler<DialogClickEventArgs>[] Acoes = new EventHandler<DialogClickEventArgs>[3];

        public Window Window { get; } = new Window();

        public void SetView(View view) => Vista = view;
        /// <summary>
        /// A button that was never set gives null, as on Android. A value other than -1, -2 or -3
        /// throws here instead of giving null.
        /// </summary>
        public Button GetButton(int whichButton) => Botoes[-1 - whichButton];

        public void Show()
        {
            if (!Dispositivo.Atual.Dialogos.Contains(this))
                Dispositivo.Atual.Dialogos.Add(this);
        }

        public void Dismiss() => Dispositivo.Atual.Dialogos.Remove(this);
        public void Cancel() => Dismiss();

        // Botão tocado: o Click posto pelo app roda no lugar do padrão (fechar e chamar a ação)
        internal void Pressionar(int i)
        {
            if (Botoes[i].TemClick)
            {
                Botoes[i].Clicar();
                return;
            }
            Dismiss();
            Acoes[i]?.Invoke(this, new DialogClickEventArgs(-1 - i));
        }

        public class Builder : IDisposable
        {
            readonly AlertDialog dialogo = new AlertDialog();

            public Builder(Context context) => dialogo.Contexto = context;

            public Builder SetTitle(string title) { dialogo.Titulo = title; return this; }
            public Builder SetMessage(string message) { dialogo.Mensagem = message; return this; }
            public Builder SetView(View view) { dialogo.Vista = view; return this; }
            public Builder SetCancelable(bool cancelable) { dialogo.Cancelavel = cancelable; return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Botao(0, text, handler);
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => Botao(1, text, handler);
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => Botao(2, text, handler);

            Builder Botao(int i, string texto, EventHandler<DialogClickEventArgs> acao)
            {
                dialogo.Botoes[i] = new Button(dialogo.Contexto) { Text = texto };
                dialogo.Acoes[i] = acao;
                return this;
            }

            public AlertDialog Create() => dialogo;

            public AlertDialog Show()
            {
                dialogo.Show();
                return dialogo;
            }

            public void Dispose() { }
        }
    }
}
