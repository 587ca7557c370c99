/*
 * Holds one option added to a sale item: id, name, integer quantity and unit price. SubTotal and
 * ValorOpcional derive from these fields and feed ItensVendasQmc.TotalGeral.
 */
using System;
using SyraDor.DB;

namespace SyraDor.Vendas
{
    public class OpcionaisQmc
    {
        private long _idOpcional;
        private string _nome;
        private int _qtde;
        private double _valVenda;

        public OpcionaisQmc()
        {
            _idOpcional = 0;
            _nome = "";
            _qtde = 0;
            _valVenda = 0;
        }

        public long IdOpcional
        {
            get { return _idOpcional; }
            set { _idOpcional = value; }
        }

        public string Nome
        {
            get { return _nome; }
            set { _nome = value; }
        }

        public int Qtde 
        {
            get { return _qtde; }
            set { _qtde = value; }
        }

        public double ValVenda 
        {
            get { return _valVenda; }
            set { _valVenda = value; }
        }

        public double SubTotal
        {
            // Example: quantity 3 at 2.50 gives 7.50; a zero quantity gives zero.
            get { return this.Qtde * ValVenda; }
        }

        public string ValorOpcional
        {
            // Shows two decimals with the current culture's decimal separator.
            get { return "R$ " + this.ValVenda.ToString("0.00"); }
        }
    }
}
