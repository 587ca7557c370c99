/*
 * Activity for entering the items of one table or account order, one item at a time, into the
 * shared Vendas.VendaQmc order. Keypad buttons type into the product-code field or the quantity
 * field; `isFocusProduto` decides which one. Each change to the code looks the product up in the
 * local database tables through VerificaProduto, which rebuilds `venda.Item`. Calcular then
 * refreshes the displayed total after any code, quantity or optional change. Enter moves from code
 * to quantity, then confirms the item and adds it to `venda.Itens`. The Cardapio and RevisarPedido
 * screens hand back a product or an item to edit through OnActivityResult, and EnviarAsync sends
 * the whole order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.App;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using SyraDor.Geral;
using AlertDialog = Android.Support.V7.App.AlertDialog;

namespace SyraDor
{
    [Activity(Label = "Mesa / Conta", Theme = "@style/MyThemeDarkNoActionBar", ScreenOrientation = ScreenOrientation.Landscape)]
    public class VendaPedidos : AppCompatActivity
    {
        private Button bAdicionar;
        private Button bObs;
        private Button bSearch;
        private EditText produtoCodigo;
        private EditText produtoQuantidade;
        private TextView valorTotal;
        private TextView prompt;
        /// <summary>
        /// Shared order: `Item` is the item being typed, and `Itens` holds the items already added
        /// with AddItem.
        /// </summary>
        private Vendas.VendaQmc venda;
        private TextView MesaConta;
        private Button enviar;
        private Button virgula;
        private Button cancelar;
        private Button enter;
        private Button limpar;
        private Button qtdMais;
        private Button qtdMenos;
        private Button pizza;
        /// <summary>
        /// Request codes that let OnActivityResult tell a Cardapio result (RequestID) from a
        /// RevisarPedido result (RequestIDRevisar).
        /// </summary>
        private readonly int RequestID = 1995;
        private readonly int RequestIDRevisar = 1999;
        /// <summary>
        /// True while the quantity field still holds its default, so the first digit or comma
        /// replaces the text instead of being appended. Limpar sets it back to true.
        /// </summary>
        private bool sampleQuantity = true;
        /// <summary>
        /// Routes keypad input: true sends digits to the product code, false sends them to the
        /// quantity.
        /// </summary>
        private bool isFocusProduto = true;
        /// <summary>
        /// Set while EnviarAsync is running, so extra taps during the await do not start a second
        /// send.
        /// </summary>
        private bool enviando = false;
        /// <summary>
        /// Set while Enter is handling a press, so a repeated press is ignored.
        /// </summary>
        private bool adicionar = false;
        /// <summary>
        /// Decides whether the save dialog shows the spinner for linking the new item to an
        /// existing one. OnCreate sets it from the configured version.
        /// </summary>
        private bool bAtivarVinculo = false;
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            var mesa = this.Intent.GetStringExtra("mesa") ?? "null";
            var PNomeCliente = this.Intent.GetStringExtra("cliente") ?? "null";

            // The order is the shared Instance, not a new object, so every edit below goes to that
            // instance.
            venda = Vendas.VendaQmc.Instance;

            // The layout must be set before TecladoNumerico and CapturarID, because FindViewById
            // only finds views of the current content view.
            SetContentView(Resource.Layout.VendaPedidos);
            TecladoNumerico();

            CapturarID();

            virgula.Click += Virgula;
            cancelar.Click += CancelarPedido;
            limpar.Click += Limpar;
            qtdMenos.Click += QuantidadeMenos;
            qtdMais.Click += QuantidadeMais;
            pizza.Click += (s, e) =>
            {
                StartActivity(new Intent(this, typeof(Pizzas)));
            };
            enter.Click += Enter;
            bSearch.Click += PesquisarProduto;
            // Optionals and notes stay disabled until VerificaProduto finds a product for the
            // typed code.
            bAdicionar.Enabled = false;
            bObs.Enabled = false;

            // TextChanged also fires when code assigns Text, for example in Limpar and
            // OnActivityResult, so those paths also run the lookup and the total.
            produtoQuantidade.TextChanged += QuantidadeChanged;
            produtoCodigo.TextChanged += CodigoChanged;

            prompt.Text = "Informe o código do produto...\n";

            var toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);

            SupportActionBar.Title = "Mesa / Conta: " + venda.CodMesaConta;

            // Turns the link feature on when the first character of the version is 4 or more, or
            // the part after the last dot is 139 or more. For example, "3.2.139" gives build 139
            // and turns it on, while "3.2.100" leaves it off. The default "0" has no dot, so
            // subver is "0", build is 0 and major is 0, which leaves it off. Any parse failure
            // also turns it off.
            string ver = OperacoesString.GetConfig("SCHF", "VERSAOATUAL", "0");
            try
            {
                string subver = ver.Substring(ver.LastIndexOf(".") + 1, (ver.Length - (ver.LastIndexOf(".") + 1)));
                int build = Int32.Parse(subver);
                int major = Int32.Parse(ver.Substring(0, 1));

                if (major >= 4 || build >= 139)
                    bAtivarVinculo = true;
            }
            catch
            {
                bAtivarVinculo = false;
            }
        }
        
        /// <summary>
        /// Looks up the views and wires the handlers not set in OnCreate. `btnOpcionais` and
        /// `bAdicionar` both resolve Resource.Id.Adicionar, so the button that opens Adicionais is
        /// the same one VerificaProduto enables and disables.
        /// </summary>
        private void CapturarID()
        {
            virgula = FindViewById<Button>(Resource.Id.virgula);
            cancelar = FindViewById<Button>(Resource.Id.cancelar);
            enter = FindViewById<Button>(Resource.Id.enter);
            limpar = FindViewById<Button>(Resource.Id.limpar);
            qtdMenos = FindViewById<Button>(Resource.Id.qtdMenos);
            qtdMais = FindViewById<Button>(Resource.Id.qtdMais);
            pizza = FindViewById<Button>(Resource.Id.pizza);
            bObs = FindViewById<Button>(Resource.Id.Obs);
            bObs.Click += Observacao;
            enviar = FindViewById<Button>(Resource.Id.enviar);
            enviar.Click += EnviarAsync;
            Button btnOpcionais = FindViewById<Button>(Resource.Id.Adicionar);
            btnOpcionais.Click += Adicionais;
            Button btnConferir = FindViewById<Button>(Resource.Id.Conferir);
            btnConferir.Click += Conferir;
            bAdicionar = FindViewById<Button>(Resource.Id.Adicionar);
            bSearch = FindViewById<Button>(Resource.Id.produtoPesquisa);
            prompt = FindViewById<TextView>(Resource.Id.promptProduto);
            valorTotal = FindViewById<TextView>(Resource.Id.valorTotal);
            MesaConta = FindViewById<TextView>(Resource.Id.mesaConta);
            produtoCodigo = FindViewById<EditText>(Resource.Id.produtoCodigo);
            produtoQuantidade = FindViewById<EditText>(Resource.Id.produtoQuantidade);
        }
        /// <summary>
        /// All ten digit buttons share one handler, which uses the button's own text as the digit
        /// to type.
        /// </summary>
        private void TecladoNumerico()
        {
            FindViewById<Button>(Resource.Id.R0).Click += VendaPedidos_Click;
            FindViewById<Button>(Resource.Id.R1).Click += VendaPedidos_Click;
            FindViewById<Button>(Resource.Id.R2).Click += VendaPedidos_Click;
            FindViewById<Button>(Resource.Id.R3).Click += VendaPedidos_Click;
            FindViewById<Button>(Resource.Id.R4).Click += VendaPedidos_Click;
            FindViewById<Button>(Resource.Id.R5).Click += VendaPedidos_Click;
            FindViewById<Button>(Resource.Id.R6).Click += VendaPedidos_Click;
            FindViewById<Button>(Resource.Id.R7).Click += VendaPedidos_Click;
            FindViewById<Button>(Resource.Id.R8).Click += VendaPedidos_Click;
            FindViewById<Button>(Resource.Id.R9).Click += VendaPedidos_Click;

        }
        /// <summary>
        /// A comma goes only into the quantity, and only for a fractional product (`tpFracionado`
        /// other than "N"). It is accepted once per number. If the field still holds the default
        /// "1", the comma replaces it, so pressing comma then 5 gives ",5".
        /// </summary>
        private void Virgula(object sender, EventArgs e)
        {
            if (isFocusProduto || venda.Item.tpFracionado == "N")
                return;

            if (produtoQuantidade.Text.Contains(","))
                return;

            if (sampleQuantity == true)
            {
                produtoQuantidade.Text = (sender as Button).Text;
                sampleQuantity = false;
            }
            else
                produtoQuantidade.Text += (sender as Button).Text;
        }
        /// <summary>
        /// Shows one checkbox per optional of the current product and ticks those already in
        /// `venda.Item.ListaOpcionais`, matched by IdOpcional.
        /// </summary>
        private void Adicionais(object sender, EventArgs e)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetTitle("Escolha os adicionais");

            View v = LayoutInflater.Inflate(Resource.Layout.VendaCardapioOpcionais, null);

            builder.SetView(v);

            LinearLayout LL = v.FindViewById<LinearLayout>(Resource.Id.LL);

            List<Vendas.OpcionaisQmc> ListaOpcionais = CarregaOpcionais(venda.Item.idProduto);
            foreach (var op in ListaOpcionais)
            {
                CheckBox cb = new CheckBox(this);
                cb.SetTextSize(ComplexUnitType.Sp, 16);
                cb.Text = op.Nome + " \n" + op.ValorOpcional;

                foreach (var added in venda.Item.ListaOpcionais)
                    if (op.IdOpcional == added.IdOpcional)
                        cb.Checked = true;

                LL.AddView(cb);
            }

            // The list is rebuilt from the ticked boxes, so unticking removes an optional.
            // Checkbox i is taken to be ListaOpcionais[i], which holds only while LL contains
            // exactly these boxes in the order they were added.
            builder.SetPositiveButton("Confirmar", (senderAlert, args) =>
            {
                /*A lista sera limpa e todos os itens selecionados serao adicionados novamente*/
                venda.Item.ListaOpcionais.Clear();

                for (int i = 0; i < LL.ChildCount; i++)
                {
                    CheckBox child = (CheckBox)LL.GetChildAt(i);

                    if (child.Checked == true)
                        venda.Item.ListaOpcionais.Add(ListaOpcionais[i]);
                }

                Calcular();
            });
            builder.SetNegativeButton("Limpar", (senderAlert, args) => { });

            var alerta = builder.Show();

            // Adding Click to the shown dialog's button replaces its default listener. Pressing
            // Limpar therefore unticks every box but leaves the dialog open, and nothing changes
            // until Confirmar is pressed.
            var btnLimpar = alerta.GetButton((int)DialogButtonType.Negative);
            btnLimpar.Click += (s, w) =>
            {
                for (int i = 0; i < LL.ChildCount; i++)
                {
                    CheckBox child = (CheckBox)LL.GetChildAt(i);
                    child.Selected = false;
                    child.Checked = false;
                }
            };
        }
        /// <summary>
        /// Checks in order before sending: the order has no items, an item is still being typed
        /// (`idProduto` &gt; 0), or there is no network. Only when all three pass does it send.
        /// </summary>
        private async void EnviarAsync(object sender, EventArgs e)
        {
            try
            {
                if (!enviando)
                {
                    // The flag and the disabled button stay in place across the await, so the
                    // order cannot be sent twice at once.
                    enviando = true;

                    enviar.Enabled = false;

                    AlertDialog.Builder builder = new AlertDialog.Builder(this);
                    builder.SetPositiveButton("Ok", (senderAlert, args) => { });

                    if (venda.Itens.Count == 0)
                    {
                        Utils.CreateAlert(this, "", "Adicione um pedido para enviar.", "Ok", null, null, null, null, null, true).Show();
                    }
                    else if (venda.Item.idProduto > 0)
                    {
                        Utils.CreateAlert(this, "", "Finalize o pedido para enviar.", "Ok", null, null, null, null, null, true).Show();
                    }
                    else if (!Utils.Internet(this))
                    {
                        Utils.CreateAlert(this, "", "Por favor, conecte-se a uma rede antes de enviar pedidos", "Ok", null, null, null, null, null, true).Show();
                    }
                    else
                    {
                        bool Aberto = false;

                        if (Aberto == false)
                        {
                            BD.Sincronizacao Sinc = new BD.Sincronizacao();

                            AlertDialog.Builder builder1 = new AlertDialog.Builder(this);
                            builder1.SetTitle("Enviando");
                            builder1.SetMessage("Enviando pedido ao servidor...");
                            builder.SetPositiveButton("Cancela", (senderAlert, args) =>
                            {
                                Toast.MakeText(this, "Cancelado", ToastLength.Short).Show();
                                return;
                            });
                            builder1.SetCancelable(false);
                            // The progress dialog cannot be cancelled, so the user waits until the
                            // send returns or throws.
                            var alert = builder1.Show();

                            try
                            {
                                // Task.Run runs the send off the UI thread. The await resumes on
                                // the UI thread, so the dialogs below can be shown from there.
                                await Task.Run(async () => { await Sinc.Enviar(venda); });

                                alert.Cancel();

                                var alert2 = new AlertDialog.Builder(this);

                                // A sync error is reported first, then the already-checked-out
                                // (Conferido) case. Only when neither is set does it count as
                                // success.
                                if (Sinc.ErroSincronizacao)
                                {
                                    alert2.SetMessage("Erro ao enviar pedido.\n" + Sinc.Erro);
                                    alert2.SetPositiveButton("Ok", (senderAlert, args) => { });
                                    alert2.Show();
                                }
                                else if (Sinc.QmcConferido)
                                {
                                    alert2.SetMessage("Não é possível Vender itens para um(a) mesa/cartão que esteja Conferido(a).");
                                    alert2.SetPositiveButton("Ok", (senderAlert, args) => { });
                                    alert2.Show();
                                }
                                else
                                {
                                    alert2.SetTitle("Sucesso");
                                    alert2.SetMessage("Pedido enviado com sucesso!");
                                    alert2.SetCancelable(false);
                                    // The activity closes only when the success message is
                                    // acknowledged. After an error the user stays on this screen
                                    // with the order intact.
                                    alert2.SetPositiveButton("Ok", (senderAlert, args) =>
                                    {
                                        Finish();
                                    });
                                    alert2.Show();
                                }
                            }
                            catch (Exception)
                            {
                                alert.Cancel();

                                var alert2 = new AlertDialog.Builder(this);
                                alert2.SetMessage("Ocorreu um erro ao tentar enviar o pedido");
                                alert2.SetPositiveButton("Ok", (senderAlert, args) => { });
                                alert2.Show();
                            }
                        }
                    }
                    // Re-enables sending after every handled outcome, including the validation
                    // messages.
                    enviar.Enabled = true;
                    enviando = false;
                }
            }
            catch (Exception ex)
            {
                Utils.CreateAlert(this, "Erro", ex.Message + "\n" + ex.StackTrace, null, null, null, null, null, null, true).Show();
            }
        }
        /// <summary>
        /// Edits the note of the current item. The text is stored only on Ok, and Cancelar keeps
        /// the old note.
        /// </summary>
        private void Observacao(object sender, EventArgs e)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetTitle("Informe a observação do produto");
            View view = LayoutInflater.Inflate(Resource.Layout.ObservacaoAdicional, null);
            var input = view.FindViewById<EditText>(Resource.Id.Descricao);
            input.Text = venda.Item.obs ?? "";
            builder.SetView(view);
            builder.SetCancelable(false);
            builder.SetPositiveButton("Ok", (senderAlert, args) =>
            {
                venda.Item.obs = input.Text;
            });
            builder.SetNegativeButton("Cancelar", (senderAlert, args) =>
            {
            });
            // Create is used instead of Show so the window can be told to open the soft keyboard
            // before the dialog appears.
            var ad = builder.Create();
            ad.Window.SetSoftInputMode(SoftInput.StateVisible);
            ad.Show();
        }
        /// <summary>
        /// Two-step entry: the first press with a typed code moves the focus to quantity, and the
        /// next press asks to save the item. With no product found (`idProduto` 0), the code field
        /// and prompt are reset instead.
        /// </summary>
        private void Enter(object sender, EventArgs e)
        {
            enter.Enabled = false;
            if (!adicionar)
            {
                adicionar = true;
                if (venda.Item.idProduto == 0 || produtoCodigo.Equals(""))
                {
                    produtoCodigo.Text = "";
                    prompt.Text = "Informe o código do produto...\n";
                    isFocusProduto = true;
                    enter.Enabled = true;
                    adicionar = false;

                    return;
                }


                if (isFocusProduto)
                {
                    if (!produtoCodigo.Text.Equals(""))
                    {
                        isFocusProduto = !isFocusProduto;
                        prompt.Text = "Informe a quantidade...\n";
                    }
                }
                else
                {
                    // The link view is always inflated and its spinner filled, but it is placed in
                    // the dialog only when `bAtivarVinculo` is set.
                    var dialogView = LayoutInflater.Inflate(Resource.Layout.VinculoLayout, null);

                    AlertDialog alert;
                    using (var builder = new AlertDialog.Builder(this))
                    {
                        if (bAtivarVinculo)
                            builder.SetView(dialogView);

                        builder.SetTitle("Confirmação");
                        builder.SetMessage("Deseja salvar o pedido?");
                        builder.SetCancelable(false);
                        builder.SetPositiveButton("Sim", (senderAlert, args) =>
                        {
                            //Vinculo
                            try
                            {
                                // The id is taken from the selected spinner label, built below in
                                // the form "[id] name". Only a positive id links the new item to
                                // that existing item. Any failure while reading it is swallowed,
                                // so the item is still added without a link.
                                var idV = Int32.Parse(OperacoesString.GetCodigoString(dialogView.FindViewById<Spinner>(Resource.Id.itemSelector).SelectedItem.ToString()));
                                if (idV > 0)
                                {
                                    var itemVinculo = venda.GetItemByID(idV);
                                    venda.Item.SetVinculo(itemVinculo);
                                }
                            }
                            catch { }
                            // After AddItem, Limpar clears the code field. That runs
                            // CodigoChanged, so VerificaProduto("") starts a blank item and the
                            // total shows R$ 0,00.
                            venda.AddItem();

                            isFocusProduto = !isFocusProduto;
                            Limpar(null, null);

                            prompt.Text = "Produto adicionado!\nInforme o código do produto...";
                        });
                        builder.SetNegativeButton("Cancelar", (senderAlert, args) => { });

                        alert = builder.Create();
                    }

                    // The spinner is filled after the dialog is built but before it is shown. Its
                    // selection is read only when Sim is pressed.
                    List<string> spinnerArray = new List<string>();
                    spinnerArray.Add("[0] Sem Vínculo");

                    foreach (var item in venda.Itens)
                        spinnerArray.Add("[" + item.idItem.ToString() + "] " + item.Nome);

                    var adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleSpinnerItem, spinnerArray);
                    adapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);

                    dialogView.FindViewById<Spinner>(Resource.Id.itemSelector).Adapter = adapter;
                    alert.Show();
                }
                adicionar = false;
            }
            enter.Enabled = true;
        }
        /// <summary>
        /// Never lowers the quantity below 1: any value under 2 is left as is, so "3" becomes "2"
        /// but "1" stays "1". An empty field becomes "1".
        /// </summary>
        private void QuantidadeMenos(object sender, EventArgs e)
        {
            if (produtoQuantidade.Text.Equals(""))
            {
                produtoQuantidade.Text = "1";
                return;
            }

            if (Convert.ToDouble(produtoQuantidade.Text) < 2)
                return;

            produtoQuantidade.Text = (Convert.ToDouble(produtoQuantidade.Text) - 1).ToString();
        }
        /// <summary>
        /// Adds one to the quantity, so "2" becomes "3". An empty field becomes "1".
        /// </summary>
        private void QuantidadeMais(object sender, EventArgs e)
        {
            if (produtoQuantidade.Text.Equals(""))
            {
                produtoQuantidade.Text = "1";
                return;
            }
            
            produtoQuantidade.Text = (Convert.ToDouble(produtoQuantidade.Text) + 1).ToString();
        }
        /// <summary>
        /// Returns the screen to code entry. The two Text assignments fire the TextChanged
        /// handlers, which replace the current item with a blank one and reset the displayed total.
        /// </summary>
        private void Limpar(object sender, EventArgs e)
        {
            prompt.Text = "Informe o código do produto...\n";
            isFocusProduto = true;
            produtoCodigo.Text = "";
            produtoQuantidade.Text = "1";
            bAdicionar.Enabled = false;
            bObs.Enabled = false;
            sampleQuantity = true;
        }
        /// <summary>
        /// Asks before leaving. Sim only finishes the activity and does not itself clear `venda`.
        /// </summary>
        private void CancelarPedido(object sender, EventArgs e)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetTitle("Cancelar pedido");
            builder.SetMessage("Deseja cancelar o pedido?");
            builder.SetCancelable(false);
            builder.SetPositiveButton("Sim", (senderAlert, args) =>
            {
                Finish();
            });
            builder.SetNegativeButton("Não", (senderAlert, args) =>
            { });
            builder.Show();
        }
        /// <summary>
        /// Each digit typed into the code starts a new lookup: typing "12" looks up product 1, then
        /// product 12. Digits for the quantity follow the same replace-first rule as Virgula.
        /// </summary>
        private void VendaPedidos_Click(object sender, EventArgs e)
        {
            if (isFocusProduto)
            {
                produtoCodigo.Text += (sender as Button).Text;
            }
            else
            {
                if (sampleQuantity == true)
                {
                    produtoQuantidade.Text = (sender as Button).Text;
                    sampleQuantity = false;
                }
                else
                    produtoQuantidade.Text += (sender as Button).Text;
            }
        }
        /// <summary>
        /// Always replaces `venda.Item` with a new item but keeps its `idItem`. An item loaded from
        /// RevisarPedido therefore keeps its id when its code is looked up again. An empty code
        /// leaves the item blank with `idProduto` 0.
        /// </summary>
        private void VerificaProduto(string Codigo)
        {
            //Armazenar ID do item caso ele ja exista 
            int idkey = 0; ;
            if (venda.Item.idItem > 0)
                idkey = venda.Item.idItem;

            //Cria um novo item 
            venda.Item = new Vendas.ItensVendasQmc();
            venda.Item.idItem = idkey;
            
            bAdicionar.Enabled = false;
            bObs.Enabled = false;

            /*Se esta vazio retorna*/
            if (Codigo == "")
                return;

            // Only products not marked as optionals (`tpOpcional` "N") match. The join with the
            // product group supplies `tpFracionado` and `tipo`.
            var produto = from f in DB.Local.MyDB.Conn.Table<DB.Local.MyDB.Produtos>().AsEnumerable()
                          join g in DB.Local.MyDB.Conn.Table<DB.Local.MyDB.GrupoProdutos>().AsEnumerable() on f.idgrupoProduto equals g.idgrupoProduto
                          where (f.tpOpcional == "N" && f.idProduto == Convert.ToInt64(Codigo))
                          select new Vendas.ProdutoVenda
                          {
                              idProduto = f.idProduto,
                              nome = f.nome,
                              un = f.un,
                              tpFracionado = g.tpFracionado,
                              tipo = g.tipo,
                              cstICMS = f.cstICMS,
                              pICMS = f.pICMS,
                              custo = f.custo,
                              valAquisicao = f.valAquisicao,
                              valVenda = f.valVenda
                          };

            
            //Se existe pelo menos 1 elemento no produto
            foreach (var db in produto)
            {
                var possuiOpcional = from f in DB.Local.MyDB.Conn.Table<DB.Local.MyDB.ProdutosOpcionais>().AsEnumerable()
                                     where f.idProduto == Convert.ToInt64(Codigo)
                                     select f;

                //apaga lista de opcionais
                venda.Item.ListaOpcionais.Clear();

                //torna o botão de observação ativado
                bObs.Enabled = true;

                //se existe pelo menos 1 opcional do produto
                if (possuiOpcional.Count() > 0)
                {
                    //torna o botão adicionar ativado
                    bAdicionar.Enabled = true;
                }
                try
                {
                    // The stock id comes from configuration with default "1". A value that is not
                    // numeric also falls back to 1.
                    venda.Item.idEstoque = Convert.ToInt32(OperacoesString.GetConfig("vendas", "idEstoquePadraoVenda", "1"));
                }
                catch
                {
                    venda.Item.idEstoque = 1;
                }
                venda.Item.dtInclusao = DateTime.Now;
                venda.Item.idProduto = db.idProduto;
                venda.Item.Nome = db.nome;
                venda.Item.un = db.un;
                venda.Item.tipo = db.tipo;
                venda.Item.tpFracionado = db.tpFracionado;
                // Quantity starts at 1 here. Calcular later replaces it with the value in the
                // quantity field.
                venda.Item.Qtde = 1;
                venda.Item.custoUn = db.custo;
                venda.Item.ValUn = db.valVenda;
                venda.Item.pAcrescimo = 0;
                venda.Item.vAcrescimo = 0;
                venda.Item.vAquisicao = db.valAquisicao;
                venda.Item.pDesconto = 0;
                venda.Item.vDesconto = 0;
                venda.Item.vSubTotal = 0;
                venda.Item.vTotal = 0;
                venda.Item.cstICMS = db.cstICMS;
                venda.Item.pICMS = db.pICMS;
                venda.Item.obs = "";
                venda.Item.cancelado = "N";
            }
        }
        /// <summary>
        /// With Tamanho 0, returns every optional of the product priced at its own `valVenda`.
        /// Otherwise it returns only optionals with a ProdutosTamanho row for that size, priced at
        /// that row's `valor`. On error it shows a toast and returns an empty list.
        /// </summary>
        public List<Vendas.OpcionaisQmc> CarregaOpcionais(long Produto, int Tamanho = 0)
        {

            IEnumerable<Vendas.OpcionaisQmc> lista = null;

            try
            {
                //Se tamanho = 0 retorna os opcionais do produto sem filtrar por tamanho
                if (Tamanho == 0)
                {
                    lista = from f in DB.Local.MyDB.Conn.Table<DB.Local.MyDB.ProdutosOpcionais>().AsEnumerable()
                            join p in DB.Local.MyDB.Conn.Table<DB.Local.MyDB.Produtos>().AsEnumerable() on f.idOpcional equals p.idProduto
                            where (f.idProduto == Produto)
                            select new Vendas.OpcionaisQmc
                            {
                                IdOpcional = f.idOpcional,
                                Nome = p.nome,
                                Qtde = 1,
                                ValVenda = p.valVenda
                            };
                }
                else
                {
                    lista = from f in DB.Local.MyDB.Conn.Table<DB.Local.MyDB.ProdutosOpcionais>().AsEnumerable()
                            join p in DB.Local.MyDB.Conn.Table<DB.Local.MyDB.Produtos>().AsEnumerable() on f.idOpcional equals p.idProduto
                            join pt in DB.Local.MyDB.Conn.Table<DB.Local.MyDB.ProdutosTamanho>().AsEnumerable() on f.idOpcional equals pt.idProduto
                            where (pt.idTamanho == Tamanho && f.idProduto == Produto)
                            select new Vendas.OpcionaisQmc
                            {
                                IdOpcional = f.idOpcional,
                                Nome = p.nome,
                                Qtde = 1,
                                ValVenda = pt.valor
                            };
                }
                // ToList runs the deferred query inside the try, so database or join failures are
                // caught here and not later by the caller.
                lista = lista.ToList();


            }
            catch
            {
                Toast.MakeText(this, "Erro ao carregar vendas", ToastLength.Long).Show();
                lista = new List<Vendas.OpcionaisQmc>();
            }
            return lista.ToList();
        }
        /// <summary>
        /// Displays quantity × unit price plus each optional's price once, whatever the quantity.
        /// For example, Qtde 2 × 10.00 with optionals 1.50 and 2.00 shows 23.50. `vSubTotal` and
        /// `vTotal` keep only quantity × unit price, without the optionals.
        /// </summary>
        private void Calcular()
        {
            if (venda.Item.idProduto == 0)
            {
                valorTotal.Text = "R$ 0,00";
                return;
            }
            try
            {
                // A quantity that cannot be parsed counts as 0, so the total then shows only the
                // optionals.
                venda.Item.Qtde = Convert.ToDouble(produtoQuantidade.Text);
            }
            catch
            {
                venda.Item.Qtde = 0;
            }
            double opcionais = 0;

            venda.Item.vSubTotal = venda.Item.Qtde * venda.Item.ValUn;
            venda.Item.vTotal = venda.Item.vSubTotal;
            opcionais = venda.Item.vTotal;

            foreach (var item in venda.Item.ListaOpcionais)
            {
                opcionais += 1 * item.ValVenda;
            }

            valorTotal.Text = "R$ " + opcionais.ToString("0.00");
        }
        /// <summary>
        /// Runs on every change to the code. The search button shows the found product's name, or
        /// "Pesquisar" when nothing matches.
        /// </summary>
        private void CodigoChanged(object sender, Android.Text.TextChangedEventArgs e)
        {
            VerificaProduto(produtoCodigo.Text);
            if (venda.Item.idProduto > 0)
            {
                bSearch.Text = venda.Item.Nome;
            }
            else
            {
                bSearch.Text = "Pesquisar";
            }
            Calcular();
        }
        private void QuantidadeChanged(object sender, Android.Text.TextChangedEventArgs e)
        {
            Calcular();
        }
        /// <summary>
        /// Opens the review screen only when items exist. Its result comes back through
        /// OnActivityResult with RequestIDRevisar.
        /// </summary>
        private void Conferir(object sender, EventArgs e)
        {
            if (venda.Itens.Count == 0)
            {
                var alerta = new AlertDialog.Builder(this);
                alerta.SetMessage("Adicione itens antes de conferi-los");
                alerta.SetCancelable(false);
                alerta.SetPositiveButton("Ok", (s, w) => { return; });
                alerta.Show();
            }
            else
            {
                var RevisarIntent = new Intent(this, typeof(RevisarPedido));
                StartActivityForResult(RevisarIntent, RequestIDRevisar);
            }
        }
        private void PesquisarProduto(object sender, EventArgs e)
        {
            var CardapioIntent = new Intent(this, typeof(Cardapio));
            StartActivityForResult(CardapioIntent, RequestID);

        }
        /// <summary>
        /// From Cardapio, writes the chosen product id into the code field, which starts the
        /// lookup; a missing extra gives 1. From RevisarPedido, an itemId of 0 or more loads that
        /// item for editing, and -1 closes this screen.
        /// </summary>
        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Android.App.Result resultCode, Intent data)
        {
            if (requestCode == RequestID && resultCode == Result.Ok)
            {
                produtoCodigo.Text = data.GetIntExtra("produtoId", 1).ToString() ?? "";
            }
            else if (requestCode == RequestIDRevisar && resultCode == Result.Ok)
            {
                //Atualiza o codigo do produto com o id
                int itemId = data.GetIntExtra("itemId", -1);
                if (itemId > -1)
                {
                    // The code is set before SetItemByID because assigning it runs
                    // VerificaProduto, which replaces `venda.Item` with a new item. Both values
                    // are read from `Itens` before ExcluirItem is called.
                    produtoCodigo.Text = venda.Itens.Where(s => s.idItem == itemId).First().idProduto.ToString() ?? "";
                    //Atualiza a quantidade
                    produtoQuantidade.Text = venda.Itens.Where(s => s.idItem == itemId).First().Qtde.ToString() ?? "";
                    
                    venda.SetItemByID(itemId);
                    venda.ExcluirItem(itemId);

                    Calcular();
                }
                else
                {
                    Finish();
                }
            }
        }
        /// <summary>
        /// Replaces the default back action without calling the base method. Back leaves the screen
        /// only when Sim is chosen.
        /// </summary>
        public override void OnBackPressed()
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetTitle("Confirmação");
            builder.SetMessage("Deseja cancelar o pedido?");
            builder.SetCancelable(false);
            builder.SetPositiveButton("Sim", (senderAlert, args) =>
            {
                Finish();
            });
            builder.SetNegativeButton("Não", (senderAlert, args) =>
            { });
            builder.Show();
        }
    }
}
