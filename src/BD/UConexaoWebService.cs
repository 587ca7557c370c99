using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace SyraDor.BD
{
    //
    //Envia um comando (JSON) ao web service do servidor e guarda a resposta em StringRetorno
    //
    public class UConexaoWebService
    {
        //Um só cliente HTTP para todo o aplicativo; desiste antes do minuto em que os chamadores aguardam StringRetorno
        private static readonly HttpClient cliente = new HttpClient { Timeout = TimeSpan.FromSeconds(55) };

        /// <summary>
        /// Written by Enviar on a thread-pool thread and read by callers on other threads, so every
        /// read must see the latest write.
        /// </summary>
        private volatile string _stringRetorno = "";

        //Vazio enquanto a resposta não chega; depois o corpo da resposta ou "ERRO: ..."
        public string StringRetorno
        {
            get { return _stringRetorno; }
        }

        //
        //Inicia o envio e retorna na hora; a resposta chega depois em StringRetorno
        //
        public void ConexaoJson(string url, string json)
        {
            // Cleared before the send starts, so a caller polling StringRetorno never mistakes the
            // previous answer for this one.
            _stringRetorno = "";
            // Nothing awaits this task. Enviar catches every exception, so the task never ends
            // faulted.
            Task.Run(() => Enviar(url, json));
        }

        private async Task Enviar(string url, string json)
        {
            try
            {
                // A null json is posted as an empty body.
                using (var conteudo = new StringContent(json ?? "", Encoding.UTF8, "application/json"))
                using (var resposta = await cliente.PostAsync(url, conteudo).ConfigureAwait(false))
                {
                    string corpo = await resposta.Content.ReadAsStringAsync().ConfigureAwait(false);

                    // A failed status becomes, for example, "ERRO: HTTP 500 Internal Server Error
                    // - detail", with the body only when it has text.
                    if (!resposta.IsSuccessStatusCode)
                        _stringRetorno = "ERRO: HTTP " + (int)resposta.StatusCode + " " + resposta.ReasonPhrase + (String.IsNullOrWhiteSpace(corpo) ? "" : " - " + corpo.Trim());
                    else
                        _stringRetorno = corpo == "" ? "ERRO: resposta vazia do servidor" : corpo;
                }
            }
            catch (Exception e)
            {
                // Network errors and the 55-second timeout also land here, so callers only have to
                // test for the "ERRO: " prefix.
                _stringRetorno = "ERRO: " + e.Message;
            }
        }
    }
}
