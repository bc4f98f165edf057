// Stand-in (substituto) do servidor de atualização do launcher, só para rodar e testar aqui.
// Serve uma pasta de site: noticias.json como está, arquivos/ (o jogo como deve ficar instalado) e o
// launcher que servidor.json nomeia. O manifesto e o pacote zip são calculados dos arquivos a cada pedido.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace DravaVex.Stubs
{
    public class Servidor
    {
        readonly string site, pacotes = Path.Combine(Path.GetTempPath(), "dravavex-pacotes");
        readonly HttpListener http = new HttpListener();
        string pacote, launcher; // o zip e o launcher novo que o último manifesto nomeou

        public Servidor(string site, int porta)
        {
            this.site = Path.GetFullPath(site);
            http.Prefixes.Add("http://127.0.0.1:" + porta + "/");
            http.Prefixes.Add("http://localhost:" + porta + "/");
        }

        static int Main(string[] args)
        {
            if (args.Length < 2) { Console.Error.WriteLine("uso: Servidor PASTA_DO_SITE PORTA"); return 2; }
            new Servidor(args[0], int.Parse(args[1])).Iniciar();
            Console.WriteLine("servindo " + args[0] + " em http://127.0.0.1:" + args[1] + "/");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            return 0;
        }

        public void Iniciar() { http.Start(); new System.Threading.Thread(Rodar) { IsBackground = true }.Start(); }
        public void Parar() { http.Close(); }

        void Rodar()
        {
            while (http.IsListening)
            {
                HttpListenerContext c;
                try { c = http.GetContext(); } catch { return; }
                string rel = Uri.UnescapeDataString(c.Request.Url.AbsolutePath.TrimStart('/'));
                Console.WriteLine(c.Request.HttpMethod + " /" + rel + " " + c.Request.Headers["Range"]);
                try { Atender(c, rel); }
                catch (Exception e) { Console.WriteLine("erro: " + e.Message); }
                finally { try { c.Response.Close(); } catch { } }
            }
        }

        void Atender(HttpListenerContext c, string rel)
        {
            if (rel == "manifesto.json.gz")
            {
                byte[] json = Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(Manifesto()));
                using (GZipStream gz = new GZipStream(c.Response.OutputStream, CompressionMode.Compress))
                    gz.Write(json, 0, json.Length);
            }
            else if (rel == "noticias.json" || rel == launcher || rel.StartsWith("arquivos/"))
                Enviar(c, Path.Combine(site, rel));
            else if (pacote != null && rel == Path.GetFileName(pacote))
                Enviar(c, pacote);
            else
                c.Response.StatusCode = 404;
        }

        Dictionary<string, object> Manifesto()
        {
            Dictionary<string, object> ajustes = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(site, "servidor.json")));
            string raiz = Path.Combine(site, "arquivos");
            List<object[]> arquivos = new List<object[]>();
            DateTime gerado = DateTime.MinValue;
            foreach (string p in Directory.GetFiles(raiz, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                FileInfo fi = new FileInfo(p);
                if (fi.LastWriteTimeUtc > gerado) gerado = fi.LastWriteTimeUtc;
                arquivos.Add(new object[] { p.Substring(raiz.Length + 1).Replace('/', '\\'), fi.Length, Hash(p) });
            }
            string versao = HashTexto(string.Join("\n", arquivos.Select(a => string.Join(",", a)))).Substring(0, 12);
            pacote = Path.Combine(pacotes, "jogo-" + versao + ".zip");
            if (!File.Exists(pacote))
            {
                Directory.CreateDirectory(pacotes);
                string tmp = pacote + ".tmp";
                File.Delete(tmp);
                ZipFile.CreateFromDirectory(raiz, tmp);
                File.Move(tmp, pacote);
            }
            Dictionary<string, object> l = (Dictionary<string, object>)ajustes["launcher"];
            launcher = Convert.ToString(l["arquivo"]);
            string exe = Path.Combine(site, launcher);
            return new Dictionary<string, object>
            {
                { "versao", versao },
                { "gerado", gerado.ToString("yyyy-MM-dd HH:mm") },
                { "launcher", new Dictionary<string, object> { { "versao", l["versao"] }, { "arquivo", launcher }, { "sha256", File.Exists(exe) ? Hash(exe) : "" } } },
                { "pacote", new Dictionary<string, object> { { "arquivo", Path.GetFileName(pacote) }, { "tamanho", new FileInfo(pacote).Length }, { "sha256", Hash(pacote) } } },
                { "preservar", ajustes["preservar"] },
                { "arquivos", arquivos },
                { "executar", ajustes["executar"] }
            };
        }

        static void Enviar(HttpListenerContext c, string arquivo)
        {
            if (!File.Exists(arquivo)) { c.Response.StatusCode = 404; return; }
            using (FileStream f = File.OpenRead(arquivo))
            {
                long inicio = 0;
                string range = c.Request.Headers["Range"];
                if (range != null && range.StartsWith("bytes=") && long.TryParse(range.Substring(6).TrimEnd('-'), out inicio) && inicio < f.Length)
                {
                    c.Response.StatusCode = 206;
                    c.Response.AddHeader("Content-Range", "bytes " + inicio + "-" + (f.Length - 1) + "/" + f.Length);
                }
                else inicio = 0;
                c.Response.AddHeader("Accept-Ranges", "bytes");
                c.Response.ContentLength64 = f.Length - inicio;
                f.Position = inicio;
                f.CopyTo(c.Response.OutputStream);
            }
        }

        static string Hash(string p) { using (FileStream s = File.OpenRead(p)) using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(s)); }
        static string HashTexto(string t) { using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(t))); }
        static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
    }
}
