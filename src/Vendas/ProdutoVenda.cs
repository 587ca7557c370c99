/*
 * Plain data holder for a product offered for sale: identity, name, unit, type, tax fields and
 * cost, purchase and sale prices.
 */
using System;
using SyraDor.DB;

namespace SyraDor.Vendas
{
    public class ProdutoVenda
    {
        public ProdutoVenda() { }
        public long idProduto { get; set; }
        public String nome { get; set; }
        public String un { get; set; }
        public String tpFracionado { get; set; }
        public String tipo { get; set; }
        public String cstICMS { get; set;}
        public Double pICMS { get; set; }
        public Double custo { get; set;}
        public Double valAquisicao { get; set;} 
        public Double valVenda { get; set; }
    }
}
