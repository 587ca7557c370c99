/*
 * Defines one ReceberObjeto subclass per table or query, each fixing its SQL in the constructor,
 * plus the types the web service's JSON reply is deserialized into. A caller creates a Receber
 * class, sets its connection data and web service, and awaits Receber to get the matching List
 * type. Each List type holds the num_rows string inherited from ListObjeto and a result list of
 * row objects. Column names and aliases in each SQL match the row type's property names, which is
 * how Newtonsoft.Json maps every column to a property.
 */
using Newtonsoft.Json;
using System;
using SyraDor.BD.BASE;

namespace SyraDor.BD
{
    public class ReceberComposicao : ReceberObjeto<UClasseDTO.ListComposicao>
    {
        /// <summary>
        /// COALESCE turns a null qtde into 0, since DTOComposicao.qtde is a non-nullable float and
        /// a JSON null could not be assigned to it.
        /// </summary>
        public ReceberComposicao() => SQL = "SELECT idComposto, idComponente, COALESCE(qtde, 0) AS qtde FROM composicao";
    }

    public class ReceberConfiguracao : ReceberObjeto<UClasseDTO.ListConfiguracoes>
    {
        /// <summary>
        /// Reads every configuracoes row, with no filter, as three strings.
        /// </summary>
        public ReceberConfiguracao() => SQL = "SELECT grupo, chave, valor FROM configuracoes";
    }

    public class ReceberGrupoProdutos : ReceberObjeto<UClasseDTO.ListGrupoProdutos>
    {
        /// <summary>
        /// Only groups with tpRestaurante = 'S' are read, the same condition ReceberProdutos
        /// applies through its join on grupo_produtos.
        /// </summary>
        public ReceberGrupoProdutos() => SQL = "SELECT idgrupoProduto, tpRestaurante, tpFracionado, descricao, tipo, COALESCE(comissaoVenda, 0) AS comissaoVenda, fabricante, impressora, ipImpressora FROM grupo_produtos WHERE tpRestaurante = 'S'";
    }

    public class ReceberProdutos : ReceberObjeto<UClasseDTO.ListProdutos>
    {
        /// <summary>
        /// The price table id is concatenated into the LEFT JOIN condition, so products with no row
        /// in that table still come back. valVenda takes the table price when it is above zero and
        /// falls back to p.valVenda otherwise. For example, a table price of 12.50 gives 12.50,
        /// while a table price of 0 or no row gives p.valVenda, because NULL &gt; 0 is not true for
        /// IF. The inner JOIN on produtos_estoque leaves out products that have no stock row.
        /// </summary>
        public ReceberProdutos(int _IdTabelaPreco) => SQL =
            "SELECT " +
                "p.idProduto, " +
                "p.idgrupoProduto, " +
                "p.nome, " +
                "p.descricao, " +
                "p.referencia, " +
                "p.un, " +
                "p.codBarras, " +
                "p.tpManufatura, " +
                "COALESCE(pe.estoque, 0) AS estoque, " +
                "p.cstICMS, " +
                "COALESCE(p.pICMS, 0) AS pICMS, " +
                "COALESCE(p.valCompra, 0) AS valCompra, " +
                "COALESCE(p.valAquisicao, 0) AS valAquisicao, " +
                "COALESCE(p.custo, 0) AS custo, " +
                "COALESCE(IF(pr.valVenda > 0, pr.valVenda, p.valVenda), p.valVenda) AS valVenda, " +
                "p.localizacao, " +
                "p.tpOpcional " +
            "FROM produtos p " +
                "JOIN produtos_estoque pe ON(pe.idProduto = p.idProduto) " +
                "JOIN grupo_produtos g ON(g.idgrupoProduto = p.idgrupoProduto) " +
                "LEFT JOIN precos AS pr ON (pr.idProduto = p.idProduto AND pr.idTabelaPreco = " + _IdTabelaPreco + ") " +
            "WHERE p.`status` = 'A' " +
                "AND g.tpRestaurante = 'S'";
    }

