/*
 * Models one sale item with its options, its flavors and links to other items. Flavors reuse this
 * same type, so a flavor carries its own options. Links are kept two-way: SetVinculo adds the pair
 * on both sides and RemVinculo removes this item from each partner before clearing its own list.
 * TotalGeral adds option subtotals to vTotal, choosing between the item's own options and its
 * flavors' options.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SyraDor.DB;

namespace SyraDor.Vendas
{
    public class ItensVendasQmc
    {
        public ItensVendasQmc()
        {
            idVenda = 0;
            idItem = 0;
            idProduto = 0;
            Qtde = 0;
            custoUn = 0;
            ValUn = 0;
            vDesconto = 0;
            vTotal = 0;
            dtInclusao = System.DateTime.Now;
            Nome = "";
            un = "";
            vAcrescimo = 0;
            vAquisicao = 0;
            cstICMS = "";
            pICMS = 0;
            tpFracionado = "N";
            // Defaults are tipo "P" and tpFracionado "N", and the inclusion time is taken when the
            // object is created.
            tipo = "P";
            idEstoque = 0;
            obs = "";
            cancelado = "";
            pAcrescimo = 0;
            pDesconto = 0;
            vSubTotal = 0;
            
            ListaOpcionais = new List<OpcionaisQmc>();
            ListaSabores = new List<ItensVendasQmc>();

            Vinculos = new List<ItensVendasQmc>();
        }

        public long idVenda { get; set; }
        public int idItem { get; set; }
        public long idProduto { get; set; }
        public double Qtde { get; set; }
        public double custoUn { get; set; }
        public double ValUn { get; set; }///////valor sem taxas e opcionais
        public double vDesconto { get; set; }
        public double vTotal { get; set; }
        public DateTime dtInclusao { get; set; }
        public string Nome { get; set; }
        public string un { get; set; }
        public double vAcrescimo { get; set; }
        public double vAquisicao { get; set; }
        public string cstICMS { get; set; }
        public double pICMS { get; set; }
        public string tipo { get; set; }
        public string tpFracionado { get; set; }
        public int idEstoque { get; set; }
        public string obs { get; set; }
        public string cancelado { get; set; }
        public double pAcrescimo { get; set; }
        public double pDesconto { get; set; }
        public double vSubTotal { get; set; }

        public List<OpcionaisQmc> ListaOpcionais { get; set; }
        public List<ItensVendasQmc> ListaSabores { get; set; }

        public List<ItensVendasQmc> Vinculos { get; set; }

        public void SetVinculo(ItensVendasQmc Vinculo)
        {
            if (Vinculo != null)
            {
                // Only this item's list is checked for a duplicate; when absent, the link is added
                // on both sides.
                if (!(Vinculos.Contains(Vinculo)))
                {    
                    Vinculos.Add(Vinculo);
                    Vinculo.Vinculos.Add(this);
                }
            }
        }

        public void RemVinculo()
        {
            if (Vinculos.Count > 0)
            {
                foreach (var item in Vinculos)
                {
                    // Each partner drops its back-reference first, so no partner keeps pointing
                    // here after this list is cleared.
                    if (item.Vinculos.Contains(this))
                    {
                        item.Vinculos.Remove(this);
                    }
                }
                Vinculos.Clear();
            }
        }

        public string GetNomeVinculo()
        {
            if(Vinculos.Count > 0)
            {
                return Vinculos[0].Nome;
            }
            return "";
        }

        public string GetIdVinculoBD()
        {
            if (Vinculos.Count > 0)
            {
                // Produces a name for SQL text from the first linked item's idItem, such as
                // "@UltimoItem3". With no link it gives the two-quote empty SQL string literal.
                return "@UltimoItem"+Vinculos[0].idItem.ToString();
            }
            return "''";
        }

        public double TotalGeral
        {
            get
            {
                double tot = 0;

                // With flavors present, the item's own options are left out and only the flavors'
                // options count. The flavors' own vTotal is not added.
                if (this.ListaSabores.Count == 0)
                {
                    foreach (OpcionaisQmc Opcional in this.ListaOpcionais)
                    {
                        tot += Opcional.SubTotal;
                    }
                }
                else
                {
                    foreach (ItensVendasQmc prod in this.ListaSabores)
                    {
                        foreach (OpcionaisQmc Opcional in prod.ListaOpcionais)
                        {
                            tot += Opcional.SubTotal;
                        }
                    }
                }

                // Example: vTotal 30 with options 2 × 1.50 and 1 × 4.00 gives 30 + 3 + 4 = 37.
                return this.vTotal + tot;
            }
        }

    }
}
