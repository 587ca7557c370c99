// Stand-in for the Android device (no Android runs here): one UI thread with its SynchronizationContext,
// the activity stack, open dialogs and toasts, the user's commands and the screen as text.
// The same API serves the tests and the launcher in stubs/Device.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;

namespace Android
{
    public class Dispositivo : IDisposable
    {
        public static Dispositivo Atual { get; private set; }

        public Assembly App { get; }
        internal readonly List<Activity> Pilha = new List<Activity>();
        internal readonly List<AlertDialog> Dialogos = new List<AlertDialog>();
        internal readonly List<string> Toasts = new List<string>();
        readonly Dictionary<int, string> nomesId = new Dictionary<int, string>();
        readonly Dictionary<int, string> nomesLayout = new Dictionary<int, string>();
        readonly ContextoUI ui = new ContextoUI();

        public Dispositivo(Assembly app)
        {
            Atual = this;
            App = app;
            // A pasta particular do app (SpecialFolder.Personal) fica em $HOME
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(System.Environment.GetEnvironmentVariable("HOME"), "Documents"));
            // O app formata e lê números como um aparelho brasileiro
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("pt-BR");
            var resource = app.GetType(app.GetCustomAttribute<Android.Runtime.ResourceDesignerAttribute>().FullName);
            foreach (var (classe, nomes) in new[] { ("Id", nomesId), ("Layout", nomesLayout) })
                foreach (var campo in resource.GetNestedType(classe).GetFields())
                    nomes[(int)campo.GetValue(null)] = campo.Name;
        }

        internal string NomeLayout(int id) => nomesLayout[id];
        internal int IdPorNome(string nome) => nomesId.First(n => n.Value == nome).Key;

        public bool Encerrado => Pilha.Count == 0;
        public Activity Topo => Pilha.LastOrDefault();

        // Abre a activity MainLauncher do app, como o ícone do aparelho
        public string Iniciar()
        {
            var tipo = App.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            Executar(() => Activity.Abrir(new Intent(null, tipo), null, 0));
            return "== " + tipo.Name + ": " + tipo.GetCustomAttribute<ActivityAttribute>().Label + "\n" + Tela();
        }

        // Roda a ação na thread de UI e espera até os handlers async void do app terminarem
        public void Executar(Action acao)
        {
            // Unlike Android, where posting to the UI thread never makes the caller wait, this
            // blocks until every posted callback and async void operation ends, for up to 5
            // minutes.
            ui.Executar(acao);
        }

        // Comandos: click ID [n], longclick ID [n], type ID TEXTO, select ID POS, press BOTÃO, back, screen
        public string Comando(string linha)
        {
            var partes = linha.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (partes.Length == 0)
                return Tela();
            int n = partes.Length > 2 && int.TryParse(partes[2], out var i) ? i : 0;
            switch (partes[0])
            {
                case "click":
                    var view = Achar(partes[1], n);
                    if (view.Enabled)
                        Executar(view.Clicar);
                    break;
                case "longclick":
                    Executar(Achar(partes[1], n).ClicarLongo);
                    break;
                case "type":
                    var texto = (TextView)Achar(partes[1], 0);
                    Executar(() => texto.Text = partes.Length > 2 ? partes[2] : "");
                    break;
                case "select":
                    var spinner = (Spinner)Achar(partes[1], 0);
                    Executar(() => spinner.SetSelection(n));
                    break;
                case "press":
                    var dialogo = Dialogos.Last();
                    var botao = string.Join(" ", partes.Skip(1));
                    int b = Array.FindIndex(dialogo.Botoes, x => x?.Text == botao);
                    if (b < 0)
                        throw new ArgumentException("o diálogo não tem o botão " + botao);
                    Executar(() => dialogo.Pressionar(b));
                    break;
                case "back":
                    var aberto = Dialogos.LastOrDefault();
                    if (aberto == null)
                        Executar(Topo.OnBackPressed);
                    else if (aberto.Cancelavel)
                        aberto.Dismiss();
                    break;
                case "screen":
                    break;
                default:
                    throw new ArgumentException("comando desconhecido: " + partes[0]);
            }
            return Tela();
        }