    public class ReceberOperadores : ReceberObjeto<UClasseDTO.ListOperadores>
    {
        /// <summary>
        /// Yields one row per operator and matching setores_por_operador row, so an operator linked
        /// to several such rows appears several times. Only rows with a non-empty senhaMobile and
        /// operators with status 0 are kept. senhaMobile is aliased to senha so it fills
        /// DTOOperadores.senha.
        /// </summary>
        public ReceberOperadores() => SQL = "SELECT " +
                "ao.idOperador, " +
                "ao.login, " +
                "so.idPessoa, " +
                "so.senhaMobile AS senha, " +
                "COALESCE(p.comissaoVenda, 0) AS comissaoVenda " +
            "FROM acesso_operadores ao " +
                "JOIN setores_por_operador so ON(so.idOperador = ao.idOperador) " +
                "JOIN pessoas p ON(p.idPessoa = so.idPessoa) " +
            "WHERE LENGTH(so.senhaMobile) > 0 " +
                "AND ao.`status` = 0 " +
            "ORDER BY ao.idOperador";
    }

    public class ReceberTabelaPreco : ReceberObjeto<UClasseDTO.ListTabela_Precos>
    {
        /// <summary>
        /// Only tables with status 'A' are read. ReceberPreco joins on the same condition, so
        /// prices from other tables are not loaded either.
        /// </summary>
        public ReceberTabelaPreco() => SQL = "SELECT idTabelaPreco, `status`, nome, descricao FROM tabela_precos WHERE `status` = 'A'";
    }

    public class ReceberPreco : ReceberObjeto<UClasseDTO.ListPrecos>
    {
        /// <summary>
        /// Null valVenda and qtde become 0, because DTOPrecos holds them as a non-nullable double
        /// and int.
        /// </summary>
        public ReceberPreco() => SQL = "SELECT p.idTabelaPreco, p.idProduto, COALESCE(p.valVenda, 0) AS valVenda, COALESCE(p.qtde, 0) AS qtde FROM precos p JOIN tabela_precos t ON(t.idTabelaPreco = p.idTabelaPreco) WHERE t.`status` = 'A'";
    }

    public class ReceberQmc : ReceberObjeto<UClasseDTO.ListQmc>
    {
        /// <summary>
        /// Keeps only rows whose tipo is 0 or 1, as stored.
        /// </summary>
        public ReceberQmc() => SQL = "SELECT idQmc, tipo, codMesaConta FROM qmc WHERE tipo IN(0, 1)";
    }

    public class ReceberVenda : ReceberObjeto<UClasseDTO.ListVendaConferencia>
    {
        /// <summary>
        /// Loads the sales with status A or V tied to one qmc id. dhInicio joins the opening date
        /// and time into one value with ADDTIME. vPagamentoAntecipado sums the contas rows whose
        /// idOrigem is this sale and whose tpOrigem is 'VEN', and gives 0 when there are none. The
        /// LEFT JOIN keeps sales without a seller, leaving nomeVendedor null and comissaoVenda 0.
        /// </summary>
        public ReceberVenda(int idQmc) => SQL =
            "SELECT " +
                "v.idVenda " +
                ",COALESCE(v.idCliente, 0) AS idCliente " +
                ",v.razaoSocial " +
                ",COALESCE(v.idVendedor, 0) AS idVendedor " +
                ",p.razaoSocial AS nomeVendedor " +
                ",COALESCE(p.comissaoVenda, 0) AS comissaoVenda " +
                ",v.vTotal " +
                ",v.idQmc " +
                ",ADDTIME(v.dtAbertura, v.hrAbertura) AS dhInicio " +
                ",COALESCE((SELECT SUM(c.valor) FROM contas c WHERE c.idOrigem = v.idVenda AND c.tpOrigem = 'VEN'), 0) AS vPagamentoAntecipado " +
            "FROM vendas v " +
                "LEFT JOIN pessoas p ON(p.idPessoa = v.idVendedor) " +
            "WHERE v.`status` IN ('A', 'V') " +
                "AND v.idQmc = " + idQmc;
    }

