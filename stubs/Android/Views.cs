// Stand-in for the Android device and for Xamarin's Mono.Android and Android.Support.V7 libraries:
// views, widgets, layouts read from the app's .axml files, toasts and the small graphics helpers. Not Xamarin's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Util;
using Android.Widget;

namespace Android.Views
{
    /// <summary>
    /// Imitates Android views and widgets so the app can run without a device: layouts are built
    /// from the .axml files beside the app assembly, ids and layout names come from
    /// Dispositivo.Atual, clicks are raised through internal methods, and toasts are collected in a
    /// list instead of being shown.
    /// </summary>
    public enum SoftInput { StateVisible = 4, StateAlwaysVisible = 5 }

    public class Window
    {
        public void SetSoftInputMode(SoftInput mode) { }
    }

    public class View
    {
        public View(Context context) => Context = context;

        public Context Context { get; }
        public int Id { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Selected { get; set; }

        public event EventHandler Click;
        public event EventHandler<LongClickEventArgs> LongClick;

        public class LongClickEventArgs : EventArgs { }

        internal bool TemClick => Click != null;
        internal virtual void Clicar() => Click?.Invoke(this, EventArgs.Empty);
        internal void ClicarLongo() => LongClick?.Invoke(this, new LongClickEventArgs());

        /// <summary>
        /// Empty body, so no color is stored, unlike Android, which sets the view's background.
        /// </summary>
        public void SetBackgroundColor(Color color) { }

        // A própria view e as de dentro, na ordem da tela
        internal virtual IEnumerable<View> Todas() { yield return this; }

        public T FindViewById<T>(int id) where T : View => Todas().FirstOrDefault(v => v.Id == id) as T;
    }

    public class ViewGroup : View
    {
        internal readonly List<View> Filhos = new List<View>();

        public ViewGroup(Context context) : base(context) { }

        public int ChildCount => Filhos.Count;
        public View GetChildAt(int index) => Filhos[index];
        public void AddView(View child) => Filhos.Add(child);
        public void RemoveAllViews() => Filhos.Clear();

        internal override IEnumerable<View> Todas() => Filhos.SelectMany(f => f.Todas()).Prepend(this);
    }

    public class LayoutInflater
    {
        static readonly XNamespace android = "http://schemas.android.com/apk/res/android";
        readonly Context contexto;

        internal LayoutInflater(Context context) => contexto = context;

        public static LayoutInflater From(Context context) => new LayoutInflater(context);

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        // Lê Resources/layout/<nome>.axml ao lado do assembly do app e cria as views pelo nome do elemento
        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var arquivo = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Dispositivo.Atual.App.Location),
                "Resources", "layout", Dispositivo.Atual.NomeLayout(resource) + ".axml");
            var view = Criar(XDocument.Load(arquivo).Root);
            // With attachToRoot true this still returns the inflated view, unlike Android, which
            // returns root in that case.
            if (attachToRoot)
                root.AddView(view);
            return view;
        }

        View Criar(XElement elemento)
        {
            // Any other element becomes a plain ViewGroup, where Android's inflater throws for a
            // class it cannot find; all attributes other than id and text are ignored.
            View view = elemento.Name.LocalName switch
            {
                "Button" => new Button(contexto),
                "EditText" => new EditText(contexto),
                "TextView" => new TextView(contexto),
                "CheckBox" => new CheckBox(contexto),
                "Spinner" => new Spinner(contexto),
                "ImageView" => new ImageView(contexto),
                "ImageButton" => new ImageButton(contexto),
                "LinearLayout" => new LinearLayout(contexto),
                "android.support.v7.widget.Toolbar" => new Android.Support.V7.Widget.Toolbar(contexto),
                "android.support.v7.widget.RecyclerView" => new Android.Support.V7.Widget.RecyclerView(contexto),
                _ => new ViewGroup(contexto)
            };
            var id = (string)elemento.Attribute(android + "id");
            if (id != null)
                view.Id = Dispositivo.Atual.IdPorNome(id.Substring(id.IndexOf('/') + 1));
            if (view is TextView texto)
                texto.Text = (string)elemento.Attribute(android + "text") ?? "";
            if (view is ViewGroup grupo)
                foreach (var filho in elemento.Elements())
                    grupo.AddView(Criar(filho));
            return view;
        }
    }
}

namespace Android.Text
{
    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string text) => Text = text;
        public string Text { get; }
    }
}

namespace Android.Widget
{
    using Android.Views;

    public class TextView : View
    {
        string texto = "";

        public TextView(Context context) : base(context) { }

        public event EventHandler<TextChangedEventArgs> TextChanged;

        public string Text
        {
            get => texto;
            set
            {
                texto = value ?? "";
                TextChanged?.Invoke(this, new TextChangedEventArgs(texto));
            }
        }

        public void SetTextSize(ComplexUnitType unit, float size) { }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
    }