        // A n-ésima view com esse id (ou, sem id, que comece com esse texto): diálogos de cima primeiro, depois a tela
        public View Achar(string nome, int n = 0)
        {
            var views = Dialogos.AsEnumerable().Reverse().Where(d => d.Vista != null).SelectMany(d => d.Vista.Todas())
                .Concat(Topo?.Conteudo?.Todas() ?? Enumerable.Empty<View>()).ToList();
            var achadas = views.Where(v => nomesId.GetValueOrDefault(v.Id) == nome).ToList();
            if (achadas.Count == 0)
                achadas = views.Where(v => v is TextView t && t.Text.Length > 0 && t.Text.StartsWith(nome)).ToList();
            if (n >= achadas.Count)
                throw new ArgumentException("não há view " + nome + " [" + n + "] na tela");
            return achadas[n];
        }

        // A tela como texto: activity do topo e título, views com id ou texto, diálogos e toasts novos
        public string Tela()
        {
            var sb = new StringBuilder();
            if (Topo == null)
                return "(app encerrado)\n";
            sb.AppendLine("== " + Topo.GetType().Name + ": " + Topo.Title);
            Descrever(sb, Topo.Conteudo, 1);
            foreach (var d in Dialogos)
            {
                sb.AppendLine("-- diálogo: " + d.Titulo + (d.Mensagem != null ? " | " + d.Mensagem.Replace("\n", "\\n") : ""));
                Descrever(sb, d.Vista, 2);
                sb.AppendLine("   botões: " + string.Join(" ", d.Botoes.Where(x => x != null).Select(x => "[" + x.Text + "]")));
            }
            foreach (var t in Toasts)
                sb.AppendLine("** toast: " + t);
            Toasts.Clear();
            return sb.ToString();
        }

        void Descrever(StringBuilder sb, View view, int nivel)
        {
            if (view == null)
                return;
            var nome = nomesId.GetValueOrDefault(view.Id);
            var texto = (view as TextView)?.Text;
            if (nome != null || !string.IsNullOrEmpty(texto))
            {
                sb.Append(new string(' ', nivel * 2)).Append(nome ?? "-").Append(' ').Append(view.GetType().Name);
                if (texto != null)
                    sb.Append(" \"").Append(texto.Replace("\n", "\\n")).Append('"');
                if (view is CheckBox c)
                    sb.Append(c.Checked ? " [x]" : " [ ]");
                if (view is Spinner s && s.Adapter != null)
                    sb.Append(" " + s.SelectedItem + " {" + string.Join("|", Enumerable.Range(0, s.Adapter.Count).Select(s.Adapter.GetItem)) + "}");
                if (view is ImageView iv)
                    sb.Append(iv.Imagem != null ? " imagem " + iv.Imagem.Width + "x" + iv.Imagem.Height : " sem imagem");
                if (!view.Enabled)
                    sb.Append(" (desativado)");
                sb.AppendLine();
                nivel++;
            }
            if (view is ViewGroup g)
                foreach (var filho in g.Filhos)
                    Descrever(sb, filho, nivel);
        }

        public void Dispose() => ui.Parar();

        // A thread de UI: roda o que o app posta (continuações de await) e conta os async void em andamento
        class ContextoUI : SynchronizationContext
        {
            readonly BlockingCollection<Action> fila = new BlockingCollection<Action>();
            readonly object trava = new object();
            int pendentes;
            Exception erro;

            public ContextoUI()
            {
                new Thread(() =>
                {
                    SetSynchronizationContext(this);
                    foreach (var acao in fila.GetConsumingEnumerable())
                    {
                        // An exception on this thread is kept and rethrown from Executar. On
                        // Android, an uncaught exception on the UI thread ends the app.
                        try { acao(); }
                        catch (Exception e) { erro ??= e; }
                        Terminou();
                    }
                }) { IsBackground = true, Name = "UI" }.Start();
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                Interlocked.Increment(ref pendentes);
                fila.Add(() => d(state));
            }

            public override void OperationStarted() => Interlocked.Increment(ref pendentes);
            public override void OperationCompleted() => Terminou();

            void Terminou()
            {
                if (Interlocked.Decrement(ref pendentes) == 0)
                    lock (trava)
                        Monitor.PulseAll(trava);
            }

            public void Executar(Action acao)
            {
                Post(_ => acao(), null);
                lock (trava)
                    while (Volatile.Read(ref pendentes) > 0)
                        if (!Monitor.Wait(trava, TimeSpan.FromMinutes(5)))
                            throw new TimeoutException("o app não terminou a ação em 5 minutos");
                var e = Interlocked.Exchange(ref erro, null);
                if (e != null)
                    throw new InvalidOperationException("o app parou: " + e.Message, e);
            }

            public void Parar() => fila.CompleteAdding();
        }
    }
}
