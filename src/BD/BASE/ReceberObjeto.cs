/*
 * Sends the SQL text a subclass sets to a web service as serialized JSON and turns the JSON reply
 * into a list type derived from ListObjeto. Callers set DadosConexao and WebService and then await
 * Receber, while subclasses only assign SQL in their constructors.
 */
using Newtonsoft.Json;
using static SyraDor.BD.Sincronizacao;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SyraDor.BD.BASE
{
    public interface IReceberObjeto<T> where T : ListObjeto
    {
        JsonConn DadosConexao { get; set; }
        string WebService { get; set; }
        Task<T> Receber();
    }

    public abstract class ReceberObjeto<T> : IReceberObjeto<T> where T : ListObjeto
    {
        private JsonConn _dadosConexao;
        private string _webService;
        protected string SQL;

        public JsonConn DadosConexao
        {
            get => _dadosConexao;
            set => _dadosConexao = value;
        }

        public string WebService
        {
            get => _webService;
            set => _webService = value;
        }

        public async Task<T> Receber()
        {
            // DadosConexao must be set before this call, because its query field is overwritten
            // here and keeps the last query sent.
            _dadosConexao.query = SQL;

            var UpdateJson = JsonConvert.SerializeObject(_dadosConexao);
            UConexaoWebService conn;
            int i = 0;
            // Makes up to three attempts, and each polls for a reply up to 30 times at 2 s. A
            // reply starting with ERRO is retried after 150 ms and is thrown after the third
            // attempt.
            do
            {
                i++;
                conn = new UConexaoWebService();
                conn.ConexaoJson(WebService, UpdateJson);

                for (int a = 0; (conn.StringRetorno == "" || conn.StringRetorno == null) && a < 30; a++) //Aguarda até 1 minuto pelo retorno da string.
                    Thread.Sleep(TimeSpan.FromSeconds(2));

                if (!conn.StringRetorno.StartsWith("ERRO"))
                    break;

                Thread.Sleep(150);
            } while (i < 3);

            if (conn.StringRetorno.StartsWith("ERRO"))
                throw new Exception(conn.StringRetorno);

            return JsonConvert.DeserializeObject<T>(conn.StringRetorno);
        }
    }
}