    public class CheckBox : Button
    {
        public CheckBox(Context context) : base(context) { }

        public bool Checked { get; set; }

        internal override void Clicar()
        {
            Checked = !Checked;
            base.Clicar();
        }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }

        internal Bitmap Imagem;
        public void SetImageBitmap(Bitmap bm) => Imagem = bm;
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context) { }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
    }

    public interface ISpinnerAdapter
    {
        int Count { get; }
        object GetItem(int position);
    }

    public class ArrayAdapter<T> : ISpinnerAdapter
    {
        readonly IList<T> itens;

        public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects) => itens = objects;

        public int Count => itens.Count;
        public object GetItem(int position) => itens[position];
        public void SetDropDownViewResource(int resource) { }
    }

    public class AdapterView
    {
        public class ItemSelectedEventArgs : EventArgs
        {
            public ItemSelectedEventArgs(int position) => Position = position;
            public int Position { get; }
        }
    }

    public class Spinner : View
    {
        ISpinnerAdapter adaptador;

        public Spinner(Context context) : base(context) { }

        public event EventHandler<AdapterView.ItemSelectedEventArgs> ItemSelected;

        public ISpinnerAdapter Adapter
        {
            get => adaptador;
            set
            {
                adaptador = value;
                SelectedItemPosition = 0;
            }
        }

        public int SelectedItemPosition { get; private set; }
        public object SelectedItem => adaptador != null && SelectedItemPosition < adaptador.Count ? adaptador.GetItem(SelectedItemPosition) : null;

        public void SetSelection(int position)
        {
            SelectedItemPosition = position;
            ItemSelected?.Invoke(this, new AdapterView.ItemSelectedEventArgs(position));
        }
    }

    public enum ToastLength { Short = 0, Long = 1 }

    public class Toast
    {
        string texto;

        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast { texto = text };

        /// <summary>
        /// Only adds the text to the device's list, so nothing is displayed and the duration is
        /// ignored.
        /// </summary>
        public void Show() => Dispositivo.Atual.Toasts.Add(texto);
    }
}

namespace Android.Support.V7.Widget
{
    using Android.Views;

    public class Toolbar : ViewGroup
    {
        public Toolbar(Context context) : base(context) { }
    }

    public class LinearLayoutManager : RecyclerView.LayoutManager
    {
        public LinearLayoutManager(Context context) { }
    }

    public class RecyclerView : ViewGroup
    {
        public RecyclerView(Context context) : base(context) { }

        public abstract class LayoutManager { }

        public abstract class ViewHolder
        {
            protected ViewHolder(View itemView) => ItemView = itemView;
            public View ItemView { get; }
        }

        public abstract class Adapter
        {
            public abstract int ItemCount { get; }
            public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);
            public abstract void OnBindViewHolder(ViewHolder holder, int position);
        }

        public void SetLayoutManager(LayoutManager layout) { }

        // Cria e liga um holder por posição; as views deles ficam como filhas da lista
        public void SetAdapter(Adapter adapter)
        {
            RemoveAllViews();
            // Every position gets a holder at once, while Android creates and binds only the ones
            // needed to fill the screen, after layout.
            for (int i = 0; i < adapter.ItemCount; i++)
            {
                var holder = adapter.OnCreateViewHolder(this, 0);
                adapter.OnBindViewHolder(holder, i);
                AddView(holder.ItemView);
            }
        }

        public int GetChildAdapterPosition(View child) => Filhos.IndexOf(child);
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public int Argb;

        public static Color Gray => new Color { Argb = unchecked((int)0xFF888888) };
        public static Color DarkGray => new Color { Argb = unchecked((int)0xFF444444) };
    }

    public class Bitmap
    {
        public int Width { get; internal set; }
        public int Height { get; internal set; }
    }

    public static class BitmapFactory
    {
        // Lê largura e altura do cabeçalho de um PNG; outros dados não decodificam (null), como no aparelho
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            // Only a PNG header gives a Bitmap, and its pixels are never decoded; Android also
            // decodes other formats such as JPEG.
            if (length < 24 || data[offset + 1] != 'P' || data[offset + 2] != 'N' || data[offset + 3] != 'G')
                return null;
            int Ler(int p) => data[offset + p] << 24 | data[offset + p + 1] << 16 | data[offset + p + 2] << 8 | data[offset + p + 3];
            return new Bitmap { Width = Ler(16), Height = Ler(20) };
        }
    }
}

namespace Android.Util
{
    public enum ComplexUnitType { Px = 0, Dip = 1, Sp = 2 }

    public enum Base64Flags { Default = 0 }

    public static class Base64
    {
        public static byte[] Decode(string str, Base64Flags flags) => Convert.FromBase64String(str);
    }
}

namespace Android
{
    public static class Resource
    {
        public static class Layout
        {
            public const int SimpleSpinnerItem = 17367048;
            public const int SimpleSpinnerDropDownItem = 17367049;
        }
    }
}
