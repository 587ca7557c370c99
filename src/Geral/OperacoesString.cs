/*
 * Collects static helpers for version text, a daily numeric code, value formatting for SQL text,
 * configuration lookup and storage, image decoding and coordinate parsing. GetConfig and SetConfig
 * share one rule: group and key are upper-cased before every comparison and on insert, so rows
 * written by SetConfig are the ones GetConfig finds. SetConfig also upper-cases the value, so a
 * value stored through it comes back upper-case. Coordenadas depends on Coordenada, whose zero
 * defaults double as the "no position" marker.
 */
using System;
using SyraDor.DB.Local;
using System.Linq;
using Android.Graphics;
using Android.Util;
using System.Reflection;
using static SyraDor.BD.UClasseDTO;
using System.Collections.Generic;

namespace SyraDor.Geral
{
    class OperacoesString
    {
        public static string GetVersionNumber()
        {
            // Reads the text after '=' in the second comma-separated part of the assembly's full
            // name, which is the Version component.
            Assembly assembly = Assembly.GetExecutingAssembly();
            string[] parts = assembly.FullName.Split(',');
            return parts[1].Split('=')[1];
        }

        public class Coordenada
        {
            public double Latitude { get; set; }
            public double Longitude { get; set; }
            public bool Valida
            {
                get
                {
                    // A zero in either coordinate counts as unset, so the default object built on
                    // parse failure is never valid.
                    return (this.Latitude != 0 && this.Longitude != 0);
                }
            }
        }

        public static int SenhaDia()
        {
            //Formata data de hoje
            int DiaHoje = Convert.ToInt32(DateTime.Today.ToString("dd"));
            // In .NET format strings "dddd" is the full weekday name, so this gives year, month,
            // weekday name, month, year, and the text depends on the current culture.
            string DataHoje = DateTime.Today.ToString("yyyyMMddddMMyyyy");

            //Faz Operações na Data
            DataHoje = Validadores.ME(DataHoje, DiaHoje, 3);

            //Retorna Soma ascior da string
            return Validadores.StrToSumAsc(DataHoje);
        }

        public static string DataMySQL(DateTime Data)
        {
            return Data.ToString("yyyy-MM-dd");
        }

        public static string HoraMySQL(DateTime Data)
        {
            return Data.ToString("HH:mm");
        }

        public static string ValorMySQL(double Valor)
        {
            // The fixed four-decimal format has no group separator, so the only comma possible is
            // the decimal one. Under a comma culture 3.5 becomes "3,5000" and then "3.5000".
            return Valor.ToString("0.0000").Replace(",", ".");
        }

        public static string GetCodigoString(string stg)
        {
            // If there is no '[', pos1 is -1 and the text from the start up to ']' is returned.
            // Without a ']' after '[', the result is empty.
            int pos1 = stg.IndexOf('[');
            int pos2 = stg.IndexOf(']');
            if (pos2 > 0 && pos2 > pos1)
            {
                return stg.Substring(pos1 + 1, pos2 - pos1 - 1);
            }
            return "";
        }

        public static string GetConfig(string grupo, string chave, string defaul)
        {
            // AsEnumerable brings the rows into memory and filters there. Stored group and key are
            // compared as they are, so they must already be upper-case to match.
            var conf = from c in MyDB.Conn.Table<MyDB.Configuracoes>().AsEnumerable()
                       where c.grupo == grupo.ToUpper() && c.chave == chave.ToUpper()
                       select c;

            // The first matching row wins. With no match the caller's default is returned.
            foreach (MyDB.Configuracoes f in conf)
            {
                return f.valor;
            }

            return defaul;
        }

        /// <summary>
        /// Same lookup over a list already loaded by the caller, with no database access.
        /// </summary>
        public static string GetConfig(List<DTOConfiguracoes> Configuracoes, string grupo, string chave, string defaul)
        { 
            var conf = from c in Configuracoes
                       where c.grupo == grupo.ToUpper() && c.chave == chave.ToUpper()
                       select c;

            foreach (DTOConfiguracoes f in conf)
            {
                return f.valor;
            }

            return defaul;
        }

        public static void SetConfig(string grupo, string chave, string valor)
        {
            var conf = from c in MyDB.Conn.Table<MyDB.Configuracoes>().AsEnumerable()
                       where c.grupo == grupo.ToUpper() && c.chave == chave.ToUpper()
                       select c;

            if (conf.Count() > 0)
            {
                // Every row matching the group and key is updated, not just the first. ToList
                // reads the matches fully before any Update runs.
                foreach (MyDB.Configuracoes f in conf.ToList())
                {
                    f.valor = valor.ToUpper();
                    MyDB.Conn.Update(f);
                }
            }
            else
            {
                MyDB.Conn.Insert(new MyDB.Configuracoes { grupo = grupo.ToUpper(), chave = chave.ToUpper(), valor = valor.ToUpper() });
            }

        }

        public static Bitmap MostrarImagem(string base64)
        {
            byte[] bytes = Base64.Decode(base64, Base64Flags.Default);
            // The Android decoder returns null when the bytes are not a readable image.
            return BitmapFactory.DecodeByteArray(bytes, 0, bytes.Length);
        }

        public static Coordenada Coordenadas(string Valor)
        {
            try
            {
                string vGeolocation = Valor;

                // Example: "-23.5, -46.6" loses its spaces, the separator comma becomes '|' and
                // the decimal dots become commas, giving "-23,5|-46,6". This is then parsed with
                // the pt-BR culture into -23.5 and -46.6.
                vGeolocation = vGeolocation.Replace(" ", "");

                vGeolocation = vGeolocation.Replace(",", "|");
                vGeolocation = vGeolocation.Replace(".", ",");

                string[] vLocation = vGeolocation.Split('|');

                return new Coordenada
                {
                    Latitude = Convert.ToDouble(vLocation[0], System.Globalization.CultureInfo.GetCultureInfo("pt-BR")),
                    Longitude = Convert.ToDouble(vLocation[1], System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))

                };
            }
            catch
            {
                // Any failure, such as null input, a missing second part or a non-numeric piece,
                // yields 0,0, which Valida reports as invalid.
                return new Coordenada();
            }

        }
    
    }
}
