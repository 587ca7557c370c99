/*
 * Tests the rules the screens rely on by calling the classes directly instead of going through the
 * screens: item numbering and kitchen print splitting in the shared VendaQmc.Instance, bill-check
 * grouping fetched through Sincronizacao, and the string and config helpers in OperacoesString and
 * Utils. Each test first opens an Aparelho so that HOME points at a fresh directory and, unless
 * false is passed, the local database already holds the synchronized copy. Tests that need ERP
 * rows insert them through Aparelho.Erp before the Aparelho is created.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using SyraDor.BD;
using SyraDor.DB.Local;
using SyraDor.Geral;
using SyraDor.Vendas;
using Xunit;

namespace SyraDor.Tests
{
    //
    //As regras em que os trabalhos se apoiam, com o banco local sincronizado
    //
    public class RegrasTestes
    {
        /// <summary>
        /// Builds a bare item with quantity 1 and no optionals, flavours or note; the pizza test
        /// also uses it to build flavours.
        /// </summary>
        static ItensVendasQmc Produto(long id, string nome) => new ItensVendasQmc { idProduto = id, Nome = nome, Qtde = 1 };

        [Fact]
        public void VendaQmc_NumeraItensEMantemOIdDoItemReaberto()
        {
            using var a = new Aparelho();
            var venda = VendaQmc.Instance;
            // Instance is shared by every test, so items left over from an earlier test are
            // cleared before numbering is checked.
            venda.Itens.Clear();
            venda.Item = Produto(2, "X-Burguer");
            venda.AddItem();
            // After AddItem the current Item is a fresh empty one, so idProduto reads 0 until the
            // next product is set.
            Assert.Equal(0, venda.Item.idProduto);
            venda.Item = Produto(1, "Coca-Cola");
            venda.AddItem();

            // Reopening item 1 moves it back into Item for editing, and re-adding it must keep
            // idItem 1 rather than take the next number, so the list still ends 1, 2, 3 in that
            // order.
            venda.SetItemByID(1);
            venda.ExcluirItem(1);
            Assert.Equal("X-Burguer", venda.Item.Nome);
            venda.AddItem();
            venda.Item = Produto(3, "X-Salada");
            venda.AddItem();

            Assert.Equal(new[] { "1 X-Burguer", "2 Coca-Cola", "3 X-Salada" }, venda.Itens.Select(i => i.idItem + " " + i.Nome));
            // An id past the last item gives null rather than throwing.
            Assert.Null(venda.GetItemByID(4));
        }

        [Fact]
        public void VendaQmc_UmaImpressaoPorImpressoraDaCozinha()
        {
            using var a = new Aparelho();
            var venda = VendaQmc.Instance;
            // The print header is built from CodMesaConta and the operator login, so both are set
            // before any items are added.
            venda.CodMesaConta = "7";
            venda.Usuario.login = "demo";
            venda.Itens.Clear();
            venda.Item = Produto(1, "Coca-Cola");
            venda.AddItem();
            venda.Item = Produto(2, "X-Burguer");
            venda.Item.obs = "sem 'cebola'";
            venda.Item.ListaOpcionais.Add(new OpcionaisQmc { IdOpcional = 4, Nome = "Bacon", Qtde = 1 });
            venda.AddItem();
            // The pizza has no idProduto of its own, only flavours, and it ends up in the second
            // job, FORNO, which lists the flavour names.
            venda.Item = new ItensVendasQmc { Nome = "Pizza Grande", Qtde = 1 };
            venda.Item.ListaSabores.AddRange(new[] { Produto(5, "Calabresa"), Produto(6, "Mussarela") });
            venda.AddItem();

            var impressoes = venda.GetImpressao();
            Assert.Equal(new[] { "COZINHA", "FORNO" }, impressoes.Select(i => i.Impressora));
            var cozinha = impressoes[0].Conteudo.ToString();
            Assert.StartsWith("MESA/CONTA: 7\nOPERADOR: demo\n", cozinha);
            // The single quotes in the note come back escaped with a backslash, and each optional
            // is printed indented with a plus sign under its item.
            Assert.Contains("1 x X-Burguer\n   + Bacon\n   OBS: sem \\'cebola\\'", cozinha);
            Assert.DoesNotContain("Pizza", cozinha);
            Assert.Contains("Calabresa", impressoes[1].Conteudo.ToString());
            // Coca-Cola appears in neither job, so an item can be left out of kitchen printing
            // entirely.
            Assert.DoesNotContain(impressoes, i => i.Conteudo.ToString().Contains("Coca-Cola"));
            Assert.Equal(1, impressoes[1].Fabricante);
        }

        [Fact]
        public void Conferencia_AgrupaOsItensConformeAConfiguracao()
        {
            // Seeds open sale 91 on QMC 28 with two one-unit X-Burguer lines and one cancelled
            // ('S') X-Salada, before the Aparelho is opened.
            Aparelho.Erp("INSERT INTO vendas(idVenda, idQmc, `status`) VALUES (91, 28, 'A');" +
                "INSERT INTO itens_vendas(idVenda, idItem, idPizza, idProduto, qtde, valUn, vTotal, nome, cancelado) VALUES (91, 1, 0, 2, 1, 18, 18, 'X-Burguer', 'N'), (91, 2, 0, 2, 1, 18, 18, 'X-Burguer', 'N'), (91, 3, 0, 3, 1, 20, 20, 'X-Salada', 'S')");
            using var a = new Aparelho();

            // With the synchronized setting agruparConferencia 1, the two burgers fold into a
            // single line with quantity 2, and the cancelled salad is dropped.
            var agrupada = new Sincronizacao().Conferencia(28).Result;
            Assert.Equal(new[] { "2 X-Burguer" }, agrupada.ItensVendas.Select(i => i.qtde + " " + i.nome));

            // Setting grouping to 0 in the local config changes the next call: one line per item,
            // and the cancelled item is still excluded.
            OperacoesString.SetConfig("schf", "agruparConferencia", "0");
            var detalhada = new Sincronizacao().Conferencia(28).Result;
            Assert.Equal(new[] { "1 X-Burguer", "1 X-Burguer" }, detalhada.ItensVendas.Select(i => i.qtde + " " + i.nome));

            // QMC 29 has no seeded sale, and the call returns null instead of an empty result.
            Assert.Null(new Sincronizacao().Conferencia(29).Result);
        }

        [Fact]
        public void OperacoesString_CodigoValorCoordenadasEConfig()
        {
            using var a = new Aparelho();
            // Number parsing and formatting follow the current culture, so pt-BR is set first and
            // set again at the end after the en-US check.
            CultureInfo.CurrentCulture = new CultureInfo("pt-BR");
            // The code is the text inside the leading brackets; text with no brackets gives an
            // empty string.
            Assert.Equal("12", OperacoesString.GetCodigoString("[12] X-Burguer"));
            Assert.Equal("", OperacoesString.GetCodigoString("Sem vínculo"));
            // Even under pt-BR, where the comma is the decimal separator, the MySQL value uses a
            // dot and four decimals: 1234.5 becomes 1234.5000.
            Assert.Equal("1234.5000", OperacoesString.ValorMySQL(1234.5));

            // The input is 'latitude, longitude'; a text with no numbers gives Valida false
            // instead of throwing.
            var coordenada = OperacoesString.Coordenadas("-23.55, -46.63");
            Assert.True(coordenada.Valida);
            Assert.Equal(-46.63, coordenada.Longitude);
            Assert.False(OperacoesString.Coordenadas("sem sinal").Valida);
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            Assert.Equal(-23.55, OperacoesString.Coordenadas("-23.55, -46.63").Latitude);
            CultureInfo.CurrentCulture = new CultureInfo("pt-BR");

            // Section and key are case-insensitive and stored upper-cased: the second call
            // overwrites the first, leaving one TESTE row, and the value comes back as DEF.
            OperacoesString.SetConfig("schf", "teste", "abc");
            OperacoesString.SetConfig("SCHF", "TESTE", "def");
            Assert.Equal("DEF", OperacoesString.GetConfig("Schf", "Teste", "x"));
            Assert.Single(MyDB.Conn.Table<MyDB.Configuracoes>().Where(c => c.chave == "TESTE"));
            // A missing key returns the default that was passed in.
            Assert.Equal("x", OperacoesString.GetConfig("SCHF", "NAOEXISTE", "x"));
        }

        [Fact]
        public void Utils_SalvaArquivoNoCartao()
        {
            // Runs without the synchronized database because only HOME matters here; the file is
            // written to HOME/sdcard as the name plus .txt.
            using var a = new Aparelho(false);
            Utils.SaveToFile("pedido", "2 x X-Burguer");
            Assert.Equal("2 x X-Burguer", File.ReadAllText(Path.Combine(a.Home, "sdcard", "pedido.txt")));
        }
    }
}
