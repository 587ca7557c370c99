using System;
using System.IO;
using Android;
using MySqlConnector;
using Xunit;

// O app guarda estado estático (MyDB.Conn, VendaQmc.Instance): um teste de cada vez
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyraDor.Tests
{
    //
    //Um aparelho novo (stand-in), num $HOME novo, com o app aberto pelo ícone.
    //Pede os servidores stand-in já no ar (stubs/servidor.sh), como o comando de testes do README faz.
    //
    public sealed class Aparelho : IDisposable
    {
        public const string Servico = "http://127.0.0.1:8088/winphone2mysql/index.php/main";
        /// <summary>
        /// Static, so the full sync runs once per test run. Later devices start from a copy of the
        /// file.
        /// </summary>
        static string bancoSincronizado;

        public readonly string Home;
        public Dispositivo Dispositivo;
        public string Tela;

        public Aparelho(bool sincronizado = true)
        {
            // Built before this device's HOME is set. The inner device sets HOME to its own folder
            // and is disposed before this one starts.
            var banco = sincronizado ? BancoSincronizado() : null;
            Home = Directory.CreateTempSubdirectory("syrador").FullName;
            Directory.CreateDirectory(Path.Combine(Home, "Documents"));
            if (banco != null)
                File.Copy(banco, Banco);
            Reiniciar();
        }

        public string Banco => Path.Combine(Home, "Documents", "serv.db");

        //Abre o app de novo no mesmo $HOME (mesmo banco e preferências)
        public void Reiniciar()
        {
            // Stops the previous UI thread before a new device replaces it.
            Dispositivo?.Dispose();
            // Must come before the Dispositivo constructor, which creates Documents under HOME.
            Environment.SetEnvironmentVariable("HOME", Home);
            Dispositivo = new Dispositivo(typeof(Apresentacao).Assembly);
            Tela = Dispositivo.Iniciar();
        }

        public string Faz(params string[] comandos)
        {
            foreach (var comando in comandos)
                Tela = Dispositivo.Comando(comando);
            return Tela;
        }

        //Preenche a tela de conexão e salva (o app sincroniza)
        public string Conectar(string senha = "chef", string servico = Servico) => Faz("type edtHostConexao " + servico, "type edtHostName 127.0.0.1",
            "type edtDatabase veldatix", "type edtUsername chef", "type edtPassword " + senha, "click btnSalvarConexao");

        //Login demo/demo; fecha as mensagens do caixa se houver
        public string Entrar()
        {
            Faz("click btnLogar");
            // "press Ok" throws when no dialog is open, so it is sent only when the message
            // appeared.
            return Tela.Contains("Mensagens do caixa") ? Faz("press Ok") : Tela;
        }

        //Abre a venda da mesa no teclado do pedido
        public string AbrirMesa(string mesa) => Faz("click btnMenuVenda", "type edtVendaMesa " + mesa, "click btnVendaAbrir");

        //Digita um produto e a quantidade no teclado e salva (sem vínculo)
        public string Pedir(string codigo, string quantidade = "1")
        {
            // Each character is one key. For example, "12" clicks R1 and then R2.
            foreach (var c in codigo)
                Faz("click R" + c);
            Faz("click enter");
            foreach (var c in quantidade)
                Faz("click R" + c);
            return Faz("click enter", "press Sim");
        }

        static string BancoSincronizado()
        {
            if (bancoSincronizado == null)
            {
                using var a = new Aparelho(false);
                a.Faz("click btnSenha");
                Assert.Contains("Conexão salva e dados sincronizados!", a.Conectar());
                bancoSincronizado = Path.GetTempFileName();
                File.Copy(a.Banco, bancoSincronizado, true);
            }
            return bancoSincronizado;
        }

        //Consulta o banco do ERP (MariaDB do stand-in)
        public static string Erp(string sql)
        {
            using var conexao = new MySqlConnection("Server=127.0.0.1;User ID=chef;Password=chef;Database=veldatix");
            conexao.Open();
            // Returns the first column of the first row, or null when the query returns no rows.
            return new MySqlCommand(sql, conexao).ExecuteScalar()?.ToString();
        }

        public void Dispose() => Dispositivo.Dispose();
    }
}