    public class ReceberItens : ReceberObjeto<UClasseDTO.ListItensVendasConferencia>
    {
        /// <summary>
        /// Matches items of the given qmc and of every qmc whose anexadaA points to it. Cancelled
        /// items and sales whose status is not A or V are skipped.
        /// </summary>
        public ReceberItens(int idQmc, bool AgruparItens)
        {
            // The base text ends in a space after the closing parenthesis, so either suffix
            // appended below joins as valid SQL.
            SQL = "SELECT " +
                    "i.idVenda " +
                    ",i.idPizza " +
                    ",i.idProduto " +
                    ",i.nome " +
                    ",SUM(i.qtde) AS qtde " +
                    ",i.valUn " +
                    ",SUM(i.vTotal) AS vTotal " +
                    ",p.tpOpcional " +
                "FROM qmc AS q " +
                    "JOIN vendas AS v ON(v.idQmc = q.idQmc AND v.`status` IN ('A', 'V')) " +
                    "JOIN itens_vendas i ON(i.idVenda = v.idVenda) " +
                    "JOIN produtos p ON(p.idProduto = i.idProduto) " +
                "WHERE i.cancelado = 'N' " +
                    "AND (q.idQmc = " + idQmc + " " +
                        "OR q.anexadaA = " + idQmc + ") ";

            // With AgruparItens, items whose idPizza is below 1 are summed per idProduto across
            // all matched sales, and items whose idPizza is above 0 are appended row by row
            // through UNION ALL. For example, two sales each with 2 units of product 10 give one
            // row with qtde 4, while two pizza items of product 10 stay as two rows. Without it,
            // GROUP BY v.idVenda, i.idItem gives each sale-and-item pair its own row.
            if (AgruparItens)
                SQL += " AND i.idPizza < 1 GROUP BY i.idProduto " +
                    "UNION ALL " +
                "SELECT " +
                    "i.idVenda " +
                    ",i.idPizza " +
                    ",i.idProduto " +
                    ",i.nome " +
                    ",i.qtde " +
                    ",i.valUn " +
                    ",i.vTotal " +
                    ",p.tpOpcional " +
                "FROM qmc AS q " +
                    "JOIN vendas AS v ON(v.idQmc = q.idQmc AND v.`status` IN ('A', 'V')) " +
                    "JOIN itens_vendas i ON(i.idVenda = v.idVenda) " +
                    "JOIN produtos p ON(p.idProduto = i.idProduto) " +
                "WHERE i.cancelado = 'N' " +
                    "AND(q.idQmc = " + idQmc + " " +
                        "OR q.anexadaA = " + idQmc + ") " +
                    "AND i.idPizza > 0";
            else
                SQL += "GROUP BY v.idVenda, i.idItem";
        }
    }

    public class ReceberMensagem : ReceberObjeto<UClasseDTO.ListMensagemCaixa>
    {
        /// <summary>
        /// Returns the status 'A' messages addressed to one operator, in idMensagemCaixa order,
        /// with the creator's login aliased to Criador. A null dtLeitura is replaced by the
        /// server's current time, so the non-nullable DateTime can still be filled.
        /// </summary>
        public ReceberMensagem(int idOperador) => SQL =
            "SELECT " +
                "m.idMensagemCaixa, " +
                "m.`status`, " +
                "m.idCriador, " +
                "m.idOperador, " +
                "m.dtLancamento, " +
                "COALESCE(m.dtLeitura, NOW()) AS dtLeitura, " +
                "m.obs, " +
                "a.login AS Criador " +
            "FROM mensagem_caixa m " +
                "JOIN acesso_operadores a ON(a.idOperador = m.idCriador) " +
            "WHERE m.`status` = 'A' " +
                "AND m.idOperador = " + idOperador + " " +
            "ORDER BY m.idMensagemCaixa";
    }

    public class ReceberProdutosOpcionais : ReceberObjeto<UClasseDTO.ListProdutosOpcionais>
    {
        /// <summary>
        /// Reads every produtos_opcionais row, with no filter.
        /// </summary>
        public ReceberProdutosOpcionais() => SQL = "SELECT idProduto, idOpcional FROM produtos_opcionais";
    }

    public class ReceberTamanho : ReceberObjeto<UClasseDTO.ListTamanho>
    {
        /// <summary>
        /// Null qtdeFatias and qtdeSabores become 0, so they fit the int properties of DTOTamanho.
        /// </summary>
        public ReceberTamanho() => SQL = "SELECT idTamanho, nome, COALESCE(qtdeFatias, 0) AS qtdeFatias, COALESCE(qtdeSabores, 0) AS qtdeSabores FROM tamanho";
    }

    public class ReceberProdutosTamanho : ReceberObjeto<UClasseDTO.ListProdutosTamanho>
    {
        /// <summary>
        /// Reads every produtos_tamanho row, with no filter, tying an idProduto and an idTamanho to
        /// a valor.
        /// </summary>
        public ReceberProdutosTamanho() => SQL = "SELECT idProduto, idTamanho, valor FROM produtos_tamanho";
    }

    public class ListObjeto
    {
        /// <summary>
        /// Filled from the reply's num_rows member. It is kept as a string, so a caller who needs a
        /// count must parse it.
        /// </summary>
        public string num_rows;
    }

