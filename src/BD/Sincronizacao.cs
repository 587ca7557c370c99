/*
 * Keeps an Android device's local tables and a remote MySQL database in step through a web service
 * that receives a JSON body holding SQL text plus the connection credentials. Receber downloads
 * catalogue and configuration tables and Gravar then replaces the matching local tables. Enviar,
 * EnviarConferencia and LeituraMensagemCaixa build SQL batches wrapped in START TRANSACTION/COMMIT
 * and post them. AtualizarImagens fetches, page by page, the product images the device does not
 * yet hold. Each public entry point first calls Limpar, directly or through Receber. Outcomes are
 * reported through ErroSincronizacao, QmcConferido and Erro, or a null return, except on the image
 * path, which has no catch.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyraDor.BD
{

    public class Sincronizacao
    {
        #region conexao JSON
        /// <summary>
        /// Connection credentials copied from the local connection settings on every call.
        /// Newtonsoft serializes these public fields by name, so renaming one changes the key the
        /// web service receives.
        /// </summary>
        public class Conn
        {
            public string hostname;
            public string username;
            public string password;
            public string database;
        }

        /// <summary>
        /// Request body posted to the web service: query holds one SQL statement or a whole
        /// semicolon-separated batch, and conn names the target database. Each method fills query,
        /// serializes the object and sends it to conn.hostConexao.
        /// </summary>
        public class JsonConn
        {
            public string query;
            /// <summary>
            /// Initialised so that query can be set before conn is assigned; every method here
            /// replaces it with a freshly filled Conn anyway.
            /// </summary>
            public Conn conn = new Conn();
        }
        #endregion


        /// <summary>
        /// Download results kept between Receber and Gravar: Receber fills every list first, and
        /// Gravar reads them only after all downloads have succeeded.
        /// </summary>
        private UClasseDTO.ListConfiguracoes lstConfiguracoes;
        private UClasseDTO.ListGrupoProdutos lstGrupoProdutos;
        private UClasseDTO.ListTabela_Precos lstTabelaPrecos;
        private UClasseDTO.ListComposicao lstComposicao;
        private UClasseDTO.ListOperadores lstOperadores;
        private UClasseDTO.ListProdutos lstProdutos;
        private UClasseDTO.ListProdutosOpcionais lstProdutosOpcionais;
        private UClasseDTO.ListProdutosTamanho lstProdutosTamanho;     

        private UClasseDTO.ListPrecos lstPrecos;
        private UClasseDTO.ListQmc lstQmc;
        private UClasseDTO.ListTamanho lstTamanho;

        //Erro
        private bool _erroSincronizacao = false;
        /// <summary>
        /// True after any method here has hit a server reply starting with "ERRO" or a caught
        /// exception; reset by each public call, so read it right after the call you care about.
        /// </summary>
        public bool ErroSincronizacao
        {
            get { return _erroSincronizacao; }
        }        

        private bool _qmcConferido = false;
        /// <summary>
        /// Set only by Enviar and EnviarConferencia when the server reports a vendas row with
        /// status 'V' for the idQmc group; in that case the batch was not sent and
        /// ErroSincronizacao stays false.
        /// </summary>
        public bool QmcConferido
        {
            get { return _qmcConferido; }
        }

        private System.Text.StringBuilder _erro = new System.Text.StringBuilder();
        /// <summary>
        /// Limpar swaps in a new StringBuilder, so a reference taken from this property before a
        /// call will not show the messages that call appends.
        /// </summary>
        public System.Text.StringBuilder Erro
        {
            get { return _erro; }
        }

        /// <summary>
        /// Runs Limpar so the flags, paging counters and the product id list start at their reset
        /// values.
        /// </summary>
        public Sincronizacao()
        {
            this.Limpar();
        }

        /// <summary>
        /// Resets every piece of per-call state, including sIdProdutos, which VerificaImagens
        /// builds by appending; without this reset a second AtualizarImagens call would carry over
        /// the previous id list.
        /// </summary>
        private void Limpar()
        {
            this._erroSincronizacao = false;
            this._qmcConferido = false;
            this.nInicioImagens = 0;
            this.nQtdeImagens = 0;
            this.nLimitImagens = 0;
            this._erro = new System.Text.StringBuilder();
            this.sIdProdutos = "";
        }

        /// <summary>
        /// Full download and local rewrite; Receber does its own Limpar, so errors from earlier
        /// calls are cleared here too.
        /// </summary>
        public async System.Threading.Tasks.Task Sincronizar()
        {            
            await this.Receber();            
        }

        /// <summary>
        /// Sends one sale in two round trips. First it asks whether the sale group is already in
        /// status 'V'; if so it sets QmcConferido and stops. Otherwise it posts the whole INSERT
        /// batch as one transaction. A reply starting with "ERRO" from either request sets
        /// ErroSincronizacao and copies the reply into Erro.
        /// </summary>
        public async System.Threading.Tasks.Task Enviar(SyraDor.Vendas.VendaQmc venda)
        {
            try
            {
                this.Limpar();
                // The same connection object supplies both the credentials written into the JSON
                // body and the web service address used in ConexaoJson.
                DB.Local.MyDB.Conexao conn = DB.Local.MyDB.GetConexao();
                Conn dadosConn = new Conn();
                JsonConn json = new JsonConn();

                dadosConn.hostname = conn.hostName;
                dadosConn.database = conn.database;
                dadosConn.username = conn.username;
                dadosConn.password = conn.password;

                json.conn = dadosConn;
                

                List<string> lstCmds = new List<string>();
                string cmd = "";
                // The statements are joined into a single string and run by the server in one
                // request, so the session variables set below (@idVenda, @UltimoItem, @IdPizza)
                // stay visible to every later statement in the batch.
                lstCmds.Add("START TRANSACTION;\n");

                // Convert.ToInt32 throws on a value that is not numeric; the FormatException is
                // caught at the end of the method and recorded as a sync error.
                int _PlanoVendasPadrao = Convert.ToInt32(Geral.OperacoesString.GetConfig("SCHF", "PlanoVendasPadrao", "-1"));
                int _idPrecoPadrao;
                // TryParse leaves 0 when the value does not parse. For example "3" gives 3, while
                // "abc" or "0" give 0, and the price table column is then written as unquoted
                // NULL.
                int.TryParse(Geral.OperacoesString.GetConfig("INFOGERAL", "IDPRECOPADRAOVENDA", "0"), out _idPrecoPadrao);
                string sIdPrecoPadrao = "NULL";
                string sColuna = "";
                string sValores = "";

                if (_idPrecoPadrao > 0)
                {
                    sIdPrecoPadrao = _idPrecoPadrao.ToString();
                }

                lstCmds.Add("SET @Mobile = 1;\n");
                // Reuses the idVenda already linked to this idQmc when one exists; otherwise it
                // takes a new value from getId('vendas'). This lets a later send append items to
                // the same sale.
                lstCmds.Add("SET @idVenda = COALESCE((SELECT q.`idVenda` FROM `qmc` AS q WHERE `idQmc` = " + venda.IdQmc.ToString() + "), getId('vendas'));\n");
                                
                // INSERT IGNORE makes the header insert a no-op when @idVenda already exists, so a
                // repeated send keeps the existing header and only adds item rows.
                lstCmds.Add("INSERT IGNORE INTO vendas(idVenda, razaoSocial, idVendedor, idPlanoVenda, `status`, dtVenda, hrVenda, dtAbertura, hrAbertura, idQmc) VALUES (@idVenda, '" + Vendas.VendaQmc.Escapar(venda.NomeCliente ?? "") + "', '" + venda.IdVendedor.ToString() + "', '" + _PlanoVendasPadrao.ToString() + "', '" + venda.Status + "', CURRENT_DATE(), CURRENT_TIME(), CURRENT_DATE(), CURRENT_TIME(), '" + venda.IdQmc.ToString() + "');\n");
                // Numbering continues after the highest idItem already stored for this sale, so
                // appended rows never reuse an existing number. For a new sale MAX is NULL and
                // COALESCE gives 0.
                lstCmds.Add("SET @UltimoItem = (SELECT COALESCE(MAX(idItem), 0) FROM itens_vendas WHERE idVenda = @idVenda);\n");
                // Same continuation for pizza groups: each flavoured item gets the next group
                // number after those already stored.
                lstCmds.Add("SET @IdPizza = (SELECT COALESCE(MAX(idPizza), 0) FROM itens_vendas WHERE idVenda = @idVenda);\n");
                                
                foreach (SyraDor.Vendas.ItensVendasQmc item in venda.Itens)
                {

                    // An item with no flavours becomes one row plus one row for each priced
                    // optional. An item with flavours becomes a pizza group with one row per
                    // flavour.
                    if (item.ListaSabores.Count == 0)
                    {
                        lstCmds.Add("SET @UltimoItem = @UltimoItem + 1;\n");
                        // Stores the idItem this local item received in a variable named after the
                        // local id. For example, with a stored max of 4, local item 1 becomes row
                        // 5 and @UltimoItem1 = 5, and its priced optionals become rows 6 and 7.
                        lstCmds.Add("SET @UltimoItem" + item.idItem.ToString() + " = @UltimoItem;\n");

                        // The vinculo column and its value are added only when the item has links;
                        // both strings are cleared otherwise, so no value carries over from a
                        // previous item.
                        if (item.Vinculos.Count > 0)
                        {
                            sColuna = ", vinculo";
                            sValores = ", " + item.GetIdVinculoBD();
                        }
                        else
                        {
                            sColuna = "";
                            sValores = "";
                        }

                        lstCmds.Add("INSERT INTO itens_vendas(idVenda, idItem, idPizza, idProduto, idTabelaPreco, qtde, custoUn, valUn, vDesconto, vTotal, dtInclusao, nome, un, vAcrescimo, vAquisicao, cstICMS, pICMS, tipo, idEstoque, cancelado, pAcrescimo, pDesconto, vSubTotal, obs, idVendedor, pComissaoVendedor" + sColuna + ") VALUES (@idVenda, @UltimoItem, 0, " + item.idProduto.ToString() + ", " + sIdPrecoPadrao + ", '" + Geral.OperacoesString.ValorMySQL(item.Qtde) + "', '" + Geral.OperacoesString.ValorMySQL(item.custoUn) + "', '" + Geral.OperacoesString.ValorMySQL(item.ValUn) + "', '" + Geral.OperacoesString.ValorMySQL(item.vDesconto) + "', '" + Geral.OperacoesString.ValorMySQL(item.vTotal) + "', CURRENT_DATE(), '" + Vendas.VendaQmc.Escapar(item.Nome) + "', '" + item.un + "', '" + Geral.OperacoesString.ValorMySQL(item.vAcrescimo) + "', '" + Geral.OperacoesString.ValorMySQL(item.vAquisicao) + "', '" + item.cstICMS + "', '" + Geral.OperacoesString.ValorMySQL(item.pICMS) + "', '" + item.tipo + "', '" + item.idEstoque.ToString() + "', '" + item.cancelado + "', '" + Geral.OperacoesString.ValorMySQL(item.pAcrescimo) + "', '" + Geral.OperacoesString.ValorMySQL(item.pDesconto) + "', '" + Geral.OperacoesString.ValorMySQL(item.vSubTotal) + "', '" + Vendas.VendaQmc.Escapar(item.obs) + "', '" + venda.IdVendedor.ToString() + "', '" + Geral.OperacoesString.ValorMySQL(venda.ComissaoVenda) + "'" + sValores + ");\n");

                        foreach (SyraDor.Vendas.OpcionaisQmc opc in item.ListaOpcionais)
                        {
                            // Optionals with a zero sale value produce no row. Priced ones are
                            // stored as separate lines with type 'P' and unit 'UN', and take the
                            // parent item's tax and stock fields.
                            if (opc.ValVenda != 0)
                            {
                                lstCmds.Add("SET @UltimoItem = @UltimoItem + 1;\n");
                                lstCmds.Add("INSERT INTO itens_vendas(idVenda, idItem, idPizza, idProduto, idTabelaPreco, qtde, custoUn, valUn, vDesconto, vTotal, dtInclusao, nome, un, vAcrescimo, vAquisicao, cstICMS, pICMS, tipo, idEstoque, cancelado, pAcrescimo, pDesconto, vSubTotal, obs, idVendedor, pComissaoVendedor) VALUES (@idVenda, @UltimoItem, 0, " + opc.IdOpcional.ToString() + ", " + sIdPrecoPadrao + ", " + opc.Qtde.ToString() + ", '" + Geral.OperacoesString.ValorMySQL(0) + "', '" + Geral.OperacoesString.ValorMySQL(opc.ValVenda) + "', '" + Geral.OperacoesString.ValorMySQL(0) + "', '" + Geral.OperacoesString.ValorMySQL(opc.SubTotal) + "', CURRENT_DATE(), '" + Vendas.VendaQmc.Escapar(opc.Nome) + "', 'UN', '" + Geral.OperacoesString.ValorMySQL(0) + "', '" + Geral.OperacoesString.ValorMySQL(0) + "', '" + item.cstICMS + "', '" + Geral.OperacoesString.ValorMySQL(item.pICMS) + "', 'P', '" + item.idEstoque.ToString() + "', '" + item.cancelado + "', '" + Geral.OperacoesString.ValorMySQL(0) + "', '" + Geral.OperacoesString.ValorMySQL(0) + "', '" + Geral.OperacoesString.ValorMySQL(opc.SubTotal) + "', '', '" + venda.IdVendedor.ToString() + "', '" + Geral.OperacoesString.ValorMySQL(venda.ComissaoVenda) + "');\n");
                            }
                        }
                    }
                    else
                    {
                        // One increment per flavoured item: every flavour row and flavour optional
                        // below shares this @IdPizza, while each row still gets its own
                        // @UltimoItem.
                        lstCmds.Add("SET @IdPizza = @IdPizza + 1;\n");

                        
                        // Only the first flavour's row number is stored under @UltimoItem{idItem},
                        // so the local item maps to the first row of its group.
                        bool primeiroSabor = true;

                        
                        foreach (SyraDor.Vendas.ItensVendasQmc sabor in item.ListaSabores)
                        {
                            lstCmds.Add("SET @UltimoItem = @UltimoItem + 1;\n");
                            if (primeiroSabor)
                            {
                                lstCmds.Add("SET @UltimoItem" + item.idItem.ToString() + " = @UltimoItem;\n");
                            }
                            // Flavour rows leave out the idTabelaPreco column that plain items set
                            // from sIdPrecoPadrao. Their quantities and values come from each
                            // flavour, while the seller and commission come from the sale.
                            lstCmds.Add("INSERT INTO itens_vendas(idVenda, idItem, idPizza, idProduto, qtde, custoUn, valUn, vDesconto, vTotal, dtInclusao, nome, un, vAcrescimo, vAquisicao, cstICMS, pICMS, tipo, idEstoque, cancelado, pAcrescimo, pDesconto, vSubTotal, obs, idVendedor, pComissaoVendedor) VALUES (@idVenda, @UltimoItem, @IdPizza, " + sabor.idProduto.ToString() + ", '" + Geral.OperacoesString.ValorMySQL(sabor.Qtde) + "', '" + Geral.OperacoesString.ValorMySQL(sabor.custoUn) + "', '" + Geral.OperacoesString.ValorMySQL(sabor.ValUn) + "', '" + Geral.OperacoesString.ValorMySQL(sabor.vDesconto) + "', '" + Geral.OperacoesString.ValorMySQL(sabor.vTotal) + "', CURRENT_DATE(), '" + Vendas.VendaQmc.Escapar(sabor.Nome) + "', '" + sabor.un + "', '" + Geral.OperacoesString.ValorMySQL(sabor.vAcrescimo) + "', '" + Geral.OperacoesString.ValorMySQL(sabor.vAquisicao) + "', '" + sabor.cstICMS + "', '" + Geral.OperacoesString.ValorMySQL(sabor.pICMS) + "', '" + sabor.tipo + "', '" + sabor.idEstoque.ToString() + "', '" + sabor.cancelado + "', '" + Geral.OperacoesString.ValorMySQL(sabor.pAcrescimo) + "', '" + Geral.OperacoesString.ValorMySQL(sabor.pDesconto) + "', '" + Geral.OperacoesString.ValorMySQL(sabor.vSubTotal) + "', '" + Vendas.VendaQmc.Escapar(sabor.obs) + "', '" + venda.IdVendedor.ToString() + "', '" + Geral.OperacoesString.ValorMySQL(venda.ComissaoVenda) + "');\n");


                            foreach (SyraDor.Vendas.OpcionaisQmc opc in sabor.ListaOpcionais)
                            {
                                if (opc.ValVenda != 0)
                                {
                                    lstCmds.Add("SET @UltimoItem = @UltimoItem + 1;\n");
                                    lstCmds.Add("INSERT INTO itens_vendas(idVenda, idItem, idPizza, idProduto, qtde, custoUn, valUn, vDesconto, vTotal, dtInclusao, nome, un, vAcrescimo, vAquisicao, cstICMS, pICMS, tipo, idEstoque, cancelado, pAcrescimo, pDesconto, vSubTotal, obs, idVendedor, pComissaoVendedor) VALUES (@idVenda, @UltimoItem, @IdPizza, " + opc.IdOpcional.ToString() + ", " + opc.Qtde.ToString() + ", '" + Geral.OperacoesString.ValorMySQL(0) + "', '" + Geral.OperacoesString.ValorMySQL(opc.ValVenda) + "', '" + Geral.OperacoesString.ValorMySQL(0) + "', '" + Geral.OperacoesString.ValorMySQL(opc.SubTotal) + "', CURRENT_DATE(), '" + Vendas.VendaQmc.Escapar(opc.Nome) + "', 'UN', '" + Geral.OperacoesString.ValorMySQL(0) + "', '" + Geral.OperacoesString.ValorMySQL(0) + "', '" + sabor.cstICMS + "', '" + Geral.OperacoesString.ValorMySQL(sabor.pICMS) + "', 'P', '" + sabor.idEstoque.ToString() + "', '" + sabor.cancelado + "', '" + Geral.OperacoesString.ValorMySQL(0) + "', '" + Geral.OperacoesString.ValorMySQL(0) + "', '" + Geral.OperacoesString.ValorMySQL(opc.SubTotal) + "', '', '" + venda.IdVendedor.ToString() + "', '" + Geral.OperacoesString.ValorMySQL(venda.ComissaoVenda) + "');\n");
                                }

                            }

                            primeiroSabor = false;
                        }
                    }
                }
                               
                // Kitchen print jobs go into the same transaction as the items, each with its own
                // id from getId('impressao_cozinhas'), so they are committed or lost together with
                // the sale rows.
                foreach (SyraDor.Vendas.ImpCozinha impCozinha in venda.GetImpressao())
                {
                    lstCmds.Add("SET @IdImpressaoCozina = getId('impressao_cozinhas');\n");
                    lstCmds.Add("INSERT INTO impressao_cozinhas(idImpressaoCozina, fabricante, impressora, ip, conteudo) VALUES (@IdImpressaoCozina, '" + impCozinha.Fabricante.ToString() + "', '" + impCozinha.Impressora + "', '" + impCozinha.Ip + "', '" + impCozinha.Conteudo + "');\n");
                }

                lstCmds.Add("COMMIT;");

                var sb = new System.Text.StringBuilder();
                foreach (string s in lstCmds)
                {
                    sb.Append(s);
                }

                cmd = sb.ToString();
                // For example, an empty obs written as '' reaches the server as null, while a text
                // ending in an escaped quote, written as \'' in the SQL, is left unchanged by the
                // lookbehind.
                cmd = System.Text.RegularExpressions.Regex.Replace(cmd, @"(?<!\\)''", "null"); //'' vazio vira null; \'' é aspas escapada no fim do texto

                // Conferido is 'true' when a vendas row with status 'V' exists for this qmc or its
                // anexadaA group. The inner IF maps each qmc row to its anexadaA when that is set,
                // otherwise to its own idQmc.
                json.query = "SELECT   IF(COUNT(*) = 0, 'false', 'true') AS Conferido FROM vendas WHERE idQmc IN(SELECT IF(anexadaA IS NULL, idQmc, anexadaA) FROM qmc WHERE idQmc = " + venda.IdQmc.ToString() + " OR anexadaA = " + venda.IdQmc.ToString() + ")   AND `status` = 'V'";

                string strJson = Newtonsoft.Json.JsonConvert.SerializeObject(json);
                UConexaoWebService enviar = new UConexaoWebService();
                // The check is sent on its own first, so a sale already in status 'V' receives no
                // new rows.
                enviar.ConexaoJson(conn.hostConexao, strJson);
                int contador;
                // Waits while StringRetorno is null or empty, for at most 30 polls of 2 seconds
                // (about a minute). If the text is still null afterwards, the StartsWith below
                // throws and the catch records the error.
                for (contador = 0; (enviar.StringRetorno == "" || enviar.StringRetorno == null) && contador < 30; contador++)
                {
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(2));
                }

                if (!enviar.StringRetorno.StartsWith("ERRO"))
                {
                    UClasseDTO.ListQmcConferido list = Newtonsoft.Json.JsonConvert.DeserializeObject<UClasseDTO.ListQmcConferido>(enviar.StringRetorno);
                    // A single Conferido row set to true is enough to stop; the batch built above
                    // is then discarded without being sent.
                    foreach (UClasseDTO.DTOQmcConferido item in list.result)
                    {
                        if (item.Conferido)
                        {
                            this._qmcConferido = true;
                            return;
                        }
                    }
                }


                // Checked after the confirmation branch because a reply starting with "ERRO" skips
                // that branch; both this reply and the one from the second request end the method
                // with the flag set.
                if (enviar.StringRetorno.StartsWith("ERRO"))
                {
                    this._erroSincronizacao = true;
                    this._erro.Append(enviar.StringRetorno);
                    return;
                }


                // The same JsonConn is reused with the batch as its query, and a new
                // UConexaoWebService is created so StringRetorno starts empty for the wait loop.
                json.query = cmd;
                strJson = Newtonsoft.Json.JsonConvert.SerializeObject(json);
                enviar = new UConexaoWebService();
                enviar.ConexaoJson(conn.hostConexao, strJson);
                for (contador = 0; (enviar.StringRetorno == "" || enviar.StringRetorno == null) && contador < 30; contador++)
                {
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(2));
                }

                if (enviar.StringRetorno.StartsWith("ERRO"))
                {
                    this._erroSincronizacao = true;
                    this._erro.Append(enviar.StringRetorno);
                    return;
                }
            }
            catch (Exception e)
            {
                // Also written to the console; the full exception text, not just its message, goes
                // into Erro.
                Console.WriteLine(e.Message);
                this._erro.Append(String.Format("{0} Exception caught.", e));
                this._erroSincronizacao = true;
            }
        }

        /// <summary>
        /// Same two-step pattern as Enviar: if the sale group is already in status 'V' it sets
        /// QmcConferido and sends nothing. Otherwise it queues one impressao_conferencia row for
        /// the given idQmc.
        /// </summary>
        public async System.Threading.Tasks.Task EnviarConferencia(int IdQmc)
        {
            try
            {
                this.Limpar();
                DB.Local.MyDB.Conexao conn = DB.Local.MyDB.GetConexao();
                Conn dadosConn = new Conn();
                JsonConn json = new JsonConn();

                dadosConn.hostname = conn.hostName;
                dadosConn.database = conn.database;
                dadosConn.username = conn.username;
                dadosConn.password = conn.password;

                json.conn = dadosConn;


                List<string> lstCmds = new List<string>();
                string cmd = "";
                lstCmds.Add("START TRANSACTION;\n");

                // INSERT IGNORE means a repeated request for the same idQmc leaves a single row,
                // provided the table enforces uniqueness on that column.
                lstCmds.Add("INSERT IGNORE INTO impressao_conferencia(idQmc) VALUES (" + IdQmc.ToString() + ");\n");

                lstCmds.Add("COMMIT;");

                var sb = new System.Text.StringBuilder();
                foreach (string s in lstCmds)
                {
                    sb.Append(s);
                }

                cmd = sb.ToString();
                cmd = cmd.Replace("''", "null");

                // Identical to the check in Enviar: counts status 'V' sales for the idQmc and any
                // qmc rows attached to it.
                json.query = "SELECT   IF(COUNT(*) = 0, 'false', 'true') AS Conferido FROM vendas WHERE idQmc IN(SELECT IF(anexadaA IS NULL, idQmc, anexadaA) FROM qmc WHERE idQmc = " + IdQmc.ToString() + " OR anexadaA = " + IdQmc.ToString() + ")   AND `status` = 'V'";
                string strJson = Newtonsoft.Json.JsonConvert.SerializeObject(json);
                UConexaoWebService enviar = new UConexaoWebService();
                enviar.ConexaoJson(conn.hostConexao, strJson);
                int contador;
                for (contador = 0; (enviar.StringRetorno == "" || enviar.StringRetorno == null) && contador < 30; contador++)
                {
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(2));
                }

                // Stops at the first true Conferido, leaving QmcConferido set and nothing sent.
                if (!enviar.StringRetorno.StartsWith("ERRO"))
                {
                    UClasseDTO.ListQmcConferido list = Newtonsoft.Json.JsonConvert.DeserializeObject<UClasseDTO.ListQmcConferido>(enviar.StringRetorno);
                    foreach (UClasseDTO.DTOQmcConferido item in list.result)
                    {
                        if (item.Conferido)
                        {
                            this._qmcConferido = true;
                            return;
                        }
                    }
                }


                if (enviar.StringRetorno.StartsWith("ERRO"))
                {
                    this._erroSincronizacao = true;
                    this._erro.Append(enviar.StringRetorno);
                    return;
                }


                json.query = cmd;
                strJson = Newtonsoft.Json.JsonConvert.SerializeObject(json);
                enviar = new UConexaoWebService();
                enviar.ConexaoJson(conn.hostConexao, strJson);
                for (contador = 0; (enviar.StringRetorno == "" || enviar.StringRetorno == null) && contador < 30; contador++)
                {
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(2));
                }

                if (enviar.StringRetorno.StartsWith("ERRO"))
                {
                    this._erroSincronizacao = true;
                    // A server error naming a missing impressao_conferencia table is reported as
                    // an out-of-date server message instead of the raw text; any other error text
                    // is copied as returned.
                    if (enviar.StringRetorno.Contains("impressao_conferencia") && enviar.StringRetorno.Contains("doesn't exist"))
                    {
                        this._erro.Append("Versão do servidor desatualizada.");
                    }
                    else
                    {
                        this._erro.Append(enviar.StringRetorno);
                    }
                    

                    return;
                }
            }
            catch (Exception e)
            {
                this._erro.Append(String.Format("{0} Exception caught.", e));
                this._erroSincronizacao = true;
            }
        }

        /// <summary>
        /// Clears state first because VerificaImagens appends to sIdProdutos and AtuImagens pages
        /// from nInicioImagens, and both must start fresh.
        /// </summary>
        public async System.Threading.Tasks.Task AtualizarImagens()
        {
            this.Limpar();
            await this.VerificaImagens();
        }

        /// <summary>
        /// Paging state shared by VerificaImagens and AtuImagens: the local product id list for the
        /// NOT IN filter, the current offset, the server-side count and the page size.
        /// </summary>
        private string sIdProdutos = "";
        private int nInicioImagens;
        private int nQtdeImagens;
        private int nLimitImagens;

        /// <summary>
        /// Counts server images for products missing locally and starts paging only when the count
        /// is non-zero. There is no try block here, so exceptions from preferences, parsing or the
        /// web service reach the caller of AtualizarImagens.
        /// </summary>
        private async System.Threading.Tasks.Task VerificaImagens()
        {
            DB.Local.MyDB.Conexao conn = DB.Local.MyDB.GetConexao();
            Conn dadosConn = new Conn();
            JsonConn json = new JsonConn();

            dadosConn.hostname = conn.hostName;
            dadosConn.database = conn.database;
            dadosConn.username = conn.username;
            dadosConn.password = conn.password;

            json.conn = dadosConn;


            // Page size comes from the "Limite" preference, default "1". A non-numeric value makes
            // Convert.ToInt32 throw.
            var prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
            string Limite = "1";
            Limite = prefs.GetString("Limite", "1");
            if (Limite == null)
            {
                this.nLimitImagens = 1;
            }
            else
            {
                this.nLimitImagens = Convert.ToInt32(Limite);
            }

            
            List<DB.Local.MyDB.ProdutosImagem> lstProdutosImagem = DB.Local.MyDB.Conn.Table<DB.Local.MyDB.ProdutosImagem>().ToList();

            
            foreach (DB.Local.MyDB.ProdutosImagem pi in lstProdutosImagem)
            {
                // Builds a list with a leading separator, for example ids 12 and 15 give ", 12,
                // 15".
                this.sIdProdutos = this.sIdProdutos + ", " + pi.idProduto.ToString();
            }

            
            // Removes that leading ", " so the text becomes "12, 15". With no local images the
            // string stays empty, and "-1" is used instead so NOT IN(-1) is still valid SQL.
            if (this.sIdProdutos.Length > 1)
            {
                this.sIdProdutos = this.sIdProdutos.Remove(0, 2);
            }
            else
            {
                this.sIdProdutos = "-1";
            }

            // Only images for products not yet stored locally are counted; the same filter is
            // reused for every page so offsets refer to the same server row set.
            json.query = "SELECT COUNT(*) AS Qtde FROM produtos_imagem WHERE idProduto NOT IN(" + this.sIdProdutos + ")";
            string strJson = Newtonsoft.Json.JsonConvert.SerializeObject(json);
            UConexaoWebService enviar = new UConexaoWebService();
            enviar.ConexaoJson(conn.hostConexao, strJson);
            int contador;
            for (contador = 0; (enviar.StringRetorno == "" || enviar.StringRetorno == null) && contador < 30; contador++)
            {
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(2));
            }

            if (enviar.StringRetorno.StartsWith("ERRO"))
            {
                this._erroSincronizacao = true;
                this._erro.Append(enviar.StringRetorno);
                return;
            }


            String stringJSON = enviar.StringRetorno;
            UClasseDTO.ListQtdeImagens listQtdeImagens  = Newtonsoft.Json.JsonConvert.DeserializeObject<UClasseDTO.ListQtdeImagens>(stringJSON);

            // The count query returns one row; if several came back, the last one's Qtde would
            // win.
            for (int i = 0; i < Convert.ToInt32(listQtdeImagens.num_rows); i++)
            {
                UClasseDTO.DTOQtdeImagens qtdeImagens = listQtdeImagens.result[i];

                this.nQtdeImagens = qtdeImagens.Qtde;
            }

            if (this.nQtdeImagens != 0)
            {
                await this.AtuImagens();
            }
        }


        /// <summary>
        /// Fetches one page, inserts the non-empty images into the local table, then advances the
        /// offset and calls itself until the next offset would reach nQtdeImagens.
        /// </summary>
        private async System.Threading.Tasks.Task AtuImagens()
        {
            DB.Local.MyDB.Conexao conn = DB.Local.MyDB.GetConexao();
            Conn dadosConn = new Conn();
            JsonConn json = new JsonConn();

            dadosConn.hostname = conn.hostName;
            dadosConn.database = conn.database;
            dadosConn.username = conn.username;
            dadosConn.password = conn.password;

            json.conn = dadosConn;

            // sIdProdutos is not rebuilt between pages, so images just inserted are not excluded
            // again and the offsets stay aligned with the set counted in VerificaImagens.
            json.query = "SELECT idProduto, base64 FROM produtos_imagem WHERE idProduto NOT IN(" + this.sIdProdutos + ") LIMIT " + this.nInicioImagens.ToString() + ", " + this.nLimitImagens.ToString();
            string strJson = Newtonsoft.Json.JsonConvert.SerializeObject(json);
            UConexaoWebService enviar = new UConexaoWebService();
            enviar.ConexaoJson(conn.hostConexao, strJson);
            int contador;
            for (contador = 0; (enviar.StringRetorno == "" || enviar.StringRetorno == null) && contador < 30; contador++)
            {
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(2));
            }

            if (enviar.StringRetorno.StartsWith("ERRO"))
            {
                this._erroSincronizacao = true;
                this._erro.Append(enviar.StringRetorno);
                return;
            }


            String stringJSON = enviar.StringRetorno;
            UClasseDTO.ListImagens listImagens = Newtonsoft.Json.JsonConvert.DeserializeObject<UClasseDTO.ListImagens>(stringJSON);

            for (int i = 0; i < Convert.ToInt32(listImagens.num_rows); i++)
            {
                UClasseDTO.DTOImagens imagem = listImagens.result[i];

                // Rows with a null or empty base64 are skipped, and their products stay eligible
                // on the next AtualizarImagens run.
                if (imagem.Base64 != "" && imagem.Base64 != null)
                {
                    DB.Local.MyDB.Conn.Insert(new DB.Local.MyDB.ProdutosImagem
                    {
                        idProduto = imagem.idProduto,
                        base64 = imagem.Base64
                    });
                }
            }

            // Paging example with 5 images and a limit of 2: offset 0 fetches rows 0–1; 0+2<5, so
            // offset 2 fetches 2–3; 2+2<5, so offset 4 fetches row 4; 4+2<5 is false and it
            // returns, after three requests.
            if (this.nInicioImagens < this.nQtdeImagens)
            {
                if (this.nInicioImagens + this.nLimitImagens < this.nQtdeImagens)
                {
                    this.nInicioImagens = this.nInicioImagens + this.nLimitImagens;
                }
                else
                {
                    return;
                }

                await this.AtuImagens();
            }
        }

        /// <summary>
        /// Loads one sale and its items for checking. Null is returned both when no sale is found
        /// and when an exception occurs; only ErroSincronizacao tells the two apart.
        /// </summary>
        public async System.Threading.Tasks.Task<UClasseDTO.DTOVendaConferencia> Conferencia(int idQmc)
        {
            try
            {
                this.Limpar();
                DB.Local.MyDB.Conexao conn = DB.Local.MyDB.GetConexao();
                Conn dadosConn = new Conn();
                JsonConn json = new JsonConn();

                dadosConn.hostname = conn.hostName;
                dadosConn.database = conn.database;
                dadosConn.username = conn.username;
                dadosConn.password = conn.password;

                json.conn = dadosConn;



                
                ReceberVenda recVenda = new ReceberVenda(idQmc);
                recVenda.DadosConexao = json;
                recVenda.WebService = conn.hostConexao;
                UClasseDTO.ListVendaConferencia lstVenda = await recVenda.Receber();

                // The item request gets true unless AGRUPARCONFERENCIA is exactly "0"; a missing
                // setting defaults to "1", which also gives true.
                bool conferenciaDetalhada = Geral.OperacoesString.GetConfig("SCHF", "AGRUPARCONFERENCIA", "1") == "0";
                ReceberItens recItens = new ReceberItens(idQmc, !conferenciaDetalhada);
                recItens.DadosConexao = json;                
                recItens.WebService = conn.hostConexao;
                UClasseDTO.ListItensVendasConferencia lstItens = await recItens.Receber();


                // Only the first returned sale is used; the item list is attached to it, and
                // dropped when there is none.
                UClasseDTO.DTOVendaConferencia _venda = lstVenda.result.Count > 0 ? lstVenda.result[0] : null;
                
                if (_venda != null)
                {
                    _venda.ItensVendas = lstItens.result;
                }

                
                return _venda;

            }
            catch (Exception e)
            {
                this._erro.Append(String.Format("{0} Exception caught.", e));
                this._erroSincronizacao = true;
                return null;
            }
        }

        /// <summary>
        /// Returns the result list from ReceberMensagem for the operator, or null with
        /// ErroSincronizacao set when an exception is caught.
        /// </summary>
        public async System.Threading.Tasks.Task<List<UClasseDTO.DTOMensagemCaixa>> MensagemCaixa(int idOperador)
        {
            try
            {
                this.Limpar();
                DB.Local.MyDB.Conexao conn = DB.Local.MyDB.GetConexao();
                Conn dadosConn = new Conn();
                JsonConn json = new JsonConn();

                dadosConn.hostname = conn.hostName;
                dadosConn.database = conn.database;
                dadosConn.username = conn.username;
                dadosConn.password = conn.password;

                json.conn = dadosConn;
                                
                ReceberMensagem recMensagem = new ReceberMensagem(idOperador);
                recMensagem.DadosConexao = json;
                recMensagem.WebService = conn.hostConexao;
                UClasseDTO.ListMensagemCaixa lstMensagem = await recMensagem.Receber();
                

                
                return lstMensagem.result;

            }
            catch (Exception e)
            {
                this._erro.Append(String.Format("{0} Exception caught.", e));
                this._erroSincronizacao = true;
                return null;
            }
        }

        /// <summary>
        /// Marks as read, with status 'F' and the current server time, only the messages whose
        /// Leitura is true, all in one transaction.
        /// </summary>
        public async System.Threading.Tasks.Task LeituraMensagemCaixa(List<UClasseDTO.DTOMensagemCaixa> Mensagens)
        {
            try
            {
                this.Limpar();
                DB.Local.MyDB.Conexao conn = DB.Local.MyDB.GetConexao();
                Conn dadosConn = new Conn();
                JsonConn json = new JsonConn();

                dadosConn.hostname = conn.hostName;
                dadosConn.database = conn.database;
                dadosConn.username = conn.username;
                dadosConn.password = conn.password;

                json.conn = dadosConn;


                List<string> lstCmds = new List<string>();
                string cmd = "";
                lstCmds.Add("START TRANSACTION;\n");

                foreach (UClasseDTO.DTOMensagemCaixa msg in Mensagens)
                {
                    if (msg.Leitura)
                    {
                        lstCmds.Add("UPDATE mensagem_caixa SET `status` = 'F', dtLeitura = NOW() WHERE idMensagemCaixa = " + msg.idMensagemCaixa.ToString() + ";\n");
                    }
                }

                lstCmds.Add("COMMIT;");

                var sb = new System.Text.StringBuilder();
                foreach (string s in lstCmds)
                {
                    sb.Append(s);
                }

                // A count above 2 means at least one UPDATE besides START TRANSACTION and COMMIT;
                // when none are flagged, no request is sent and the call ends with no error.
                if (lstCmds.Count() > 2)
                {
                    cmd = sb.ToString();
                    cmd = cmd.Replace("''", "null");

                    json.query = cmd;

                    string strJson = Newtonsoft.Json.JsonConvert.SerializeObject(json);
                    UConexaoWebService enviar = new UConexaoWebService();
                    enviar.ConexaoJson(conn.hostConexao, strJson);
                    int contador;
                    for (contador = 0; (enviar.StringRetorno == "" || enviar.StringRetorno == null) && contador < 30; contador++)
                    {
                        System.Threading.Thread.Sleep(TimeSpan.FromSeconds(2));
                    }

                    if (enviar.StringRetorno.StartsWith("ERRO"))
                    {
                        this._erroSincronizacao = true;
                        this._erro.Append(enviar.StringRetorno);
                        return;
                    }
                }

               
            }
            catch (Exception e)
            {
                this._erro.Append(String.Format("{0} Exception caught.", e));
                this._erroSincronizacao = true;
            }
        }

        /// <summary>
        /// Downloads every table in a fixed order and writes locally only after all of them have
        /// arrived, so a failed download leaves the local tables as they were.
        /// </summary>
        private async System.Threading.Tasks.Task Receber()
        {
            try
            {
                this.Limpar();
                DB.Local.MyDB.Conexao conn = DB.Local.MyDB.GetConexao();
                Conn dadosConn = new Conn();
                JsonConn json = new JsonConn();

                dadosConn.hostname = conn.hostName;
                dadosConn.database = conn.database;
                dadosConn.username = conn.username;
                dadosConn.password = conn.password;

                json.conn = dadosConn;



                
                ReceberComposicao recComposicao = new ReceberComposicao();
                recComposicao.DadosConexao = json;
                recComposicao.WebService = conn.hostConexao;
                this.lstComposicao = await recComposicao.Receber();

                
                ReceberConfiguracao recConfiguracao = new ReceberConfiguracao();
                recConfiguracao.DadosConexao = json;
                recConfiguracao.WebService = conn.hostConexao;
                this.lstConfiguracoes = await recConfiguracao.Receber();

                
                int IdTabelaPreco;
                // The default price table id is read from the configurations just downloaded, not
                // from local storage, which is why configurations are fetched before products. A
                // value that does not parse gives 0.
                int.TryParse(Geral.OperacoesString.GetConfig(this.lstConfiguracoes.result, "INFOGERAL", "IDPRECOPADRAOVENDA", "0"), out IdTabelaPreco);

                
                ReceberGrupoProdutos recGrupoProdutos = new ReceberGrupoProdutos();
                recGrupoProdutos.DadosConexao = json;
                recGrupoProdutos.WebService = conn.hostConexao;
                this.lstGrupoProdutos = await recGrupoProdutos.Receber();

                
                // Products are requested with that price table id, so they reflect the server's
                // current default.
                ReceberProdutos recProdutos = new ReceberProdutos(IdTabelaPreco);
                recProdutos.DadosConexao = json;
                recProdutos.WebService = conn.hostConexao;
                this.lstProdutos = await recProdutos.Receber();

                
                ReceberOperadores recOperadores = new ReceberOperadores();
                recOperadores.DadosConexao = json;
                recOperadores.WebService = conn.hostConexao;
                this.lstOperadores = await recOperadores.Receber();

                
                ReceberProdutosOpcionais recProdutosOpcionais = new ReceberProdutosOpcionais();
                recProdutosOpcionais.DadosConexao = json;
                recProdutosOpcionais.WebService = conn.hostConexao;
                this.lstProdutosOpcionais = await recProdutosOpcionais.Receber();

                
                ReceberTamanho recTamanho = new ReceberTamanho();
                recTamanho.DadosConexao = json;
                recTamanho.WebService = conn.hostConexao;
                this.lstTamanho = await recTamanho.Receber();

                
                ReceberProdutosTamanho recProdutosTamanho = new ReceberProdutosTamanho();
                recProdutosTamanho.DadosConexao = json;
                recProdutosTamanho.WebService = conn.hostConexao;
                this.lstProdutosTamanho = await recProdutosTamanho.Receber();

                
                ReceberTabelaPreco recTabelaPrecos = new ReceberTabelaPreco();
                recTabelaPrecos.DadosConexao = json;
                recTabelaPrecos.WebService = conn.hostConexao;
                this.lstTabelaPrecos = await recTabelaPrecos.Receber();

                
                ReceberPreco recPrecos = new ReceberPreco();
                recPrecos.DadosConexao = json;
                recPrecos.WebService = conn.hostConexao;
                this.lstPrecos = await recPrecos.Receber();
                               
                
                ReceberQmc recQmc = new ReceberQmc();
                recQmc.DadosConexao = json;
                recQmc.WebService = conn.hostConexao;
                this.lstQmc = await recQmc.Receber();

                // Reached only when every download succeeded; exceptions from Gravar are caught
                // below and recorded in Erro.
                this.Gravar();

            }
            catch (Exception e)
            {
                this._erro.Append(String.Format("{0} Exception caught.", e));
                this._erroSincronizacao = true;
            }
            
        }

        /// <summary>
        /// Replaces each local table in turn: every table is emptied and then refilled from the
        /// downloaded list, mapping the DTO fields onto the local columns.
        /// </summary>
        private void Gravar()
        {            
            try
            {
                //composicao
                DB.Local.MyDB.Conn.DeleteAll<DB.Local.MyDB.Composicao>();
                var composicao = this.lstComposicao.result.Select(p => new DB.Local.MyDB.Composicao() { idComposto = p.idComposto, idComponente = p.idComponente, Qtde = p.qtde }).ToList();
                DB.Local.MyDB.Conn.InsertAll(composicao);


                //configurações
                DB.Local.MyDB.Conn.DeleteAll<DB.Local.MyDB.Configuracoes>();
                var configuracoes = this.lstConfiguracoes.result.Select(p => new DB.Local.MyDB.Configuracoes() { grupo = p.grupo, chave = p.chave, valor = p.valor }).ToList();
                DB.Local.MyDB.Conn.InsertAll(configuracoes);

                //grupo produtos
                DB.Local.MyDB.Conn.DeleteAll<DB.Local.MyDB.GrupoProdutos>();
                var grupoProdutos = this.lstGrupoProdutos.result.Select(p => new DB.Local.MyDB.GrupoProdutos() { idgrupoProduto = p.idgrupoProduto, tpRestaurante = p.tpRestaurante, tpFracionado = p.tpFracionado, descricao = p.descricao, tipo = p.tipo, comissaoVenda = p.comissaoVenda, fabricante = p.fabricante, impressora = p.impressora, ipImpressora = p.ipImpressora }).ToList();
                DB.Local.MyDB.Conn.InsertAll(grupoProdutos);

                //Produtos
                DB.Local.MyDB.Conn.DeleteAll<DB.Local.MyDB.Produtos>();
                var produtos = this.lstProdutos.result.Select(P => new DB.Local.MyDB.Produtos() { idProduto = P.idProduto, idgrupoProduto = P.idgrupoProduto, nome = P.nome, descricao = P.descricao, referencia = P.referencia, codBarras = P.codBarras, localizacao = P.localizacao, cstICMS = P.cstICMS, pICMS = P.pICMS, tpManufatura = P.tpManufatura, un = P.un, valVenda = P.valVenda, valAquisicao = P.valAquisicao, custo = P.custo, valCompra = P.valCompra, estoque = P.estoque, tpOpcional = P.tpOpcional }).ToList();
                DB.Local.MyDB.Conn.InsertAll(produtos);

                //operadores
                DB.Local.MyDB.Conn.DeleteAll<DB.Local.MyDB.Operadores>();
                var operadores = this.lstOperadores.result.Select(O => new DB.Local.MyDB.Operadores() { idOperador = O.idOperador, idPessoa = O.idPessoa, login = O.login, senha = O.senha, comissaoVenda = O.comissaoVenda }).ToList();
                DB.Local.MyDB.Conn.InsertAll(operadores);

                //produtos_opcionais
                DB.Local.MyDB.Conn.DeleteAll<DB.Local.MyDB.ProdutosOpcionais>();
                var produtosOpcionais = this.lstProdutosOpcionais.result.Select(O => new DB.Local.MyDB.ProdutosOpcionais() { idProduto = O.idProduto, idOpcional = O.idOpcional }).ToList();
                DB.Local.MyDB.Conn.InsertAll(produtosOpcionais);

                //Tamanho
                DB.Local.MyDB.Conn.DeleteAll<DB.Local.MyDB.Tamanho>();
                var tamanhos = this.lstTamanho.result.Select(T => new DB.Local.MyDB.Tamanho() { idTamanho = T.idTamanho, nome = T.nome, qtdeFatias = T.qtdeFatias, qtdeSabores = T.qtdeSabores }).ToList();
                DB.Local.MyDB.Conn.InsertAll(tamanhos);

                //produtos_tamanho
                DB.Local.MyDB.Conn.DeleteAll<DB.Local.MyDB.ProdutosTamanho>();
                var produtosTamanho = this.lstProdutosTamanho.result.Select(P => new DB.Local.MyDB.ProdutosTamanho() { idProduto = P.idProduto, idTamanho = P.idTamanho, valor = P.valor }).ToList();
                DB.Local.MyDB.Conn.InsertAll(produtosTamanho);

                //tabela_precos
                DB.Local.MyDB.Conn.DeleteAll<DB.Local.MyDB.TabelaPrecos>();
                var tabelaPrecos = this.lstTabelaPrecos.result.Select(T => new DB.Local.MyDB.TabelaPrecos() { idTabelaPreco = T.idTabelaPreco, nome = T.nome, descricao = T.descricao, status = T.status }).ToList();
                DB.Local.MyDB.Conn.InsertAll(tabelaPrecos);

                //precos
                DB.Local.MyDB.Conn.DeleteAll<DB.Local.MyDB.Precos>();
                var precos = this.lstPrecos.result.Select(Pe => new DB.Local.MyDB.Precos() { idTabelaPreco = Pe.idTabelaPreco, idProduto = Pe.idProduto, qtde = Pe.qtde, valVenda = Pe.valVenda }).ToList();
                DB.Local.MyDB.Conn.InsertAll(precos);
                
                //qmc
                DB.Local.MyDB.Conn.DeleteAll<DB.Local.MyDB.QMC>();
                var qmc = this.lstQmc.result.Select(Q => new DB.Local.MyDB.QMC() { idQmc = Q.idQmc, tipo = Q.tipo, codMesaConta = Q.codMesaConta }).ToList();
                DB.Local.MyDB.Conn.InsertAll(qmc);
            }
            catch (Exception e)
            {
                // Rethrown so Receber's catch records the exception and sets ErroSincronizacao.
                throw e;
            }
        }
    }
}
