/*
 * Holds the data for one kitchen print job: a numeric manufacturer code, the printer name, its IP
 * and the text buffer to print. The constructor sets every field to zero, an empty string or an
 * empty builder, so none start null.
 */
using System.Text;
using SyraDor.DB;

namespace SyraDor.Vendas
{
    public class ImpCozinha
    {
        private int _fabricante;
        private string _impressora;
        private string _ip;
        private StringBuilder _conteudo;

        public ImpCozinha()
        {
            _fabricante = 0;
            _impressora = "";
            _ip = "";
            _conteudo = new StringBuilder("");
        }

        public int Fabricante
        {
            get { return _fabricante; }
            set { _fabricante = value; }
        }

        public string Impressora
        {
            get { return _impressora; }
            set { _impressora = value; }
        }

        public string Ip
        {
            get { return _ip; }
            set { _ip = value; }
        }

        public StringBuilder Conteudo
        {
            get { return _conteudo; }
            set { _conteudo = value; }
        }
        
    }
}