    /// <summary>
    /// Pairs each List wrapper with its row type. The result field of every wrapper is where the
    /// reply's rows land.
    /// </summary>
    public class UClasseDTO
    {
        /*ProdutosTamanho*/
        public class ListProdutosTamanho : ListObjeto
        {
            /// <summary>
            /// Starts as an empty list, so a reply without a result member still gives a non-null
            /// list.
            /// </summary>
            public System.Collections.Generic.List<DTOProdutosTamanho> result = new System.Collections.Generic.List<DTOProdutosTamanho>();
        }

        public class DTOProdutosTamanho
        {
            public long idProduto { get; set; }
            public int idTamanho { get; set; }
            public double valor { get; set; }
        }

        /*QmcConferido*/
        public class ListQmcConferido : ListObjeto
        {
            public System.Collections.Generic.List<DTOQmcConferido> result = new System.Collections.Generic.List<DTOQmcConferido>();
        }

        public class DTOQmcConferido
        {
            public bool Conferido { get; set; }
        }

        /*Tamanho*/
        public class ListTamanho : ListObjeto
        {
            public System.Collections.Generic.List<DTOTamanho> result = new System.Collections.Generic.List<DTOTamanho>();
        }

        public class DTOTamanho
        {
            public int idTamanho { get; set; }
            public string nome { get; set; }
            public int qtdeFatias { get; set; }
            public int qtdeSabores { get; set; }
        }

        /*ProdutosOpcionais*/
        public class ListProdutosOpcionais : ListObjeto
        {
            public System.Collections.Generic.List<DTOProdutosOpcionais> result = new System.Collections.Generic.List<DTOProdutosOpcionais>();
        }

        public class DTOProdutosOpcionais
        {
            public long idProduto { get; set; }
            public long idOpcional { get; set; }
        }

        /*MensagemCaixa*/
        public class ListMensagemCaixa : ListObjeto
        {
            public System.Collections.Generic.List<DTOMensagemCaixa> result = new System.Collections.Generic.List<DTOMensagemCaixa>();
        }

        public class DTOMensagemCaixa
        {
            public long idMensagemCaixa { get; set; }
            public string status { get; set; }
            public int idOperador { get; set; }
            public string obs { get; set; }
            public int idCriador { get; set; }
            public string Criador { get; set; }
            public DateTime dtLancamento { get; set; }
            public DateTime dtLeitura { get; set; }
            /// <summary>
            /// ReceberMensagem does not select Leitura, so it stays false after its reply is
            /// deserialized.
            /// </summary>
            public bool Leitura { get; set; }
        }

        /*Qmc*/
        public class ListQmc : ListObjeto
        {
            public System.Collections.Generic.List<DTOQmc> result = new System.Collections.Generic.List<DTOQmc>();
        }

        public class DTOQmc
        {
            public int idQmc { get; set; }
            public int tipo { get; set; }
            public string codMesaConta { get; set; }
        }

        /*QtdeImagens*/
        public class ListQtdeImagens : ListObjeto
        {
            public System.Collections.Generic.List<DTOQtdeImagens> result = new System.Collections.Generic.List<DTOQtdeImagens>();
        }

        public class DTOQtdeImagens
        {
            public int Qtde { get; set; }
        }

        /*Composicao*/
        public class ListComposicao : ListObjeto
        {
            public System.Collections.Generic.List<DTOComposicao> result = new System.Collections.Generic.List<DTOComposicao>();
        }

        public class DTOComposicao
        {
            public long idComposto { get; set; }
            public long idComponente { get; set; }
            /// <summary>
            /// Declared as float, so a fractional quantity from the query is kept.
            /// </summary>
            public float qtde { get; set; }
        }

        /*Configuracoes*/
        public class ListConfiguracoes : ListObjeto
        {
            public System.Collections.Generic.List<DTOConfiguracoes> result = new System.Collections.Generic.List<DTOConfiguracoes>();
        }

        public class DTOConfiguracoes
        {
            public string grupo { get; set; }
            public string chave { get; set; }
            public string valor { get; set; }
        }

        /*Empresa*/
        public class ListEmpresa : ListObjeto
        {
            public System.Collections.Generic.List<DTOEmpresa> result = new System.Collections.Generic.List<DTOEmpresa>();
        }

