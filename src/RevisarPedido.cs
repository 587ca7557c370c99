/*
 * Lists the items of the current order kept in VendaQmc.Instance, one text row each, followed by
 * the order total. Each row shows the quantity, name and line total, plus any linked item and any
 * flavours. Tapping the row of an item without flavours closes the screen with Result.Ok and puts
 * the item's idItem in the itemId extra; rows with flavours do nothing when tapped.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;
using SyraDor.Vendas;

namespace SyraDor
{
    [Activity(Label = "Revisar Pedido", Theme = "@style/MyThemeDarkNoActionBar", ScreenOrientation = ScreenOrientation.Portrait)]
    public class RevisarPedido : AppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.RevisarPedido);

            LinearLayout lista = FindViewById<LinearLayout>(Resource.Id.llRevisarItens);
            double total = 0;

            //Uma linha por item do pedido
            foreach (var item in VendaQmc.Instance.Itens)
            {
                // Example: Qtde 1.5, Nome Juice and TotalGeral 9 give 1.5 x Juice  R$ 9.00, with
                // the current culture's decimal separator.
                string texto = item.Qtde.ToString("0.###") + " x " + item.Nome + "  R$ " + item.TotalGeral.ToString("0.00");

                // An empty string from GetNomeVinculo means there is no linked item, and no line
                // is added.
                if (item.GetNomeVinculo() != "")
                    texto += "\nVínculo: " + item.GetNomeVinculo();

                //Sabores da pizza abaixo dela
                foreach (var sabor in item.ListaSabores)
                    texto += "\n   " + sabor.Nome;

                View linha = LayoutInflater.Inflate(Resource.Layout.RevisarPedido_Item, null);
                TextView txtItem = linha.FindViewById<TextView>(Resource.Id.txtRevisarItem);
                txtItem.Text = texto;

                //Tocar num item (que não seja pizza) devolve-o para edição
                if (item.ListaSabores.Count == 0)
                {
                    // The id is copied when the row is built, so the tap sends that value even if
                    // the item changes later.
                    int idItem = item.idItem;
                    txtItem.Click += (sender, e) =>
                    {
                        Intent resposta = new Intent();
                        resposta.PutExtra("itemId", idItem);
                        SetResult(Result.Ok, resposta);
                        Finish();
                    };
                }

                lista.AddView(linha);
                total += item.TotalGeral;
            }

            FindViewById<TextView>(Resource.Id.txtRevisarTotal).Text = "Total: R$ " + total.ToString("0.00");
        }
    }
}
