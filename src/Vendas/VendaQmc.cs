/*
 * Holds the one open sale for the whole process: the table or account, the logged-in operator, the
 * confirmed items and the item currently being entered. Screens fill Item and call AddItem, which
 * moves it into Itens in idItem order and starts a fresh Item. SetItemByID reopens an existing
 * item, and because that object is already in Itens, AddItem leaves it in place. GetImpressao
 * groups the items by the kitchen printer of each product's group. It builds one text ticket per
 * printer, with every text passed through Escapar so it can sit inside single-quoted SQL.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SyraDor.DB.Local;

namespace SyraDor.Vendas
{
    //
    //A venda aberta no aparelho (uma só): mesa/conta, operador logado e os itens do pedido
    //
    public class VendaQmc
    {
        /// <summary>
        /// Created eagerly once; with a private constructor, this is the only instance.
        /// </summary>
        private static readonly VendaQmc _instance = new VendaQmc();

        private MyDB.Operadores _usuario;
        private List<ItensVendasQmc> _itens;
        private ItensVendasQmc _item;

        private VendaQmc()
        {
            _usuario = new MyDB.Operadores();
            _itens = new List<ItensVendasQmc>();
            _item = new ItensVendasQmc();
            IdQmc = 0;
            CodMesaConta = "";
            NomeCliente = "";
            Status = "A";
        }

        public static VendaQmc Instance
        {
            get { return _instance; }
        }

        //Operador logado
        public MyDB.Operadores Usuario
        {
            get { return _usuario; }
            // A null is replaced by an empty operator, so IdVendedor, ComissaoVenda and
            // GetImpressao can always read Usuario.
            set { _usuario = value ?? new MyDB.Operadores(); }
        }

        public int IdQmc { get; set; }
        public string CodMesaConta { get; set; }
        public string NomeCliente { get; set; }
        public string Status { get; set; }

        public int IdVendedor
        {
            get { return Usuario.idPessoa; }
        }

        public double ComissaoVenda
        {
            get { return Usuario.comissaoVenda; }
        }

        //Itens já confirmados do pedido
        public List<ItensVendasQmc> Itens
        {
            get { return _itens; }
            // As with Usuario, a null assignment becomes an empty list, so the LINQ calls on Itens
            // never meet null.
            set { _itens = value ?? new List<ItensVendasQmc>(); }
        }

        //Item que está sendo digitado
        public ItensVendasQmc Item
        {
            get { return _item; }
            set { _item = value ?? new ItensVendasQmc(); }
        }

        //
        //Adiciona o item digitado ao pedido e começa um novo item vazio
        //
        public void AddItem()
        {
            //Item novo recebe o próximo id livre
            if (Item.idItem == 0)
                Item.idItem = (Itens.Count > 0 ? Itens.Max(i => i.idItem) : 0) + 1;

            //Mantém a ordem dos ids: um item reaberto volta para o seu lugar
            if (!Itens.Contains(Item))
            {
                // Finds the first item with a larger id and inserts before it. For ids 1, 2, 4 and
                // an Item with id 3, pos is 2, giving 1, 2, 3, 4. A new item gets max+1, so pos is
                // -1 and it is appended.
                int pos = Itens.FindIndex(i => i.idItem > Item.idItem);
                if (pos < 0)
                    Itens.Add(Item);
                else
                    Itens.Insert(pos, Item);
            }

            // The added object stays in Itens; only the entry slot is reset.
            Item = new ItensVendasQmc();
        }

        public ItensVendasQmc GetItemByID(int id)
        {
            // Gives null when no item has that id.
            return Itens.FirstOrDefault(i => i.idItem == id);
        }

        //
        //Torna o item informado o item em digitação (para alterá-lo)
        //
        public void SetItemByID(int id)
        {
            ItensVendasQmc item = GetItemByID(id);
            // An unknown id leaves the current Item untouched.
            if (item != null)
                Item = item;
        }

        public void ExcluirItem(int id)
        {
            // Removes every item with that id without renumbering the rest, so ids can have gaps;
            // AddItem still issues max+1.
            Itens.RemoveAll(i => i.idItem == id);
        }

        //
        //Monta uma impressão para cada impressora de cozinha com os itens dos grupos que imprimem nela
        //
        public List<ImpCozinha> GetImpressao()
        {
            List<ImpCozinha> lista = new List<ImpCozinha>();

            //Grupos com impressora e o grupo de cada produto
            Dictionary<int, MyDB.GrupoProdutos> grupos = new Dictionary<int, MyDB.GrupoProdutos>();
            foreach (MyDB.GrupoProdutos g in MyDB.Conn.Table<MyDB.GrupoProdutos>().ToList())
            {
                // Only groups with a printer name count; when ids repeat, the first group read
                // wins.
                if (!String.IsNullOrWhiteSpace(g.impressora) && !grupos.ContainsKey(g.idgrupoProduto))
                    grupos.Add(g.idgrupoProduto, g);
            }

            // With no printer groups, no ticket can be made, so products are not even loaded.
            if (grupos.Count == 0)
                return lista;

            Dictionary<long, int> grupoProduto = new Dictionary<long, int>();
            foreach (MyDB.Produtos p in MyDB.Conn.Table<MyDB.Produtos>().ToList())
            {
                if (!grupoProduto.ContainsKey(p.idProduto))
                    grupoProduto.Add(p.idProduto, p.idgrupoProduto);
            }

            // Taken once, so all tickets from one call carry the same time.
            string data = DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);

            foreach (ItensVendasQmc item in Itens)
            {
                //Pizza: vale o grupo do primeiro sabor
                long idProduto = item.ListaSabores.Count > 0 ? item.ListaSabores[0].idProduto : item.idProduto;

                int idGrupo;
                MyDB.GrupoProdutos grupo;
                // Items whose product is unknown, or whose group has no printer, are left off
                // every ticket.
                if (!grupoProduto.TryGetValue(idProduto, out idGrupo) || !grupos.TryGetValue(idGrupo, out grupo))
                    continue;

                // The printer is keyed by its escaped name and IP, with a null IP treated as
                // empty.
                string impressora = Escapar(grupo.impressora.Trim());
                string ip = Escapar((grupo.ipImpressora ?? "").Trim());

                // The header is written only when a printer first appears, so each printer gets
                // one ticket with one header.
                ImpCozinha imp = lista.FirstOrDefault(i => i.Impressora == impressora && i.Ip == ip);
                if (imp == null)
                {
                    imp = new ImpCozinha();
                    imp.Fabricante = grupo.fabricante;
                    imp.Impressora = impressora;
                    imp.Ip = ip;

                    //Cabeçalho
                    imp.Conteudo.Append("MESA/CONTA: " + Escapar(CodMesaConta) + "\n");
                    imp.Conteudo.Append("OPERADOR: " + Escapar(Usuario.login) + "\n");
                    imp.Conteudo.Append("DATA: " + data + "\n");
                    imp.Conteudo.Append("----------------------------------------\n");

                    lista.Add(imp);
                }

                // Quantity shows up to three decimals in the current culture, for example 1 or 0,5
                // for a half.
                imp.Conteudo.Append(item.Qtde.ToString("0.###") + " x " + Escapar(item.Nome) + "\n");

                if (item.ListaSabores.Count == 0)
                {
                    AdicionarDetalhes(imp, item, "   ");
                }
                else
                {
                    foreach (ItensVendasQmc sabor in item.ListaSabores)
                    {
                        // Each flavor line carries its 1/n share, its own options and notes go one
                        // level deeper, and the pizza's own details follow all the flavors.
                        imp.Conteudo.Append("   1/" + item.ListaSabores.Count.ToString() + " " + Escapar(sabor.Nome) + "\n");
                        AdicionarDetalhes(imp, sabor, "      ");
                    }
                    AdicionarDetalhes(imp, item, "   ");
                }
            }

            //Rodapé: o conteúdo nunca termina com aspas
            foreach (ImpCozinha imp in lista)
                imp.Conteudo.Append("----------------------------------------\n");

            return lista;
        }

        //Opcionais e observação de um item
        private void AdicionarDetalhes(ImpCozinha imp, ItensVendasQmc item, string recuo)
        {
            foreach (OpcionaisQmc opc in item.ListaOpcionais)
                imp.Conteudo.Append(recuo + "+ " + Escapar(opc.Nome) + "\n");

            if (!String.IsNullOrWhiteSpace(item.obs))
                imp.Conteudo.Append(recuo + "OBS: " + Escapar(item.obs.Trim()) + "\n");
        }

        //Texto vai entre aspas simples no SQL: escapa barra e aspas (nunca gera '')
        internal static string Escapar(string texto)
        {
            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote is not doubled again. For example, D'Ávila becomes D\'Ávila and c:\x becomes
            // c:\\x.
            return (texto ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}
