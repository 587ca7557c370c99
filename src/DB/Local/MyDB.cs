/*
 * Holds the local SQLite copy of ERP data and the one static connection that every screen uses
 * through MyDB.Conn. Constructing MyDB opens or reuses the connection for a path and creates any
 * missing table. Until that has run, Conn is null: GetConexao returns null, and direct uses such
 * as Conn.Table or Conn.InsertOrReplace have no connection to work on. The nested classes are
 * sqlite-net row mappings whose properties become columns of the table named in their Table
 * attribute.
 */
using SQLite;

namespace SyraDor.DB.Local
{
    //
    //Banco local (SQLite) com a cópia dos dados do ERP usados pelo aplicativo
    //
    public class MyDB
    {
        //Conexão única com o banco local, usada por todo o aplicativo
        public static SQLiteConnection Conn;

        /// <summary>
        /// Called again with the same path, it keeps the open connection and only reruns
        /// CreateTable. A different path replaces Conn with a new connection, which all later
        /// static uses then see.
        /// </summary>
        public MyDB(string path)
        {
            //Reaproveita a conexão se o mesmo banco já estiver aberto
            if (Conn == null || Conn.DatabasePath != path)
                Conn = new SQLiteConnection(path);

            //Cria as tabelas que ainda não existem
            Conn.CreateTable<Conexao>();
            // sqlite-net's CreateTable creates the table when it is missing, and adds columns for
            // new properties to an existing table while keeping its rows, so these calls can run
            // on every start.
            Conn.CreateTable<Operadores>();
            Conn.CreateTable<Configuracoes>();
            Conn.CreateTable<Composicao>();
            Conn.CreateTable<GrupoProdutos>();
            Conn.CreateTable<Produtos>();
            Conn.CreateTable<ProdutosOpcionais>();
            Conn.CreateTable<Tamanho>();
            Conn.CreateTable<ProdutosTamanho>();
            Conn.CreateTable<TabelaPrecos>();
            Conn.CreateTable<Precos>();
            Conn.CreateTable<QMC>();
            Conn.CreateTable<ProdutosImagem>();
        }

        //
        //Retorna os dados de conexão com o servidor (registro Id = 0) ou null se não configurado
        //
        public static Conexao GetConexao()
        {
            if (Conn == null)
                return null;

            // Find looks up by primary key and returns null when no row has Id 0.
            return Conn.Find<Conexao>(0);
        }

        [Table("conexao")]
        public class Conexao
        {
            /// <summary>
            /// The key is fixed and has no AutoIncrement. Writing a Conexao with Id 0 through
            /// InsertOrReplace therefore overwrites the one existing row instead of adding another.
            /// </summary>
            [PrimaryKey]
            public int Id { get; set; }
            public string hostConexao { get; set; } //URL do web service
            public string hostName { get; set; }
            public string database { get; set; }
            public string username { get; set; }
            public string password { get; set; }
        }

        [Table("operadores")]
        public class Operadores
        {
            /// <summary>
            /// Like most classes here, Operadores has no PrimaryKey, so sqlite-net can only reach
            /// its rows through queries; Find, Update and Delete by object need a key.
            /// </summary>
            public int idOperador { get; set; }
            public string login { get; set; }
            public string senha { get; set; }
            public int idPessoa { get; set; }
            public double comissaoVenda { get; set; }
        }

        [Table("configuracoes")]
        public class Configuracoes
        {
            /// <summary>
            /// SQLite assigns Id on Insert; each row carries grupo, chave and valor as text.
            /// </summary>
            [PrimaryKey, AutoIncrement]
            public int Id { get; set; }
            public string grupo { get; set; }
            public string chave { get; set; }
            public string valor { get; set; }
        }

        [Table("composicao")]
        public class Composicao
        {
            public long idComposto { get; set; }
            public long idComponente { get; set; }
            /// <summary>
            /// Qtde is single precision, unlike the double amounts elsewhere.
            /// </summary>
            public float Qtde { get; set; }
        }

        [Table("grupo_produtos")]
        public class GrupoProdutos
        {
            public int idgrupoProduto { get; set; }
            public string tpRestaurante { get; set; }
            public string tpFracionado { get; set; }
            public string descricao { get; set; }
            public string tipo { get; set; }
            public double comissaoVenda { get; set; }
            public int fabricante { get; set; }
            public string impressora { get; set; }
            public string ipImpressora { get; set; }
        }

        [Table("produtos")]
        public class Produtos
        {
            public long idProduto { get; set; }
            public int idgrupoProduto { get; set; }
            public string nome { get; set; }
            public string descricao { get; set; }
            public string referencia { get; set; }
            public string un { get; set; }
            public string codBarras { get; set; }
            public string tpManufatura { get; set; }
            public string cstICMS { get; set; }
            public float pICMS { get; set; }
            public double custo { get; set; }
            public double valCompra { get; set; }
            public double valAquisicao { get; set; }
            public double valVenda { get; set; }
            public string localizacao { get; set; }
            public double estoque { get; set; }
            public string tpOpcional { get; set; }
        }

        [Table("produtos_opcionais")]
        public class ProdutosOpcionais
        {
            public long idProduto { get; set; }
            public long idOpcional { get; set; }
        }

        [Table("tamanho")]
        public class Tamanho
        {
            public int idTamanho { get; set; }
            public string nome { get; set; }
            public int qtdeFatias { get; set; }
            public int qtdeSabores { get; set; }
        }

        [Table("produtos_tamanho")]
        public class ProdutosTamanho
        {
            public long idProduto { get; set; }
            public int idTamanho { get; set; }
            public double valor { get; set; }
        }

        [Table("tabela_precos")]
        public class TabelaPrecos
        {
            public int idTabelaPreco { get; set; }
            public string status { get; set; }
            public string nome { get; set; }
            public string descricao { get; set; }
        }

        [Table("precos")]
        public class Precos
        {
            public int idTabelaPreco { get; set; }
            public long idProduto { get; set; }
            public double valVenda { get; set; }
            public int qtde { get; set; }
        }

        [Table("qmc")]
        public class QMC
        {
            /// <summary>
            /// idQmc is what Conferencia sends to the server and what Venda stores in the sale;
            /// codMesaConta is matched exactly against the code the user types.
            /// </summary>
            public int idQmc { get; set; }
            public int tipo { get; set; }
            public string codMesaConta { get; set; }
        }

        [Table("produtos_imagem")]
        public class ProdutosImagem
        {
            public long idProduto { get; set; }
            public string base64 { get; set; }
        }
    }
}
