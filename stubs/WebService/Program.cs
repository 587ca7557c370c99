// Stand-in for the ERP's winphone2mysql web service (not the real one): runs each posted query on MariaDB.
// POST /winphone2mysql/index.php/main  {"query": "...", "conn": {"hostname", "username", "password", "database"}}
// → {"num_rows": "N", "result": [{column: value, ...}]} with values as strings (as PHP's mysqli gives them), or "ERRO: message".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using MySqlConnector;

static class Program
{
    const string Caminho = "/winphone2mysql/index.php/main";

    static void Main(string[] args)
    {
        string porta = args.Length > 0 ? args[0] : "8088";
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + porta + "/");
        listener.Start();
        Console.WriteLine("winphone2mysql stand-in listening on http://127.0.0.1:" + porta + Caminho);
        while (true)
        {
            HttpListenerContext ctx = listener.GetContext();
            Task.Run(() => Atender(ctx));
        }
    }

    static void Atender(HttpListenerContext ctx)
    {
        string resposta, query = "";
        int status = 200;
        if (ctx.Request.HttpMethod != "POST" || ctx.Request.Url.AbsolutePath.TrimEnd('/') != Caminho)
        {
            status = 404;
            resposta = "ERRO: not found";
        }
        else
        {
            try
            {
                string corpo;
                using (var leitor = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    corpo = leitor.ReadToEnd();
                using JsonDocument doc = JsonDocument.Parse(corpo);
                query = doc.RootElement.GetProperty("query").GetString() ?? "";
                JsonElement conn = doc.RootElement.GetProperty("conn");
                resposta = Executar(query, Campo(conn, "hostname"), Campo(conn, "username"), Campo(conn, "password"), Campo(conn, "database"));
            }
            catch (Exception e)
            {
                resposta = "ERRO: " + e.Message;
            }
        }
        Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " " + Resumo(query) + " -> " + Resumo(resposta));
        try
        {
            byte[] bytes = Encoding.UTF8.GetBytes(resposta);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = resposta.StartsWith("ERRO") ? "text/plain; charset=utf-8" : "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
        catch (Exception e)
        {
            Console.WriteLine("  could not answer: " + e.Message);
        }
    }

    static string Resumo(string texto)
    {
        texto = texto.Replace('\n', ' ');
        return texto.Length > 100 ? texto.Substring(0, 100) + "..." : texto;
    }

    static string Campo(JsonElement conn, string nome) =>
        conn.TryGetProperty(nome, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";

    static string Executar(string query, string host, string usuario, string senha, string banco)
    {
        var csb = new MySqlConnectionStringBuilder
        {
            Server = host, UserID = usuario, Password = senha, Database = banco,
            AllowUserVariables = true, TreatTinyAsBoolean = false, GuidFormat = MySqlGuidFormat.None, Pooling = false,
        };
        var linhas = new List<Dictionary<string, string>>();
        using (var con = new MySqlConnection(csb.ConnectionString))
        {
            con.Open();
            using var cmd = new MySqlCommand(query, con);
            using MySqlDataReader r = cmd.ExecuteReader();
            do
            {
                if (r.FieldCount == 0) continue;
                while (r.Read())
                {
                    var linha = new Dictionary<string, string>();
                    for (int i = 0; i < r.FieldCount; i++)
                        linha[r.GetName(i)] = r.IsDBNull(i) ? null : Texto(r.GetValue(i), r.GetDataTypeName(i));
                    linhas.Add(linha);
                }
            } while (r.NextResult());
        }
        var saida = new Dictionary<string, object> { ["num_rows"] = linhas.Count.ToString(), ["result"] = linhas };
        return JsonSerializer.Serialize(saida, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    static string Texto(object v, string tipo) => v switch
    {
        DateTime d => d.ToString(tipo == "DATE" ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        TimeSpan t => (t < TimeSpan.Zero ? "-" : "") + ((int)Math.Abs(t.TotalHours)).ToString("00") + t.ToString(@"\:mm\:ss"),
        byte[] b => Encoding.UTF8.GetString(b),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString(),
    };
}
