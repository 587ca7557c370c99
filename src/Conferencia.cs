/*
 * Looks up the table or account code typed by the user in the local qmc table. It then either
 * fetches that table's open sale from the server and lists each item with the sum of their totals,
 * or asks the server to send the check to print. Both button handlers start with BuscarQmc, which
 * alerts and returns null when no row matches. Each press uses its own Sincronizacao, whose
 * ErroSincronizacao, Erro and QmcConferido are read only after Utils.Aguardar has awaited the
 * server call.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;
using SyraDor.BD;
using SyraDor.DB.Local;
using SyraDor.Geral;

namespace SyraDor
{
    [Activity(Label = "Conferência", Theme = "@style/MyThemeDarkNoActionBar", ScreenOrientation = ScreenOrientation.Portrait)]
    public class Conferencia : AppCompatActivity
    {
        private EditText mesaConta;
        private LinearLayout itens;
        private TextView total;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.Conferencia);

            mesaConta = FindViewById<EditText>(Resource.Id.edtConferenciaMesa);
            itens = FindViewById<LinearLayout>(Resource.Id.llConferenciaItens);
            total = FindViewById<TextView>(Resource.Id.txtConferenciaTotal);
            FindViewById<Button>(Resource.Id.btnConferenciaConferir).Click += ConferirAsync;
            FindViewById<Button>(Resource.Id.btnConferenciaImprimir).Click += ImprimirAsync;
        }

        //
        //Procura a mesa / conta digitada no banco local; se não existir avisa e retorna null
        //
        private MyDB.QMC BuscarQmc()
        {
            string codigo = mesaConta.Text;
            // AsEnumerable loads every qmc row and compares in memory. The match is exact, so
            // extra spaces or a different case find nothing, and the first row wins if a code
            // repeats.
            var qmc = MyDB.Conn.Table<MyDB.QMC>().AsEnumerable().FirstOrDefault(q => q.codMesaConta == codigo);

            if (qmc == null)
                Utils.CreateAlert(this, "", "Mesa / conta não encontrada.", "Ok", null, null, null, null, null, true).Show();

            return qmc;
        }

        private async void ConferirAsync(object sender, EventArgs e)
        {
            var qmc = BuscarQmc();
            if (qmc == null)
                return;

            // Cleared before the request, so an error or a table with no open sale leaves the list
            // and total blank instead of showing the previous table's items.
            itens.RemoveAllViews();
            total.Text = "";

            Sincronizacao sinc = new Sincronizacao();
            UClasseDTO.DTOVendaConferencia conferencia = null;

            // The lambda stores the server's answer in conferencia, which is read only after
            // Aguardar returns.
            await Utils.Aguardar(this, "Aguarde", "Buscando a conferência...", async () => { conferencia = await sinc.Conferencia(qmc.idQmc); });

            // Checked before the null test, so a failed request reports its error rather than
            // claiming there is no open sale.
            if (sinc.ErroSincronizacao)
            {
                Utils.CreateAlert(this, "Erro", "Erro ao conferir.\n" + sinc.Erro.ToString(), "Ok", null, null, null, null, null, true).Show();
                return;
            }

            if (conferencia == null)
            {
                Utils.CreateAlert(this, "", "Não há venda aberta para esta mesa/conta.", "Ok", null, null, null, null, null, true).Show();
                return;
            }

            //Uma linha por item: quantidade, nome e total
            double soma = 0;
            // Example: items 2 x Juice at 10 and 1 x Pizza at 35.5 give the rows 2 x Juice  R$
            // 10.00 and 1 x Pizza  R$ 35.50, and the line Total: R$ 45.50. 0.### drops trailing
            // zeros, and both formats use the current culture's decimal separator.
            foreach (var item in conferencia.ItensVendas)
            {
                View linha = LayoutInflater.Inflate(Resource.Layout.Conferencia_Item, null);
                linha.FindViewById<TextView>(Resource.Id.txtConferenciaItem).Text = item.qtde.ToString("0.###") + " x " + item.nome + "  R$ " + item.vTotal.ToString("0.00");
                itens.AddView(linha);
                soma += item.vTotal;
            }

            string texto = "Total: R$ " + soma.ToString("0.00");
            // The advance payment is only shown on its own line; it is not taken off the total.
            if (conferencia.vPagamentoAntecipado > 0)
                texto += "\nPagamento antecipado: R$ " + conferencia.vPagamentoAntecipado.ToString("0.00");
            total.Text = texto;
        }

        private async void ImprimirAsync(object sender, EventArgs e)
        {
            var qmc = BuscarQmc();
            if (qmc == null)
                return;

            Sincronizacao sinc = new Sincronizacao();

            await Utils.Aguardar(this, "Aguarde", "Enviando a conferência...", () => sinc.EnviarConferencia(qmc.idQmc));

            // The error flag wins, then QmcConferido, and success is reported only when neither is
            // set.
            if (sinc.ErroSincronizacao)
                Utils.CreateAlert(this, "Erro", "Erro ao enviar a conferência.\n" + sinc.Erro.ToString(), "Ok", null, null, null, null, null, true).Show();
            else if (sinc.QmcConferido)
                Utils.CreateAlert(this, "", "Não é possível conferir um(a) mesa/cartão que já esteja Conferido(a).", "Ok", null, null, null, null, null, true).Show();
            else
                Utils.CreateAlert(this, "Sucesso", "Conferência enviada para impressão!", "Ok", null, null, null, null, null, true).Show();
        }
    }
}
