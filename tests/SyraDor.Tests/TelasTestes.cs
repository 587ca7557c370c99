/*
 * Drives the app through its screens as a waiter would, with one test per job, from first run and
 * connection setup through ordering, pizzas, bill check and settings. Each test opens an Aparelho,
 * sends text commands (click, type, press, select, back, longclick), and checks the rendered
 * screen text, the local tables through MyDB.Conn, or the ERP through Aparelho.Erp. Most tests
 * start from the synchronized local database and log in with the preset demo login. Tests that
 * need extra ERP rows insert them before the Aparelho is created, so the device's sync sees them.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SyraDor.DB.Local;
using SyraDor.Vendas;
using Xunit;

namespace SyraDor.Tests
{
    //
    //Um teste por trabalho do app, feito pelas telas como o garçom faz
    //
    public class TelasTestes
    {
        [Fact]
        public void Inicio_MostraLoginESemOperadoresLevaAsConfiguracoes()
        {
            // Without the synchronized database there are no operators, so logging in sends the
            // user to the connection settings.
            using var a = new Aparelho(false);
            Assert.StartsWith("== Apresentacao", a.Tela);
            Assert.Contains("etxtLogin EditText \"demo\"", a.Tela);
            Assert.Contains("etxtSenha EditText \"demo\"", a.Tela);

            Assert.Contains("Nenhum usuário registrado", a.Faz("click btnLogar"));
            Assert.Contains("== ConfiguracoesDeConexao", a.Faz("press Ok"));

            // Backing out of settings and cancelling on the login screen asks whether to close the
            // app, and Sim ends it.
            a.Faz("back", "click btnCancelar");
            Assert.Contains("Deseja fechar o Veldatix CHEF?", a.Tela);
            Assert.Contains("(app encerrado)", a.Faz("press Sim"));
        }

        [Fact]
        public void Conexao_SincronizaOuMostraOErro()
        {
            using var a = new Aparelho(false);
            // With nothing synchronized yet, btnSenha goes straight to the connection screen,
            // without the daily password prompt.
            a.Faz("click btnSenha");
            Assert.Contains("ERRO: Access denied", a.Conectar("errada"));
            // A failed sync must leave no operators in the local database.
            Assert.Equal(0, MyDB.Conn.Table<MyDB.Operadores>().Count());

            //Servidor que responde 200 sem corpo: erro, sem esperar o minuto inteiro
            using var vazio = new HttpListener();
            // Port 8099 is not the service port, so only the next Conectar call reaches this
            // listener, whose background loop closes each response without a body.
            vazio.Prefixes.Add("http://127.0.0.1:8099/");
            vazio.Start();
            Task.Run(() => { while (true) vazio.GetContext().Response.Close(); });
            a.Faz("press Ok");
            Assert.Contains("ERRO: resposta vazia do servidor", a.Conectar(servico: "http://127.0.0.1:8099/"));

            // With the right service and password, the sync fills operators, products, tables,
            // sizes and the agruparConferencia setting that RegrasTestes assumes is 1.
            a.Faz("press Ok");
            Assert.Contains("Conexão salva e dados sincronizados!", a.Conectar());
            Assert.Equal("demo", MyDB.Conn.Table<MyDB.Operadores>().First().login);
            Assert.Contains(MyDB.Conn.Table<MyDB.Produtos>().ToList(), p => p.nome == "X-Burguer");
            Assert.Contains(MyDB.Conn.Table<MyDB.QMC>().ToList(), q => q.codMesaConta == "5");
            Assert.Equal(2, MyDB.Conn.Table<MyDB.Tamanho>().Count());
            Assert.Equal("1", Geral.OperacoesString.GetConfig("SCHF", "AGRUPARCONFERENCIA", "?"));
            // After the success message, Ok leads to MainActivity.
            Assert.Contains("== MainActivity", a.Faz("press Ok"));
        }

        [Fact]
        public void SenhaDoDia_GuardaAsConfiguracoes()
        {
            using var a = new Aparelho();
            // Once data is synchronized, btnSenha asks for the daily password, and an empty entry
            // is refused first.
            Assert.Contains("Insira a senha do dia", a.Faz("click btnSenha"));
            Assert.Contains("Digite a senha.", a.Faz("press Confirmar"));

            // A wrong password ('1') is refused as support-only and the prompt comes back, so the
            // connection screen is never reached.
            a.Faz("press Ok", "click btnSenha", "type edtPesquisar 1");
            Assert.Contains("Acesso Restrito | Somente o suporte técnico tem acesso.", a.Faz("press Confirmar"));
            Assert.Contains("Insira a senha do dia", a.Faz("press Ok"));
            Assert.DoesNotContain("ConfiguracoesDeConexao", a.Tela);
        }

        [Fact]
        public void Login_EntraOuRecusa()
        {
            using var a = new Aparelho();
            a.Faz("type etxtSenha errada", "click btnLogar");
            Assert.Contains("** toast: Usuário ou senha inválido.", a.Tela);

            a.Faz("type etxtSenha demo");
            Assert.Contains("== MainMenu", a.Entrar());
            // The demo login resolves to operator id 1, which is kept on the shared VendaQmc.
            Assert.Equal(1, VendaQmc.Instance.Usuario.idOperador);
        }

        [Fact]
        public void Login_LembraASenhaETrocaOHostAntigo()
        {
            using var a = new Aparelho();
            // Ticking Lembrar stores the typed login and password; the host is then rewritten
            // directly in the local table to check that the next start replaces it.
            a.Faz("type etxtLogin garcom", "type etxtSenha 123", "click checkLembra");
            MyDB.Conn.Execute("UPDATE conexao SET hostConexao = 'http://legacy-host.example/winphone2mysql/index.php/main' WHERE Id = 0");

            // Restarting keeps HOME, so the same database and preferences are read again: the
            // remembered fields are filled in, and the old host has been swapped for the current
            // one.
            a.Reiniciar();
            Assert.Contains("etxtLogin EditText \"garcom\"", a.Tela);
            Assert.Contains("etxtSenha EditText \"123\"", a.Tela);
            Assert.Contains("checkLembra CheckBox \"Lembrar\" [x]", a.Tela);
            Assert.Equal("http://service-host.example/winphone2mysql/index.php/main", MyDB.GetConexao().hostConexao);
        }

        [Fact]
        public void MensagemDoCaixa_MostradaEMarcadaComoLida()
        {
            // The new message id is read from the trailing SELECT, because the INSERT itself
            // returns no rows.
            var id = Aparelho.Erp("INSERT INTO mensagem_caixa(`status`, idCriador, idOperador, dtLancamento, obs) VALUES ('A', 2, 1, NOW(), 'Troco da mesa 3'); SELECT LAST_INSERT_ID()");
            using var a = new Aparelho();
            Assert.Contains("Mensagens do caixa", a.Faz("click btnLogar"));
            Assert.Contains("caixa: Troco da mesa 3", a.Tela);

            // Dismissing the dialog marks the message as read ('F') in the ERP, so after leaving
            // and logging in again it is no longer shown.
            a.Faz("press Ok");
            Assert.Equal("F", Aparelho.Erp("SELECT `status` FROM mensagem_caixa WHERE idMensagemCaixa = " + id));
            Assert.DoesNotContain("Mensagens do caixa", a.Faz("back", "press Sim", "click btnLogar"));
        }

        [Fact]
        public void Cardapio_FiltraPorGrupoEPesquisaSemImagem()
        {
            using var a = new Aparelho();
            a.Entrar();
            // The full menu lists products but not optionals such as Bacon.
            var tela = a.Faz("click btnMenuCardapio");
            Assert.Contains("1 - Coca-Cola", tela);
            Assert.Contains("3 - X-Salada", tela);
            Assert.DoesNotContain("Bacon", tela);

            // Spinner index 1 is Bebidas; the braces show every spinner option, with Tudo at index
            // 0.
            tela = a.Faz("select cardapioGrupoSpinner 1");
            Assert.Contains("Bebidas {Tudo|Bebidas|Lanches|Pizzas}", tela);
            Assert.Contains("1 - Coca-Cola", tela);
            Assert.DoesNotContain("X-Salada", tela);

            // Group 2 (Lanches) together with the search text 'salada' narrows the list to
            // X-Salada alone.
            a.Faz("select cardapioGrupoSpinner 2", "click cardapioSearch", "type CarrinhoProdutosSearchText salada");
            tela = a.Faz("press Pesquisar");
            Assert.Contains("3 - X-Salada", tela);
            Assert.DoesNotContain("X-Burguer", tela);

            // Long-pressing the first entry offers to show its image, and since no images have
            // been downloaded yet, the app says there is none.
            a.Faz("longclick cardapioPanel 0");
            Assert.Contains("Este produto nao possui imagem", a.Faz("press Sim"));
        }

        [Fact]
        public void Venda_AbreAMesaConhecida()
        {
            using var a = new Aparelho();
            a.Entrar();
            // The unknown table 99 is refused, while table 5 opens and maps to QMC id 25 in the
            // synchronized data.
            Assert.Contains("Mesa / conta não encontrada.", a.AbrirMesa("99"));
            Assert.Contains("== VendaPedidos: Mesa / Conta: 5", a.Faz("press Ok", "type edtVendaMesa 5", "click btnVendaAbrir"));
            Assert.Equal(25, VendaQmc.Instance.IdQmc);
        }

        [Fact]
        public void Pedido_EnviadoComOpcionalObservacaoEVinculo()
        {
            using var a = new Aparelho();
            a.Entrar();
            // The client name ends in a backslash, which is later checked to reach the ERP
            // unchanged.
            a.Faz("click btnMenuVenda", "type edtVendaMesa 5", "type edtVendaCliente Ana\\", "click btnVendaAbrir");
            // Product code 2 (X-Burguer) gets the Bacon optional and a note before its quantity is
            // entered.
            a.Faz("click R2", "click enter", "click Adicionar", "click Bacon", "press Confirmar", "click Obs", "type Descricao sem cebola", "press Ok");
            // The keypad builds 1,5 and qtdMais adds one, giving 2,5 written with a pt-BR comma.
            Assert.Contains("produtoQuantidade EditText \"2,5\"", a.Faz("click R1", "click virgula", "click R5", "click qtdMais"));
            // With 2 burgers at R$ 18,00 each, a total of R$ 38,50 leaves R$ 2,50 for the single
            // Bacon.
            Assert.Contains("valorTotal TextView \"R$ 38,50\"", a.Faz("type produtoQuantidade 2"));
            a.Faz("click enter", "press Sim");
            // Coca-Cola (code 1) is linked to item 1 by choosing index 1 in itemSelector, and the
            // ERP stores this as vinculo 1.
            a.Faz("click R1", "click enter", "click enter", "select itemSelector 1", "press Sim");

            Assert.Contains("Pedido enviado com sucesso!", a.Faz("click enviar"));
            var venda = Aparelho.Erp("SELECT idVenda FROM vendas WHERE idQmc = 25 AND idVendedor = 2");
            Assert.Equal("Ana\\", Aparelho.Erp("SELECT razaoSocial FROM vendas WHERE idVenda = " + venda));
            // Rows come back in idItem order: the burger with its note, its optional as a separate
            // row with quantity 1, then the drink.
            Assert.Equal("X-Burguer,2.0000,sem cebola;Bacon,1.0000,;Coca-Cola,1.0000,", Aparelho.Erp(
                "SELECT GROUP_CONCAT(CONCAT_WS(',', nome, qtde, COALESCE(obs, '')) ORDER BY idItem SEPARATOR ';') FROM itens_vendas WHERE idVenda = " + venda));
            Assert.Equal("1", Aparelho.Erp("SELECT vinculo FROM itens_vendas WHERE idVenda = " + venda + " AND nome = 'Coca-Cola'"));
            // The kitchen job for table 5 holds the burger with its optional and note, but not the
            // drink.
            var cozinha = Aparelho.Erp("SELECT GROUP_CONCAT(CONCAT(impressora, ':', conteudo)) FROM impressao_cozinhas WHERE conteudo LIKE 'MESA/CONTA: 5\n%'");
            Assert.Contains("COZINHA:MESA/CONTA: 5", cozinha);
            Assert.Contains("2 x X-Burguer\n   + Bacon\n   OBS: sem cebola", cozinha);
            Assert.DoesNotContain("Coca-Cola", cozinha);
        }

        [Fact]
        public void Pedido_GuardasEMesaConferida()
        {
            using var a = new Aparelho();
            a.Entrar();
            a.AbrirMesa("10");
            // Sending is refused three times: with no items, with a code still typed on the keypad
            // (R3), and finally because table 10 is already checked.
            Assert.Contains("Adicione um pedido para enviar.", a.Faz("click enviar"));
            a.Faz("press Ok");
            a.Pedir("1");
            Assert.Contains("Finalize o pedido para enviar.", a.Faz("click R3", "click enviar"));
            a.Faz("press Ok", "click limpar");
            Assert.Contains("Não é possível Vender itens para um(a) mesa/cartão que esteja Conferido(a).", a.Faz("click enviar"));
            // The refused sends added nothing to ERP sale 1, which still has its single item.
            Assert.Equal("1", Aparelho.Erp("SELECT COUNT(*) FROM itens_vendas WHERE idVenda = 1"));
        }

        [Fact]
        public void Pedido_PesquisaProdutoERevisaItem()
        {
            using var a = new Aparelho();
            a.Entrar();
            a.AbrirMesa("4");
            // Searching and tapping the second menu entry puts code 2 into the keypad.
            a.Faz("click produtoPesquisa", "click cardapioPanel 1");
            Assert.Contains("produtoCodigo EditText \"2\"", a.Tela);
            // Three X-Burguer plus one Coca-Cola: 3 × 18 = 54 for the burger line, and 54 + 6 = 60
            // in total on the review screen.
            a.Faz("click enter", "click R3", "click enter", "press Sim");
            a.Pedir("1");

            var tela = a.Faz("click Conferir");
            Assert.Contains("3 x X-Burguer  R$ 54,00", tela);
            Assert.Contains("Total: R$ 60,00", tela);
            // Tapping the first reviewed line reopens it for editing with its code and quantity.
            tela = a.Faz("click txtRevisarItem 0");
            Assert.Contains("produtoCodigo EditText \"2\"", tela);
            Assert.Contains("produtoQuantidade EditText \"3\"", tela);

            // Saving it unchanged keeps ids 1 and 2 instead of renumbering the items.
            a.Faz("click enter", "click enter", "press Sim");
            Assert.Equal(new[] { 1, 2 }, VendaQmc.Instance.Itens.Select(i => i.idItem));
            Assert.Equal(2, VendaQmc.Instance.GetItemByID(1).idProduto);
            Assert.Equal(3, VendaQmc.Instance.GetItemByID(1).Qtde);
        }

        [Fact]
        public void Pizza_DoisSaboresEnviadosComUmIdPizza()
        {
            using var a = new Aparelho();
            a.Entrar();
            a.AbrirMesa("6");
            // Size index 1 is Grande, and the flavour list shows each flavour with its price.
            a.Faz("click pizza", "select spnPizzaTamanho 1", "click btnPizzaSabor");
            Assert.Contains("5 - Calabresa", a.Tela);
            Assert.Contains("R$: 52,00", a.Tela);
            a.Faz("click cardapioPanel 0", "click btnPizzaSabor", "click cardapioPanel 1");
            // Once there are two flavours, each is shown as a half with its half price.
            Assert.Contains("1/2 Mussarela  R$ 24,00", a.Tela);
            // A third flavour is refused because Grande allows at most two.
            Assert.Contains("A pizza Grande aceita no máximo 2 sabor(es).", a.Faz("click btnPizzaSabor"));

            a.Faz("press Ok", "click btnPizzaConfirmar");
            Assert.Contains("Pedido enviado com sucesso!", a.Faz("click enviar"));
            // Both halves share one idPizza: two item rows of 0.5 each whose totals add up to 50,
            // which is 24 for the Mussarela half plus 26 for the other half.
            Assert.Equal("2;0.5000;50.0000", Aparelho.Erp("SELECT CONCAT_WS(';', COUNT(DISTINCT idItem), MIN(i.qtde), SUM(i.vTotal)) FROM itens_vendas i JOIN vendas v USING (idVenda) WHERE v.idQmc = 26 AND i.idPizza > 0 GROUP BY i.idPizza"));
        }

        [Fact]
        public void Conferencia_ListaItensImprimeERecusaConferida()
        {
            // Seeds sale 90 on QMC 27, which the screen reaches when table 7 is typed.
            Aparelho.Erp("INSERT INTO vendas(idVenda, idQmc, `status`, idVendedor) VALUES (90, 27, 'A', 2);" +
                "INSERT INTO itens_vendas(idVenda, idItem, idPizza, idProduto, qtde, valUn, vTotal, nome, cancelado) VALUES (90, 1, 0, 2, 2, 18, 36, 'X-Burguer', 'N'), (90, 2, 0, 1, 1, 6, 6, 'Coca-Cola', 'N')");
            using var a = new Aparelho();
            a.Entrar();
            var tela = a.Faz("click btnMenuConferir", "type edtConferenciaMesa 7", "click btnConferenciaConferir");
            Assert.Contains("2 x X-Burguer  R$ 36,00", tela);
            Assert.Contains("1 x Coca-Cola  R$ 6,00", tela);
            // 2 × 18 + 6 = 42.
            Assert.Contains("Total: R$ 42,00", tela);

            // Printing adds one row to impressao_conferencia for this QMC.
            Assert.Contains("Conferência enviada para impressão!", a.Faz("click btnConferenciaImprimir"));
            Assert.Equal("1", Aparelho.Erp("SELECT COUNT(*) FROM impressao_conferencia WHERE idQmc = 27"));

            // Table 10 is already checked and shows its advance payment, so printing is refused
            // for it.
            a.Faz("press Ok", "type edtConferenciaMesa 10", "click btnConferenciaConferir");
            Assert.Contains("Pagamento antecipado: R$ 5,00", a.Tela);
            Assert.Contains("já esteja Conferido(a)", a.Faz("click btnConferenciaImprimir"));
        }

        [Fact]
        public void Configuracao_SincronizaEAtualizaImagens()
        {
            using var a = new Aparelho();
            a.Entrar();
            a.Faz("click btnMenuConfigurar");
            Assert.Contains("Sincronização concluída!", a.Faz("click btnConfigSincronizar"));
            // The limit typed here is saved as a string in shared_prefs.json under Documents.
            a.Faz("press Ok", "type edtConfigLimite 5");
            Assert.Contains("Imagens atualizadas!", a.Faz("click btnConfigImagens"));
            // With the limit set, exactly one product image is downloaded into the local table.
            Assert.Equal(1, MyDB.Conn.Table<MyDB.ProdutosImagem>().Count());
            Assert.Contains("\"Limite\":\"5\"", File.ReadAllText(Path.Combine(a.Home, "Documents", "shared_prefs.json")));

            //Servidor que não responde: erro de tempo esgotado antes do minuto de espera
            var mudo = new TcpListener(IPAddress.Loopback, 0);
            mudo.Start();
            MyDB.Conn.Execute("UPDATE conexao SET hostConexao = ? WHERE Id = 0", "http://127.0.0.1:" + ((IPEndPoint)mudo.LocalEndpoint).Port + "/");
            Assert.Contains("HttpClient.Timeout", a.Faz("press Ok", "click btnConfigImagens"));
            mudo.Stop();

            Assert.Contains("== MainMenu", a.Faz("press Ok", "back"));
            // The image downloaded earlier now shows for the first menu entry as a 1x1 image.
            a.Faz("click btnMenuCardapio", "longclick cardapioPanel 0");
            Assert.Contains("imageViewCardapio ImageView imagem 1x1", a.Faz("press Sim"));
        }

        [Fact]
        public void Sobre_MostraAVersao()
        {
            using var a = new Aparelho(false);
            // The about screen shows the version as four dotted numbers.
            Assert.Contains("txtSobreVersao TextView \"Versão 1.0.0.0\"", a.Faz("click btnabout"));
        }
    }
}
