/*
 * Builds one pizza for the open sale. The user picks a size in the spinner and adds flavors one at
 * a time by opening Cardapio for a result. Each returned product is priced for the chosen size,
 * and every flavor gets an equal fraction of the pizza. Confirm hands the flavors to the shared
 * VendaQmc instance as a single item, then closes the screen. Changing the size discards the
 * flavors chosen so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;
using SyraDor.DB.Local;
using SyraDor.Geral;
using SyraDor.Vendas;

namespace SyraDor
{
    [Activity(Label = "Pizza", Theme = "@style/MyThemeDarkNoActionBar", ScreenOrientation = ScreenOrientation.Portrait)]
    public class Pizzas : AppCompatActivity
    {
        /// <summary>
        /// Request code for the Cardapio call; OnActivityResult ignores any result that arrives
        /// with a different code.
        /// </summary>
        private readonly int RequestID = 2001;
        /// <summary>
        /// Kept in the same order as the spinner labels, so a spinner position is also an index
        /// into this list.
        /// </summary>
        private List<MyDB.Tamanho> tamanhos;
        /// <summary>
        /// On confirm this same list object becomes the pizza item's ListaSabores, so it is not
        /// copied.
        /// </summary>
        private List<ItensVendasQmc> sabores = new List<ItensVendasQmc>();
        private Spinner spinnerTamanho;
        private LinearLayout listaSabores;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.Pizzas);

            spinnerTamanho = FindViewById<Spinner>(Resource.Id.spnPizzaTamanho);
            listaSabores = FindViewById<LinearLayout>(Resource.Id.llPizzaSabores);
            FindViewById<Button>(Resource.Id.btnPizzaSabor).Click += AdicionarSabor;
            FindViewById<Button>(Resource.Id.btnPizzaConfirmar).Click += Confirmar;

            //Carrega os tamanhos
            tamanhos = MyDB.Conn.Table<MyDB.Tamanho>().ToList();
            var adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleSpinnerItem, tamanhos.Select(t => t.nome).ToArray());
            adapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
            spinnerTamanho.Adapter = adapter;

            //Trocar o tamanho apaga os sabores escolhidos
            spinnerTamanho.ItemSelected += (s, e) => { sabores.Clear(); MostrarSabores(); };
        }

        private MyDB.Tamanho TamanhoSelecionado()
        {
            // Returns null only when no sizes are registered; otherwise the spinner position picks
            // the matching entry in tamanhos.
            return tamanhos.Count == 0 ? null : tamanhos[spinnerTamanho.SelectedItemPosition];
        }

        private void AdicionarSabor(object sender, EventArgs e)
        {
            //Sem tamanhos cadastrados não há o que escolher
            var tamanho = TamanhoSelecionado();
            if (tamanho == null)
                return;

            // Enforces the size's flavor limit; with qtdeSabores 2 and two flavors chosen, a third
            // attempt only shows the alert.
            if (sabores.Count >= tamanho.qtdeSabores)
            {
                Utils.CreateAlert(this, "", "A pizza " + tamanho.nome + " aceita no máximo " + tamanho.qtdeSabores + " sabor(es).", "Ok", null, null, null, null, null, true).Show();
                return;
            }

            //Escolhe o sabor no cardápio do tamanho
            Intent cardapio = new Intent(this, typeof(Cardapio));
            cardapio.PutExtra("tamanho", tamanho.idTamanho);
            StartActivityForResult(cardapio, RequestID);
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Android.App.Result resultCode, Intent data)
        {
            if (requestCode != RequestID || resultCode != Result.Ok)
                return;

            // A missing extra reads as 0; the int is widened to match the long product ids.
            long idProduto = data.GetIntExtra("produtoId", 0);
            var tamanho = TamanhoSelecionado();
            // Uses stock 1 both when the setting is absent and when it is not a number.
            int idEstoque = Int32.TryParse(OperacoesString.GetConfig("vendas", "idEstoquePadraoVenda", "1"), out int id) ? id : 1;

            //Preenche o sabor como VendaPedidos preenche um item (descontos e acréscimos ficam 0), com o preço do tamanho
            var sabor = (from f in MyDB.Conn.Table<MyDB.Produtos>().AsEnumerable()
                         join g in MyDB.Conn.Table<MyDB.GrupoProdutos>().AsEnumerable() on f.idgrupoProduto equals g.idgrupoProduto
                         join pt in MyDB.Conn.Table<MyDB.ProdutosTamanho>().AsEnumerable() on f.idProduto equals pt.idProduto
                         where f.idProduto == idProduto && pt.idTamanho == tamanho.idTamanho
                         select new ItensVendasQmc
                         {
                             // The price is slices times the size's value; for example, qtdeFatias
                             // 8 and valor 5.00 give ValUn 40.00.
                             idEstoque = idEstoque, dtInclusao = DateTime.Now, idProduto = f.idProduto,
                             Nome = f.nome, un = f.un, tipo = g.tipo, tpFracionado = g.tpFracionado,
                             custoUn = f.custo, ValUn = tamanho.qtdeFatias * pt.valor,
                             vAquisicao = f.valAquisicao, cstICMS = f.cstICMS,
                             pICMS = f.pICMS, obs = "", cancelado = "N"
                         }).FirstOrDefault();

            // No row comes back when the product has no price for this size or no group, and then
            // nothing is added.
            if (sabor == null)
                return;
            sabores.Add(sabor);

            //Cada sabor é uma fração da pizza
            foreach (var s in sabores)
            {
                // All fractions are recomputed on each addition. With flavors at 40, 45 and 50,
                // each gets Qtde 1/3 and totals of 13.33, 15.00 and 16.67, so the pizza costs
                // their average, 45.00.
                s.Qtde = 1.0 / sabores.Count;
                s.vSubTotal = s.vTotal = s.Qtde * s.ValUn;
            }

            MostrarSabores();
        }

        private void MostrarSabores()
        {
            listaSabores.RemoveAllViews();

            foreach (var s in sabores)
            {
                View linha = LayoutInflater.Inflate(Resource.Layout.Pizzas_Item, null);
                // Shows each flavor's share as 1/n, with its total rounded to two decimals.
                linha.FindViewById<TextView>(Resource.Id.txtPizzaSabor).Text = "1/" + sabores.Count + " " + s.Nome + "  R$ " + s.vTotal.ToString("0.00");
                listaSabores.AddView(linha);
            }
        }

        private void Confirmar(object sender, EventArgs e)
        {
            if (sabores.Count == 0)
            {
                Utils.CreateAlert(this, "", "Adicione ao menos um sabor.", "Ok", null, null, null, null, null, true).Show();
                return;
            }

            // The sum of the fractional totals is the average of the flavor prices for this size.
            double total = sabores.Sum(s => s.vTotal);
            //A pizza entra no pedido como um item com a lista de sabores
            VendaQmc venda = VendaQmc.Instance;
            // No idProduto is set on this item; VendaQmc.GetImpressao routes it to a printer by
            // the first flavor's product.
            venda.Item = new ItensVendasQmc
            {
                Nome = "Pizza " + TamanhoSelecionado().nome, Qtde = 1, tpFracionado = "N",
                idEstoque = sabores[0].idEstoque, cancelado = "N",
                ValUn = total, vSubTotal = total, vTotal = total,
                ListaSabores = sabores
            };
            // AddItem gives the pizza the next free idItem and starts a new empty Item.
            venda.AddItem();

            Finish();
        }
    }
}