        public class DTOEmpresa
        {
            public string razaoSocial { get; set; }
            public string nomeFantasia { get; set; }
            public string cnpj { get; set; }
            public string cpf { get; set; }
            public string ie { get; set; }
            public string im { get; set; }
            public string perfil { get; set; }
            public string tpAtividade { get; set; }
            public string codCidade { get; set; }
            public string uf { get; set; }
            public string cidade { get; set; }
            public string bairro { get; set; }
            public string logradouro { get; set; }
            public string numero { get; set; }
            public string complemento { get; set; }
            public string cep { get; set; }
            public string tel { get; set; }
            public string email { get; set; }
            public string homePage { get; set; }
        }

        /*GrupoProdutos*/
        public class ListGrupoProdutos : ListObjeto
        {
            public System.Collections.Generic.List<DTOGrupoProdutos> result = new System.Collections.Generic.List<DTOGrupoProdutos>();
        }

        public class DTOGrupoProdutos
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

        /*ItensVendasConferencia*/
        public class ListItensVendasConferencia : ListObjeto
        {
            public System.Collections.Generic.List<DTOItensVendasConferencia> result = new System.Collections.Generic.List<DTOItensVendasConferencia>();
        }

        public class DTOItensVendasConferencia
        {
            public long idVenda { get; set; }
            public int idPizza { get; set; }
            public long idProduto { get; set; }
            public string nome { get; set; }
            /// <summary>
            /// Holds the summed quantity when ReceberItens groups rows, and the item's own quantity
            /// otherwise.
            /// </summary>
            public double qtde { get; set; }
            public double valUn { get; set; }
            public double vTotal { get; set; }
            public string tpOpcional { get; set; }
        }

        /*Operadores*/
        public class ListOperadores : ListObjeto
        {
            public System.Collections.Generic.List<DTOOperadores> result = new System.Collections.Generic.List<DTOOperadores>();
        }

        public class DTOOperadores
        {
            public int idOperador { get; set; }
            public string login { get; set; }
            public string senha { get; set; }
            public int idPessoa { get; set; }
            public double comissaoVenda { get; set; }
        }

        /*Produtos*/
        public class ListProdutos : ListObjeto
        {
            public System.Collections.Generic.List<DTOProdutos> result = new System.Collections.Generic.List<DTOProdutos>();
        }

        public class DTOProdutos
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
            /// <summary>
            /// ReceberProdutos does not select base64, so it stays null after its reply is
            /// deserialized.
            /// </summary>
            public string base64 { get; set; }
            public double estoque { get; set; }
            public string tpOpcional { get; set; }
        }

        /*Imagens*/
        public class ListImagens : ListObjeto
        {
            public System.Collections.Generic.List<DTOImagens> result = new System.Collections.Generic.List<DTOImagens>();
        }

        public class DTOImagens
        {
            public long idProduto { get; set; }
            public string Base64 { get; set; }
        }

        /*Precos*/
        public class ListPrecos : ListObjeto
        {
            public System.Collections.Generic.List<DTOPrecos> result = new System.Collections.Generic.List<DTOPrecos>();
        }

        public class DTOPrecos
        {
            public int idTabelaPreco { get; set; }
            public long idProduto { get; set; }
            public double valVenda { get; set; }
            /// <summary>
            /// An int, filled from COALESCE(p.qtde, 0) in ReceberPreco, so a null becomes 0.
            /// </summary>
            public int qtde { get; set; }
        }

        /*Tabela_Precos*/
        public class ListTabela_Precos : ListObjeto
        {
            public System.Collections.Generic.List<DTOTabela_Precos> result = new System.Collections.Generic.List<DTOTabela_Precos>();
        }

        public class DTOTabela_Precos
        {
            public int idTabelaPreco { get; set; }
            public string status { get; set; }
            public string nome { get; set; }
            public string descricao { get; set; }
        }

        /*VendaConferencia*/
        public class ListVendaConferencia : ListObjeto
        {
            public System.Collections.Generic.List<DTOVendaConferencia> result = new System.Collections.Generic.List<DTOVendaConferencia>();
        }

        public class DTOVendaConferencia
        {
            public long idVenda { get; set; }
            public int idCliente { get; set; }
            public int idVendedor { get; set; }
            public string nomeVendedor { get; set; }
            public double comissaoVenda { get; set; }
            public double vPagamentoAntecipado { get; set; }
            public double vTotal { get; set; }
            public int idQmc { get; set; }
            public DateTime dhInicio { get; set; }
            /// <summary>
            /// ReceberVenda's query selects no column for this property. The items of a sale come
            /// from ReceberItens, whose rows carry the same idVenda to match them.
            /// </summary>
            public System.Collections.Generic.List<DTOItensVendasConferencia> ItensVendas { get; set; }
        }
    }
}
