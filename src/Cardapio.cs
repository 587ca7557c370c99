/*
 * Shows a product list from the local database in a RecyclerView, filtered by a group spinner, a
 * typed search term and an optional size passed in the launching Intent. OnCreate reads the Intent
 * extras and fills the spinner, then loads the list once. The spinner selection and the search
 * dialog both call CarregaProdutos again, which rebuilds the adapter each time. The nested adapter
 * reads the static list view and mode flag that OnCreate sets. When the "cardapio" extra is false,
 * tapping a row returns its product id to the caller and closes the screen. A long press can show
 * the product's stored image.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Linq;
using SyraDor.DB.Local;
using SyraDor.Geral;
using static SyraDor.DB.Local.MyDB;
using AlertDialog = Android.Support.V7.App.AlertDialog;

namespace SyraDor
{
    [Activity(Label = "Cardapio", Theme = "@style/MyThemeDarkNoActionBar", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class Cardapio : Android.Support.V7.App.AppCompatActivity
    {
        /// <summary>
        /// One row of the list, built in CarregaProdutos from a product joined with its group, and
        /// with its size when one is given.
        /// </summary>
        public class Dados
        {
            public long idProduto { get; set; }
            public string Nome { get; set; }
            /// <summary>
            /// Copied from the group's tpFracionado, so every product in a group shows the same
            /// value.
            /// </summary>
            public string Fracionado { get; set; }
            /// <summary>
            /// Either the product's valVenda or, for a size, slice count times the per-size price.
            /// </summary>
            public double Valor { get; set; }
        }

        /// <summary>
        /// Binds Dados rows to Cardapio_Card views and wires the tap and long-press handlers for
        /// each row.
        /// </summary>
        public class RecyclerAdapter : RecyclerView.Adapter
        {
            public class ViewHolder : RecyclerView.ViewHolder
            {
                public TextView Preco { get; set; }
                public TextView Titulo { get; set; }
                public TextView Frac { get; set; }
                public LinearLayout Background { get; set; }

                public ViewHolder(View v, TextView titulo, TextView preco, TextView frac, LinearLayout background) : base(v)
                {
                    Titulo = titulo;
                    Background = background;
                    Preco = preco;
                    Frac = frac;
                }
            }

            List<Dados> items;
            Activity cont;
            
            public override int ItemCount
            {
                get
                {
                    return items.Count;
                }
            }

            public RecyclerAdapter(List<Dados> dados, Activity activity)
            {
                items = dados;
                cont = activity;
            }

            /// <summary>
            /// Writes the text fields for the row at position, for example "12 - Name" and "R$:
            /// 44.00". Stripes follow the position: position 0 is dark gray, 1 is gray, 2 is dark
            /// gray, and so on.
            /// </summary>
            public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
            {
                ViewHolder viewHolder = holder as ViewHolder;
                viewHolder.Titulo.Text = items[position].idProduto.ToString() + " - "+items[position].Nome;
                // The "0.00" format always gives two decimals; the decimal separator follows the
                // current culture.
                viewHolder.Preco.Text = "R$: " + items[position].Valor.ToString("0.00");
                viewHolder.Frac.Text = "Fracionavel: " + items[position].Fracionado;

                if (position % 2 == 0)
                    viewHolder.Background.SetBackgroundColor(Color.DarkGray);
                else
                    viewHolder.Background.SetBackgroundColor(Color.Gray);
            }

            /// <summary>
            /// The handlers attached here outlive any single binding, because views get recycled.
            /// So they look up the row's current position at event time instead of capturing it.
            /// </summary>
            public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
            {
                View item = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.Cardapio_Card, parent, false);
                TextView titulo = item.FindViewById<TextView>(Resource.Id.txtCardapioNome);
                TextView preco = item.FindViewById<TextView>(Resource.Id.txtCardapioValor);
                TextView Frac = item.FindViewById<TextView>(Resource.Id.txtCardapioFrac);
                LinearLayout background = item.FindViewById<LinearLayout>(Resource.Id.cardapioPanel);

                background.Click += delegate
                {
                    // Only in picking mode (the "cardapio" extra is false or absent) does a tap
                    // return a result; in menu mode taps do nothing.
                    if (!bCardapio)
                    {
                        int position = mRecyclerView.GetChildAdapterPosition(item);

                        Intent response = new Intent();
                        // The long id is cast to int for the extra, so the caller must read
                        // "produtoId" as an int.
                        response.PutExtra("produtoId", (int)items[position].idProduto);

                        cont.SetResult(Result.Ok, response);
                        cont.Finish();
                    }
                };

                // Asks for confirmation, then looks up images whose idProduto matches the pressed
                // row. It shows a message when there are none, otherwise the first match.
                background.LongClick += delegate {
                    Utils.CreateAlert(cont, "", "Deseja visualizar a imagem?", "Sim", (object senderAlert, DialogClickEventArgs args) => 
                    {
                        int position = mRecyclerView.GetChildAdapterPosition(item);
                        // AsEnumerable makes the Where run in memory over every image row.
                        IEnumerable<ProdutosImagem> imagens = DB.Local.MyDB.Conn.Table<ProdutosImagem>().AsEnumerable().Where(s => s.idProduto == items[position].idProduto);

                        if(imagens.Count() == 0)
                            Utils.CreateAlert(cont, "", "Este produto nao possui imagem",null, null, null, null, null, null, true).Show();
                        else
                        {
                            ProdutosImagem img = imagens.First();
                            AlertDialog Dialog = Utils.CreateAlert(cont, "", null, null, null, null, null, null, null, true);

                            View viewInflated = cont.LayoutInflater.Inflate(Resource.Layout.LayoutImagemCardapio, null);
                            ImageView img1 = viewInflated.FindViewById<ImageView>(Resource.Id.imageViewCardapio);

                            // The stored base64 text is turned into a bitmap by
                            // OperacoesString.MostrarImagem before display.
                            img1.SetImageBitmap(OperacoesString.MostrarImagem(img.base64));

                            Dialog.SetView(viewInflated);
                            Dialog.Show();
                        }
                    }, "Nao", null, null, null, true).Show();
                };

                ViewHolder vh = new ViewHolder(item, titulo, preco, Frac, background);
                return vh;
            }
        }

        /// <summary>
        /// All group rows loaded in OnCreate; used to fill the spinner and to map a selected
        /// description back to its id.
        /// </summary>
        List<GrupoProdutos> grupos;
        /// <summary>
        /// Static so the nested adapter's click handlers can reach it; each new Cardapio instance
        /// overwrites it in OnCreate.
        /// </summary>
        static RecyclerView mRecyclerView;
        Spinner spinnerGrupos;
        /// <summary>
        /// Size id from the "tamanho" extra; 0 means no size filter.
        /// </summary>
        int idTamanho;
        /// <summary>
        /// Static for the same reason as mRecyclerView; true means the list is shown as a menu
        /// only.
        /// </summary>
        static bool bCardapio;
        /// <summary>
        /// Last search term, kept in upper case so spinner changes reapply it.
        /// </summary>
        string sPesquisa = "";

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.Cardapio_Layout);

            bCardapio = Intent.GetBooleanExtra("cardapio", false);
            idTamanho = Intent.GetIntExtra("tamanho", 0);
            grupos = MyDB.Conn.Table<GrupoProdutos>().ToList();

            spinnerGrupos = FindViewById<Spinner>(Resource.Id.cardapioGrupoSpinner);

            FindViewById<ImageButton>(Resource.Id.cardapioSearch).Click += Search;

            mRecyclerView = FindViewById<RecyclerView>(Resource.Id.cardapioList);
            LinearLayoutManager Manager = new LinearLayoutManager(this);
            mRecyclerView.SetLayoutManager(Manager);

            // Group names are sorted alphabetically and "Tudo" is put first, so spinner index 0
            // always means all groups.
            List<string> nomesGrupos = grupos.Select(y => y.descricao).OrderBy(y => y).ToList();
            nomesGrupos.Insert(0, "Tudo");
            string[] arrayGrupos = nomesGrupos.ToArray();
            var adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleSpinnerItem, arrayGrupos);
            adapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
            spinnerGrupos.Adapter = adapter;

            spinnerGrupos.ItemSelected += CardapioSearch;

            CarregaProdutos( 0, sPesquisa, idTamanho);
        }

        /// <summary>
        /// Rebuilds the list. Grupo 0 means any group, Tamanho 0 means no size, and an empty Filtro
        /// matches every name, since Contains("") is true. Name matching is case-insensitive
        /// because both sides are upper-cased. Only products with tpOpcional "N" appear. The final
        /// inner join with GrupoProdutos drops products whose group id has no group row; ordering
        /// by idProduto comes before that join, and Enumerable.Join keeps the outer order.
        /// </summary>
        void CarregaProdutos(int Grupo=0, string Filtro="", int Tamanho=0)
        {
            IEnumerable<Dados> mitems;

            if (Tamanho == 0)
            {
                if (Grupo == 0)
                {
                    // No size: price is the product's own valVenda.
                    mitems = MyDB.Conn.Table<Produtos>().AsEnumerable().Where(f => f.tpOpcional == "N" && f.nome.ToUpper().Contains(Filtro.ToUpper())).OrderBy(f => f.idProduto)
                        .Join(MyDB.Conn.Table<GrupoProdutos>().AsEnumerable(), f => f.idgrupoProduto, g => g.idgrupoProduto, (f, g) => new Dados
                        {
                            idProduto = f.idProduto,
                            Nome = f.nome,
                            Valor = f.valVenda,
                            Fracionado = g.tpFracionado
                        });
                }
                else
                {
                    mitems = MyDB.Conn.Table<Produtos>().AsEnumerable().Where(f => f.tpOpcional == "N" && f.idgrupoProduto == Grupo && f.nome.ToUpper().Contains(Filtro.ToUpper())).OrderBy(f => f.idProduto)
                                .Join(MyDB.Conn.Table<GrupoProdutos>().AsEnumerable(), f => f.idgrupoProduto, g => g.idgrupoProduto, (f, g) => new Dados
                                {
                                    idProduto = f.idProduto,
                                    Nome = f.nome,
                                    Valor = f.valVenda,
                                    Fracionado = g.tpFracionado
                                });
                }
            }
            else
            {
                if (Grupo == 0)
                {
                    // With a size, a product appears once for each ProdutosTamanho row linking it
                    // to that size. The price is qtdeFatias times that row's valor; for example, 8
                    // slices at 5.50 gives 44.00.
                    mitems = MyDB.Conn.Table<Produtos>().AsEnumerable()
                        .Join(MyDB.Conn.Table<ProdutosTamanho>().AsEnumerable(), f => f.idProduto, pt => pt.idProduto, (f, pt) => new { f, pt })
                        .Join(MyDB.Conn.Table<Tamanho>().AsEnumerable(), e => e.pt.idTamanho, t => t.idTamanho, (e, t) => new { e, t })
                        .Where(f => f.t.idTamanho == Tamanho && f.e.f.tpOpcional == "N" && f.e.f.nome.ToUpper().Contains(Filtro.ToUpper()))
                        .OrderBy(f => f.e.f.idProduto).Join(MyDB.Conn.Table<GrupoProdutos>().AsEnumerable(), f => f.e.f.idgrupoProduto, g => g.idgrupoProduto, (f, g) => new Dados
                        {
                            idProduto = f.e.f.idProduto,
                            Nome = f.e.f.nome,
                            Valor = (f.t.qtdeFatias) * f.e.pt.valor,
                            Fracionado = g.tpFracionado
                        });
                }
                else
                {
                    mitems = MyDB.Conn.Table<Produtos>().AsEnumerable()
                        .Join(MyDB.Conn.Table<ProdutosTamanho>().AsEnumerable(), f => f.idProduto, pt => pt.idProduto, (f, pt) => new { f, pt })
                        .Join(MyDB.Conn.Table<Tamanho>().AsEnumerable(), e => e.pt.idTamanho, t => t.idTamanho, (e, t) => new { e, t })
                        .Where(f => f.t.idTamanho == Tamanho && f.e.f.tpOpcional == "N" && f.e.f.idgrupoProduto == Grupo && f.e.f.nome.ToUpper().Contains(Filtro.ToUpper()))
                        .OrderBy(f => f.e.f.idProduto).Join(MyDB.Conn.Table<GrupoProdutos>().AsEnumerable(), f => f.e.f.idgrupoProduto, g => g.idgrupoProduto, (f, g) => new Dados
                        {
                            idProduto = f.e.f.idProduto,
                            Nome = f.e.f.nome,
                            Valor = (f.t.qtdeFatias) * f.e.pt.valor,
                            Fracionado = g.tpFracionado

                        });
                }
            }

            // A new adapter replaces the old one, so the list always reflects the latest filters
            // and restarts at the top.
            RecyclerAdapter adapter = new RecyclerAdapter(mitems.ToList(), this);
            mRecyclerView.SetAdapter(adapter);
        }

        /// <summary>
        /// Opens a dialog for a search term and reloads the list with the current group and size
        /// when "Pesquisar" is pressed.
        /// </summary>
        void Search(object sender, EventArgs e)
        {
            int groupId;

            AlertDialog.Builder Dialog = new AlertDialog.Builder(this);
            // The group id is resolved when the dialog opens, not when it is confirmed. It uses
            // the first group whose description equals the spinner text.
            string selectedGroup = spinnerGrupos.SelectedItem.ToString();
            if (!selectedGroup.Equals("Tudo"))
                groupId = grupos.Where(s => s.descricao.Equals(selectedGroup)).Select(y => y.idgrupoProduto).First();
            else
                groupId = 0;
            
            View viewInflated = LayoutInflater.Inflate(Resource.Layout.Layout_Search, null);
            EditText search = viewInflated.FindViewById<EditText>(Resource.Id.CarrinhoProdutosSearchText);
            Dialog.SetView(viewInflated);
            Dialog.SetTitle("Insira o termo de pesquisa");
            Dialog.SetPositiveButton("Pesquisar", (o, p) =>
            {
                sPesquisa = search.Text.ToUpper();
                CarregaProdutos(groupId, sPesquisa, idTamanho);
            });

            var dialog = Dialog.Create();
            // Shows the soft keyboard right away so the user can type in the search field.
            dialog.Window.SetSoftInputMode(SoftInput.StateVisible);
            dialog.Show();
        } 

        /// <summary>
        /// Runs on each spinner selection and reloads the list with the chosen group, keeping the
        /// last search term and the size.
        /// </summary>
        void CardapioSearch(object sender, EventArgs e)
        {
            string selectedGroup = spinnerGrupos.SelectedItem.ToString();

            if (selectedGroup.Equals("Tudo"))
            {
                CarregaProdutos(0, sPesquisa, idTamanho);
                return;
            }

            // Group descriptions are matched by text, so if two groups share a name, the first one
            // in grupos is used.
            int groupId = grupos.Where(s => s.descricao.Equals(selectedGroup)).Select(y => y.idgrupoProduto).First();
            CarregaProdutos(groupId, sPesquisa, idTamanho);
        }


    }
}
