/*
 * Starts a new sale. It checks that a code was typed, finds the code in the local qmc table,
 * resets the shared VendaQmc instance for that table and client, and opens VendaPedidos. Each
 * failure shows an alert and leaves the singleton as it was.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.App;
using Android.Widget;
using SyraDor.DB.Local;
using SyraDor.Geral;
using SyraDor.Vendas;

namespace SyraDor
{
    [Activity(Label = "Venda", Theme = "@style/MyThemeDarkNoActionBar", ScreenOrientation = ScreenOrientation.Portrait)]
    public class Venda : AppCompatActivity
    {
        private EditText mesaConta;
        private EditText cliente;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.Venda);

            mesaConta = FindViewById<EditText>(Resource.Id.edtVendaMesa);
            cliente = FindViewById<EditText>(Resource.Id.edtVendaCliente);
            FindViewById<Button>(Resource.Id.btnVendaAbrir).Click += Abrir;
        }

        private void Abrir(object sender, EventArgs e)
        {
            string codigo = mesaConta.Text;

            // Only an empty field is refused here; a code of spaces goes on to the lookup, which
            // needs an exact match.
            if (codigo == "")
            {
                Utils.CreateAlert(this, "", "Informe a mesa / conta.", "Ok", null, null, null, null, null, true).Show();
                return;
            }

            //Procura a mesa / conta no banco local
            var qmc = MyDB.Conn.Table<MyDB.QMC>().AsEnumerable().FirstOrDefault(q => q.codMesaConta == codigo);
            if (qmc == null)
            {
                Utils.CreateAlert(this, "", "Mesa / conta não encontrada.", "Ok", null, null, null, null, null, true).Show();
                return;
            }

            //Inicia uma nova venda para a mesa / conta
            VendaQmc venda = VendaQmc.Instance;
            venda.IdQmc = qmc.idQmc;
            venda.CodMesaConta = qmc.codMesaConta;
            venda.NomeCliente = cliente.Text;
            // Any earlier sale held by the singleton is overwritten: the status is set to A, the
            // items are cleared and a fresh current item is created.
            venda.Status = "A";
            venda.Itens.Clear();
            venda.Item = new ItensVendasQmc();

            Intent pedidos = new Intent(this, typeof(VendaPedidos));
            // VendaPedidos gets the code and the client name as the mesa and cliente extras,
            // alongside the singleton's own copies.
            pedidos.PutExtra("mesa", qmc.codMesaConta);
            pedidos.PutExtra("cliente", cliente.Text);
            StartActivity(pedidos);
        }
    }
}
