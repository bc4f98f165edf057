/*
 * Runs a desktop launcher window that keeps a game installation in step with a remote server and
 * then starts the game. The worker path goes from Iniciar to Trabalho: it downloads news and a
 * gzip manifest, then installs a full package when the game executable is missing, then checks
 * every listed file against the local index, then re-downloads what differs and rewrites server
 * addresses in two CSV lists. Baixar resumes through a ".parcial" file, so an interrupted run
 * continues later. Worker threads reach the controls only through UI, and Teste turns UI into a
 * no-op and sends Status to a log file. Jogar applies a registry compatibility flag, wraps the
 * launch with ProtecaoTela calls and watches the process until it exits.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Reflection;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DravaVex
{
    /// <summary>
    /// The main form. It also holds the whole update pipeline, so state in cfg, idx, manifesto and
    /// pronto is shared between the UI thread and one worker thread at a time.
    /// </summary>
    class Janela : Form
    {
        /// <summary>
        /// Palette shared by the constructor, Botao and the news formatting. Fundo is the form
        /// background, Painel the news box, Ouro the headings and secondary buttons, Texto the body
        /// text.
        /// </summary>
        static readonly Color Fundo   = Color.FromArgb(14, 10, 8);
        static readonly Color Painel  = Color.FromArgb(28, 21, 17);
        static readonly Color Ouro    = Color.FromArgb(240, 192, 96);
        static readonly Color Texto   = Color.FromArgb(232, 220, 200);

        Config cfg = new Config();
        Indice idx = new Indice();
        PictureBox logo;
        RichTextBox noticias;
        ProgressBar barra;
        Label status, detalhe, pastaLbl;
        Button jogar, criar, converter, verificar, pasta;
        /// <summary>
        /// Parsed manifest from the last successful BaixarManifesto. Trabalho, Jogar and the
        /// install and sync steps read keys such as "pacote", "arquivos", "preservar", "executar"
        /// and "versao" from it.
        /// </summary>
        System.Collections.Generic.Dictionary<string, object> manifesto;
        /// <summary>
        /// Set while a worker runs. It is written on the worker's finally and read on the UI thread
        /// by Iniciar and FormClosing, which is why it is volatile.
        /// </summary>
        volatile bool ocupado;
        /// <summary>
        /// True once a sync finished, or while the game is already running. Botoes uses it to pick
        /// the main button label, and Jogar launches only when it is set.
        /// </summary>
        bool pronto;

        public Janela()
        {
            Text = "DravaVex";
            ClientSize = new Size(900, 580);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Fundo; ForeColor = Texto;
            Font = new Font("Georgia", 10);
            // Reuses the executable's own icon for the window. Any failure leaves the default
            // icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }

            logo = new PictureBox
            {
                Location = new Point(240, 10), Size = new Size(420, 147),
                SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent
            };
            try
            {
                // Null is returned when no resource has that name, so the logo stays empty instead
                // of throwing.
                Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png");
                if (st != null) logo.Image = Image.FromStream(st);
            } catch { }
            Controls.Add(logo);

            Label h = new Label
            {
                Text = "Notícias e eventos", Location = new Point(24, 168), AutoSize = true,
                ForeColor = Ouro, Font = new Font("Georgia", 12, FontStyle.Bold)
            };
            Controls.Add(h);

            noticias = new RichTextBox
            {
                Location = new Point(24, 196), Size = new Size(600, 260),
                ReadOnly = true, BackColor = Painel, ForeColor = Texto,
                BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 10)
            };
            // Links inside the news text open through Abrir, which falls back to a message box
            // that shows the URL.
            noticias.LinkClicked += delegate(object o, LinkClickedEventArgs e) { Abrir(e.LinkText); };
            Controls.Add(noticias);

            // The main button starts disabled. Botoes enables it and relabels it when the first
            // worker run ends.
            jogar = Botao("Aguarde...", 648, 196, 228, 64, true);
            jogar.Enabled = false;
            jogar.Click += delegate { Jogar(); };

            criar = Botao("Criar conta", 648, 272, 228, 38, false);
            criar.Click += delegate { Abrir(cfg.Site + "/"); };

            converter = Botao("Converter DIL em cash", 648, 316, 228, 38, false);
            converter.Click += delegate { Abrir(cfg.Site + "/converter"); };

            verificar = Botao("Verificar / reparar arquivos", 648, 360, 228, 38, false);
            // Passing true forces Sincronizar to rehash every file instead of trusting the index.
            verificar.Click += delegate { Iniciar(true); };

            pasta = Botao("Mudar pasta do jogo", 648, 404, 228, 38, false);
            pasta.Click += delegate { MudarPasta(); };

            pastaLbl = new Label { Location = new Point(24, 462), Size = new Size(852, 20), ForeColor = Color.FromArgb(168, 151, 127), Font = new Font("Segoe UI", 9) };
            status = new Label { Location = new Point(24, 488), Size = new Size(852, 22), ForeColor = Ouro, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
            // Maximum of 1000 gives Barra a resolution of 0.1 percent.
            barra = new ProgressBar { Location = new Point(24, 514), Size = new Size(852, 20), Maximum = 1000 };
            detalhe = new Label { Location = new Point(24, 540), Size = new Size(852, 20), ForeColor = Color.FromArgb(168, 151, 127), Font = new Font("Segoe UI", 9) };
            Controls.AddRange(new Control[]{ pastaLbl, status, barra, detalhe });

            // Config and index are read only after the window is visible. The first check then
            // starts at once with a normal verify and with install off, so no folder prompt
            // appears on startup.
            Shown += delegate { cfg.Ler(); idx.Ler(); AtualizarPastaLbl(); Iniciar(false); };
            FormClosing += delegate(object o, FormClosingEventArgs e)
            {
                // Closing is allowed mid-download after confirmation, because Baixar keeps partial
                // files and the next run resumes them.
                if (ocupado && MessageBox.Show(this, "Uma instalação/atualização está em andamento. Sair mesmo assim? (ela continua de onde parou na próxima vez)",
                    "DravaVex", MessageBoxButtons.YesNo) != DialogResult.Yes) e.Cancel = true;
            };
        }

        /// <summary>
        /// Builds a flat button, adds it to the form and returns it. principal selects the large
        /// orange style used only for the main button.
        /// </summary>
        Button Botao(string t, int x, int y, int w, int h, bool principal)
        {
            Button b = new Button
            {
                Text = t, Location = new Point(x, y), Size = new Size(w, h),
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(107, 74, 42);
            if (principal)
            {
                b.BackColor = Color.FromArgb(200, 130, 40);
                b.ForeColor = Color.FromArgb(26, 15, 5);
                b.Font = new Font("Georgia", 15, FontStyle.Bold);
            }
            else
            {
                b.BackColor = Color.FromArgb(42, 31, 24);
                b.ForeColor = Ouro;
                b.Font = new Font("Segoe UI", 9.5f);
            }
            Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Headless run of the whole pipeline on the calling thread. It is used with a given folder
        /// and returns pronto, or false when Trabalho throws.
        /// </summary>
        public bool Teste(string pasta, bool verificarTudo)
        {
            // A non-null logTeste switches Status to file logging and makes UI skip all control
            // updates. That also stops InstalarPacote from creating the shortcut.
            logTeste = Path.Combine(Config.Dir, "teste.log");
            cfg.Ler(); cfg.Pasta = pasta; idx.Ler();
            Stopwatch sw = Stopwatch.StartNew();
            try { Trabalho(verificarTudo); Status("FIM OK em " + sw.Elapsed.ToString(@"hh\:mm\:ss") + " (pronto=" + pronto + ")", ""); return pronto; }
            catch (Exception e) { Status("FIM ERRO: " + e, ""); return false; }
        }

        void Abrir(string url)
        {
            try { Process.Start(url); } catch { MessageBox.Show(this, "Abra no navegador: " + url, "DravaVex"); }
        }

        /// <summary>
        /// Marshals an action to the UI thread with BeginInvoke, which does not wait, when called
        /// from a worker. Exceptions are swallowed, for example when the window handle is gone
        /// during close.
        /// </summary>
        void UI(Action a)
        {
            if (logTeste != null || IsDisposed) return;
            try { if (InvokeRequired) BeginInvoke(a); else a(); } catch { }
        }
        void Status(string s, string d)
        {
            if (logTeste != null)
            {
                // Only the main text is compared, so progress calls that change only d, such as
                // repeated "Verificando arquivos..." counts, write a single log line.
                if (s != ultimoStatus || s.StartsWith("FIM")) // não grava a barra de progresso repetida
                {
                    ultimoStatus = s;
                    File.AppendAllText(logTeste, DateTime.Now.ToString("HH:mm:ss") + " " + s + (string.IsNullOrEmpty(d) ? "" : " | " + d) + "\r\n");
                }
                return;
            }
            UI(delegate { status.Text = s; if (d != null) detalhe.Text = d; });
        }
        void Barra(double f)
        {
            // Converts a fraction to bar units and clamps it. For example, f = 0.4567 gives
            // (int)456.7 = 456, and f = 1.2 is capped at 1000.
            UI(delegate { barra.Value = Math.Max(0, Math.Min(barra.Maximum, (int)(f * barra.Maximum))); });
        }
        /// <summary>
        /// Log file path in Teste mode, null in normal use. Status, UI and InstalarPacote branch on
        /// it.
        /// </summary>
        string logTeste;
        string ultimoStatus = "";

        void AtualizarPastaLbl()
        {
            pastaLbl.Text = cfg.Pasta == "" ? "Jogo ainda não instalado." : "Pasta do jogo: " + cfg.Pasta;
        }

        /// <summary>
        /// Enables or disables the action buttons and sets the main label. Busy shows "Aguarde...".
        /// When free it shows "JOGAR" if pronto, "INSTALAR" if no folder is set, and otherwise
        /// "TENTAR DE NOVO".
        /// </summary>
        void Botoes(bool livre)
        {
            UI(delegate
            {
                verificar.Enabled = livre; pasta.Enabled = livre;
                jogar.Enabled = livre;
                jogar.Text = !livre ? "Aguarde..." : (pronto ? "JOGAR" : (cfg.Pasta == "" ? "INSTALAR" : "TENTAR DE NOVO"));
            });
        }

        void Iniciar(bool verificarTudo, bool instalar = false)
        {
            // Re-entry guard: a second click while a worker runs is ignored.
            if (ocupado) return;
            // With instalar set and no folder configured, the user must pick one first. Cancelling
            // aborts before any thread starts.
            if (instalar && cfg.Pasta == "" && !EscolherPasta()) return;
            ocupado = true;
            Botoes(false);
            // Background thread, so it does not keep the process alive after the window closes.
            // Any failure in Trabalho ends as a status message, and the finally always frees the
            // buttons.
            new System.Threading.Thread(delegate()
            {
                try { Trabalho(verificarTudo); }
                catch (Exception e) { Status("Não foi possível atualizar: " + e.Message, "Verifique a conexão com o servidor e tente de novo (botão Verificar / reparar)."); }
                finally { ocupado = false; Botoes(true); }
            }) { IsBackground = true }.Start();
        }

        void Trabalho(bool verificarTudo)
        {
            Status("Conectando ao servidor...", cfg.Servidor);
            // News failures are handled inside CarregarNoticias. A manifest failure throws out of
            // Trabalho, so nothing below runs.
            CarregarNoticias();
            manifesto = BaixarManifesto();
            // VerificarNovoLauncher returns false in every path, so the update continues after any
            // new-launcher prompt.
            if (VerificarNovoLauncher()) return;

            // With no folder there is nothing to check. The package size from the manifest is
            // shown and pronto stays false, so the button reads INSTALAR.
            if (cfg.Pasta == "")
            {
                pronto = false;
                Status("Clique em INSTALAR para baixar o jogo.",
                    "Tamanho aproximado: " + Mb(Num(D(manifesto["pacote"])["tamanho"])) + " para baixar, cerca de 6 GB instalado.");
                return;
            }
            // Files in use cannot be replaced. pronto is set true so JOGAR stays available while
            // the game runs.
            if (JogoAberto())
            {
                pronto = true;
                Status("O jogo está aberto. Feche-o para atualizar.", "");
                return;
            }
            // A missing main executable is taken as "not installed", so the full archive is
            // fetched and extracted before the per-file sync.
            if (!File.Exists(Path.Combine(cfg.Pasta, "bin\\Dekaron.exe"))) InstalarPacote();
            Sincronizar(verificarTudo);

            // Runs after Sincronizar so that lists just downloaded again also get the configured
            // address.
            AjustarEnderecoJogo();

            // Version and config are saved only after every step succeeded, so a failed run leaves
            // the previous stored version.
            cfg.Versao = (string)manifesto["versao"];
            cfg.Salvar();
            pronto = true;
            Barra(1);
            Status("Jogo atualizado. Bom jogo!", "Versão " + manifesto["gerado"]);
        }

        static System.Collections.Generic.Dictionary<string, object> D(object o) { return (System.Collections.Generic.Dictionary<string, object>)o; }

        /// <summary>
        /// Resolves rel under pastaBase and throws if the result escapes it. For example, base
        /// "C:\Jogo" and rel "..\x.dll" give "C:\x.dll", which does not start with "C:\Jogo\", so
        /// an IOException is thrown. An empty base means the current directory.
        /// </summary>
        static string Dentro(string pastaBase, string rel)
        {
            // Adding a trailing separator stops a sibling such as "C:\Jogo2" from passing the
            // prefix test for "C:\Jogo".
            string raiz = Path.GetFullPath(pastaBase == "" ? "." : pastaBase).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string p = Path.GetFullPath(Path.Combine(pastaBase, rel));
            if (!p.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
                throw new IOException("caminho fora da pasta do jogo: " + rel);
            return p;
        }
        static long Num(object o) { return Convert.ToInt64(o); }
        /// <summary>
        /// Byte count as whole megabytes with the culture's grouping. For example, 1572864000 gives
        /// "1,500 MB" in an English culture.
        /// </summary>
        static string Mb(long b) { return (b / 1048576.0).ToString("N0") + " MB"; }

        /// <summary>
        /// Every request goes to cfg.Servidor plus the relative path, with a 30 s connect/response
        /// timeout and a 60 s read/write timeout.
        /// </summary>
        HttpWebRequest Req(string rel)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(cfg.Servidor + "/" + rel);
            r.UserAgent = "VeldeLix/" + Application.ProductVersion;
            r.Timeout = 30000;
            r.ReadWriteTimeout = 60000;
            // Decompression is off because the manifest is fetched pre-gzipped and unwrapped by
            // hand in BaixarManifesto, and downloaded files must keep their exact bytes for the
            // SHA-256 check.
            r.AutomaticDecompression = DecompressionMethods.None;
            return r;
        }

        /// <summary>
        /// Escapes each path segment separately and keeps the slashes. For example, "data\a b.txt"
        /// becomes "data/a%20b.txt".
        /// </summary>
        static string Url(string rel)
        {
            string[] partes = rel.Replace('\\', '/').Split('/');
            for (int i = 0; i < partes.Length; i++) partes[i] = Uri.EscapeDataString(partes[i]);
            return string.Join("/", partes);
        }

        System.Collections.Generic.Dictionary<string, object> BaixarManifesto()
        {
            // The manifest is stored as a gzip file on the server and is decompressed here as a
            // stream.
            using (WebResponse resp = Req("manifesto.json.gz").GetResponse())
            using (GZipStream gz = new GZipStream(resp.GetResponseStream(), CompressionMode.Decompress))
            using (StreamReader sr = new StreamReader(gz, System.Text.Encoding.UTF8))
            {
                // The length limit is raised because the file list can exceed the serializer's
                // default maximum.
                JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                return (System.Collections.Generic.Dictionary<string, object>)js.DeserializeObject(sr.ReadToEnd());
            }
        }

        void CarregarNoticias()
        {
            try
            {
                string json;
                using (WebResponse resp = Req("noticias.json").GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
                    json = sr.ReadToEnd();
                JavaScriptSerializer js = new JavaScriptSerializer();
                // The news feed must be a JSON array of objects. Fields "titulo", "data" and
                // "texto" are each optional and show as blank when absent.
                object[] lista = (object[])js.DeserializeObject(json);
                UI(delegate
                {
                    noticias.Clear();
                    // Returning from the delegate here skips the formatting loop for an empty
                    // array.
                    if (lista.Length == 0) { noticias.AppendText("Nenhuma notícia no momento."); return; }
                    foreach (object o in lista)
                    {
                        System.Collections.Generic.Dictionary<string, object> n = D(o);
                        // SelectionFont and SelectionColor set before AppendText apply to the text
                        // appended next, giving each item a gold bold title, a small grey date and
                        // normal body text.
                        noticias.SelectionFont = new Font("Georgia", 11.5f, FontStyle.Bold);
                        noticias.SelectionColor = Ouro;
                        noticias.AppendText("" + (n.ContainsKey("titulo") ? n["titulo"] : "") + "\n");
                        noticias.SelectionFont = new Font("Segoe UI", 8.5f);
                        noticias.SelectionColor = Color.FromArgb(168, 151, 127);
                        noticias.AppendText("" + (n.ContainsKey("data") ? n["data"] : "") + "\n");
                        noticias.SelectionFont = new Font("Segoe UI", 10);
                        noticias.SelectionColor = Texto;
                        noticias.AppendText("" + (n.ContainsKey("texto") ? n["texto"] : "") + "\n\n");
                    }
                    noticias.SelectionStart = 0; noticias.ScrollToCaret();
                });
            }
            catch { UI(delegate { if (noticias.TextLength == 0) noticias.Text = "Não foi possível carregar as notícias agora."; }); }
        }

        /// <summary>
        /// Compares the manifest's launcher version with this assembly's version. An empty hash or
        /// an unparsable version skips the check. A newer one shows a status line and offers to
        /// open its download URL.
        /// </summary>
        bool VerificarNovoLauncher()
        {
            System.Collections.Generic.Dictionary<string, object> l = D(manifesto["launcher"]);
            string v = Convert.ToString(l["versao"]), sha = Convert.ToString(l["sha256"]);
            Version nova, atual = Assembly.GetExecutingAssembly().GetName().Version;
            if (sha == "" || !Version.TryParse(v, out nova) || nova <= atual) return false;
            string url = cfg.Servidor + "/" + Convert.ToString(l["arquivo"]);
            Status("Existe uma versão nova do launcher (" + v + ").", "Baixe em: " + url);
            UI(delegate
            {
                if (MessageBox.Show(this, "Existe uma versão nova do launcher (" + v + ").\n\nDeseja baixá-la agora? Depois de baixar, feche este launcher e abra o novo.",
                    "DravaVex", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) Abrir(url);
            });
            // The prompt is posted asynchronously, and false lets Trabalho carry on with the game
            // update.
            return false;
        }

        bool JogoAberto()
        {
            // A process with the game's name counts as open when its executable lies under the
            // game folder. If the main module cannot be read, it is treated as open to be
            // cautious.
            foreach (Process p in Process.GetProcessesByName("Dekaron"))
                try { if (p.MainModule.FileName.StartsWith(cfg.Pasta, StringComparison.OrdinalIgnoreCase)) return true; }
                catch { return true;  }
            return false;
        }

        // ---------------- downloads ----------------

        void Baixar(string rel, string destino, long tamanho, string sha, Action<long> progresso)
        {
            // Downloads rel into destino through destino + ".parcial", resumes from the partial
            // size and verifies SHA-256. It makes up to four attempts, sleeping 2 s, 4 s and then
            // 6 s between them. progresso receives the cumulative byte count, including bytes from
            // earlier runs.
            Directory.CreateDirectory(Path.GetDirectoryName(destino));
            string parcial = destino + ".parcial";
            for (int tentativa = 1; ; tentativa++)
            {
                try
                {
                    // The size of an existing partial file is the resume point.
                    long ja = File.Exists(parcial) ? new FileInfo(parcial).Length : 0;
                    // A partial file larger than the expected size cannot be valid, so it is
                    // discarded and the download restarts.
                    if (tamanho >= 0 && ja > tamanho) { File.Delete(parcial); ja = 0; }
                    // When the partial file already has exactly tamanho bytes, the request is
                    // skipped and the file goes straight to the hash check. A negative tamanho
                    // means the size is unknown, so it always requests.
                    if (tamanho < 0 || ja < tamanho)
                    {
                        HttpWebRequest req = Req(Url(rel));
                        // Requests only the missing tail with an HTTP Range header starting at
                        // byte ja.
                        if (ja > 0) req.AddRange(ja);
                        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                        {
                            // A server that ignores the range sends the whole file. Resetting ja
                            // makes the stream below truncate with Create instead of appending.
                            if (ja > 0 && resp.StatusCode != HttpStatusCode.PartialContent) ja = 0;
                            using (Stream s = resp.GetResponseStream())
                            using (FileStream f = new FileStream(parcial, ja > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                            {
                                byte[] b = new byte[1 << 16]; int n;
                                while ((n = s.Read(b, 0, b.Length)) > 0)
                                {
                                    f.Write(b, 0, n); ja += n;
                                    // Called on each 64 KB chunk, so the callers throttle their
                                    // own UI updates.
                                    if (progresso != null) progresso(ja);
                                }
                            }
                        }
                    }
                    // A hash mismatch deletes the partial file and throws. The catch below counts
                    // it as a failed attempt, so a corrupt file is fetched again from zero.
                    if (sha != null && sha != "" && Hash(parcial) != sha)
                    {
                        File.Delete(parcial);
                        throw new IOException("arquivo veio corrompido: " + rel);
                    }
                    // The read-only flag is cleared first because File.Delete fails on read-only
                    // files, and File.Move fails if the target exists.
                    if (File.Exists(destino)) { File.SetAttributes(destino, FileAttributes.Normal); File.Delete(destino); }
                    File.Move(parcial, destino);
                    return;
                }
                catch (Exception)
                {
                    // The fourth failure rethrows the last exception to the caller.
                    if (tentativa >= 4) throw;
                    System.Threading.Thread.Sleep(2000 * tentativa);
                }
            }
        }

        static string Hash(string p)
        {
            // Produces lowercase hex with no dashes, the form the manifest hashes and the index
            // entries are compared against.
            using (FileStream s = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16))
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Downloads the full game archive into a "_download" subfolder of the game folder, checks
        /// free disk space first, then extracts every entry except the preserved ones and removes
        /// the archive.
        /// </summary>
        void InstalarPacote()
        {
            System.Collections.Generic.Dictionary<string, object> p = D(manifesto["pacote"]);
            long tam = Num(p["tamanho"]);
            string arq = Convert.ToString(p["arquivo"]);
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(cfg.Pasta)));
            // Requires room for the archive plus a fixed 6815744000 bytes, which Mb shows as 6,500
            // MB more in the error text.
            if (drive.AvailableFreeSpace < tam + 6815744000L)
                throw new IOException("espaço insuficiente no disco " + drive.Name + " (precisa de cerca de " + Mb(tam + 6815744000L) + ")");
            string destino = Path.Combine(cfg.Pasta, "_download", Path.GetFileName(arq));
            Stopwatch sw = Stopwatch.StartNew();
            // Bytes already in a partial file from an earlier run are excluded from the speed
            // figure, so resuming does not inflate MB/s.
            long inicio = File.Exists(destino + ".parcial") ? new FileInfo(destino + ".parcial").Length : 0;
            Status("Baixando o jogo (pode continuar depois se fechar)...", "");
            Baixar(arq, destino, tam, Convert.ToString(p["sha256"]), delegate(long ja)
            {
                // Avoids a division near zero at the first callback.
                if (sw.ElapsedMilliseconds < 1) return;
                double vel = (ja - inicio) / Math.Max(1, sw.Elapsed.TotalSeconds);
                Barra(ja / (double)tam);
                // The status line updates only when the callback lands in the first 60 ms of each
                // 500 ms window. This throttles text updates while the bar still moves on every
                // chunk.
                if (sw.ElapsedMilliseconds % 500 < 60)
                    Status("Baixando o jogo...", Mb(ja) + " de " + Mb(tam) + "  •  " + (vel / 1048576.0).ToString("N1") + " MB/s" +
                        (vel > 0 ? "  •  faltam ~" + TimeSpan.FromSeconds((tam - ja) / vel).ToString(@"hh\:mm\:ss") : ""));
            });
            Status("Instalando (descompactando)...", "");
            System.Collections.Generic.HashSet<string> preservar = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object o in (object[])manifesto["preservar"]) preservar.Add(Convert.ToString(o));
            using (ZipArchive zip = ZipFile.OpenRead(destino))
            {
                // i counts every entry, including directories, so the bar fraction is i / total
                // over all entries.
                int i = 0, total = zip.Entries.Count;
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    i++;
                    // Directory entries end in "/". The folders are created below from each file's
                    // path instead.
                    if (e.FullName.EndsWith("/")) continue;
                    // Dentro runs before the preserve check, so an entry that points outside the
                    // game folder aborts the whole install with an exception.
                    string rel = e.FullName.Replace('/', '\\'), dest = Dentro(cfg.Pasta, rel);
                    if (preservar.Contains(rel)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // Clears read-only on an existing file so the overwrite can succeed.
                    if (File.Exists(dest)) File.SetAttributes(dest, FileAttributes.Normal);
                    e.ExtractToFile(dest, true);
                    // Progress is reported every 200 entries to keep UI traffic low during
                    // extraction.
                    if (i % 200 == 0) { Barra(i / (double)total); Status("Instalando (descompactando)...", i.ToString("N0") + " de " + total.ToString("N0") + " arquivos"); }
                }
            }
            // Cleanup failures are ignored. The game is installed at this point and the leftover
            // folder does no harm.
            try { File.Delete(destino); Directory.Delete(Path.Combine(cfg.Pasta, "_download"), true); } catch { }
            // The shortcut is created only in normal use, never in Teste mode.
            if (logTeste == null) CriarAtalho();
        }

        void AjustarEnderecoJogo()
        {
            if (cfg.EnderecoJogo == "") return;
            foreach (string caminho in ListasDeServidor)
            {
                string p = Path.Combine(cfg.Pasta, caminho);
                if (!File.Exists(p)) continue;
                System.Text.Encoding enc = System.Text.Encoding.GetEncoding(28591); // Latin-1: preserva os acentos
                // Splitting on '\n' alone keeps any '\r' at the end of each line. Joining with
                // '\n' below therefore restores the original line endings.
                string[] linhas = File.ReadAllText(p, enc).Split('\n');
                bool mudou = false;
                // Starts at 1 so the first line, taken as a header, is never changed.
                for (int i = 1; i < linhas.Length; i++)
                {
                    string[] colunas = linhas[i].Split(',');
                    // A line needs at least four columns. Values already equal to the target, or
                    // that are not four dot-separated groups of 1 to 3 digits, are left alone.
                    if (colunas.Length >= 4 && colunas[2].Trim() != cfg.EnderecoJogo && System.Text.RegularExpressions.Regex.IsMatch(colunas[2].Trim(), @"^\d{1,3}(\.\d{1,3}){3}$"))
                    {
                        colunas[2] = cfg.EnderecoJogo;
                        linhas[i] = string.Join(",", colunas);
                        mudou = true;
                    }
                }
                // The file is rewritten only when a line changed, which leaves its timestamp alone
                // otherwise.
                if (mudou) File.WriteAllText(p, string.Join("\n", linhas), enc);
            }
        }

        /// <summary>
        /// The two server list files that AjustarEnderecoJogo edits and that Sincronizar protects
        /// when a custom address is set.
        /// </summary>
        static readonly string[] ListasDeServidor = { "data\\share\\loginlist.csv", "data\\share\\channellist.csv" };

        /// <summary>
        /// Two passes. First it builds a queue of manifest entries ([path, size, sha256]) whose
        /// local file is missing, has the wrong size or has the wrong hash. Then it downloads the
        /// queue with byte-weighted progress and records each result in idx.
        /// </summary>
        void Sincronizar(bool verificarTudo)
        {
            object[] arquivos = (object[])manifesto["arquivos"];
            System.Collections.Generic.HashSet<string> preservar = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (object o in (object[])manifesto["preservar"]) preservar.Add(Convert.ToString(o));
            if (cfg.EnderecoJogo != "") // o endereço do jogo da pessoa nunca é sobrescrito
                foreach (string p in ListasDeServidor) preservar.Add(p);
            System.Collections.Generic.List<object[]> fila = new System.Collections.Generic.List<object[]>();
            long totalB = 0;
            int n = 0;
            Status("Verificando arquivos...", "");
            foreach (object h in arquivos)
            {
                object[] a = (object[])h;
                string rel = Convert.ToString(a[0]);
                long tamanho = Num(a[1]);
                string sha = Convert.ToString(a[2]);
                string caminho = Dentro(cfg.Pasta, rel);
                n++;
                if (n % 500 == 0) { Barra(n / (double)arquivos.Length); Status("Verificando arquivos...", n.ToString("N0") + " de " + arquivos.Length.ToString("N0")); }
                FileInfo fi = new FileInfo(caminho);
                // Preserved files are fetched only when missing, so local edits to them survive
                // every sync.
                if (preservar.Contains(rel))
                {
                    if (!fi.Exists) { fila.Add(a); totalB += tamanho; }
                    continue;
                }
                // A size mismatch already proves the file differs, so it is queued without
                // hashing.
                if (!fi.Exists || fi.Length != tamanho)
                {
                    fila.Add(a); totalB += tamanho; continue;
                }
                string mtime = fi.LastWriteTimeUtc.Ticks.ToString();
                string[] prev;
                // Hashing is skipped when the index entry matches on size, write time (UTC ticks)
                // and expected hash. It runs on a full verify, on a missing entry or when any of
                // these changed.
                if (verificarTudo || !idx.Itens.TryGetValue(rel, out prev) || prev[1] != tamanho.ToString() || prev[2] != mtime || prev[3] != sha)
                {
                    string hash = Hash(caminho);
                    // The index stores the actual hash. If it differs from the manifest, the next
                    // run sees prev[3] != sha and rehashes again until the file is replaced.
                    idx.Itens[rel] = new string[] { rel, tamanho.ToString(), mtime, hash };
                    if (hash != sha) { fila.Add(a); totalB += tamanho; }
                }
            }
            // Saved before downloading, so the hashing work survives if a download later fails.
            idx.Salvar();
            if (fila.Count == 0) return;

            long feito = 0;
            int k = 0;
            foreach (object[] a in fila)
            {
                k++;
                string rel = Convert.ToString(a[0]);
                long tamanho = Num(a[1]);
                string sha = Convert.ToString(a[2]);
                string caminho = Dentro(cfg.Pasta, rel);
                Status("Baixando atualizações...", k + " de " + fila.Count + ": " + rel);
                // Captured per file so the callback reports overall progress. For example, with
                // totalB = 100 MB, 40 MB done and 5 MB of the current file, the bar shows 0.45.
                long antes = feito;
                Baixar("arquivos/" + rel.Replace('\\', '/'), caminho, tamanho, sha, delegate(long ja)
                {
                    Barra((antes + ja) / (double)Math.Max(1, totalB));
                });
                feito += tamanho;
                FileInfo fi = new FileInfo(caminho);
                // Records the write time after the move, so the next normal run matches the entry
                // and skips hashing this file.
                idx.Itens[rel] = new string[] { rel, tamanho.ToString(), fi.LastWriteTimeUtc.Ticks.ToString(), sha };
                // Saving every 50 files limits how much index work is lost if the run stops
                // mid-queue.
                if (k % 50 == 0) idx.Salvar();
            }
            idx.Salvar();
        }

        /// <summary>
        /// Asks where to install. Yes keeps the default folder, No opens a browser and appends a
        /// "DravaVex" subfolder, and Cancel aborts. The folder is accepted only if a test file can
        /// be written and deleted there.
        /// </summary>
        bool EscolherPasta()
        {
            string destino = "C:\\DravaVex";
            DialogResult r = MessageBox.Show(this, "O jogo será instalado em:\n\n" + destino + "\n\nSão necessários cerca de 9 GB livres (6 GB do jogo + o download).\n\nClique em Sim para usar esta pasta ou Não para escolher outra.",
                "Instalar DravaVex", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (r == DialogResult.Cancel) return false;
            if (r == DialogResult.No)
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog { Description = "Escolha a pasta onde o DravaVex será instalado", ShowNewFolderButton = true })
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return false;
                    destino = Path.Combine(dlg.SelectedPath, "DravaVex");
                }
            }
            try
            {
                Directory.CreateDirectory(destino);
                File.WriteAllText(Path.Combine(destino, ".teste"), "ok");
                File.Delete(Path.Combine(destino, ".teste"));
            }
            catch
            {
                MessageBox.Show(this, "Não consigo gravar em " + destino + ". Escolha outra pasta.", "DravaVex");
                return false;
            }
            cfg.Pasta = destino;
            cfg.Salvar();
            // The index belongs to the old folder and is cleared. It is saved later by
            // Sincronizar.
            idx.Itens.Clear();
            AtualizarPastaLbl();
            return true;
        }

        /// <summary>
        /// Points the launcher at another folder, drops the index for the old one and starts a
        /// fresh check. The button is disabled while a worker runs, so Iniciar is not skipped here
        /// in normal use.
        /// </summary>
        void MudarPasta()
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog { Description = "Escolha a pasta onde o DravaVex está (ou será) instalado", ShowNewFolderButton = true })
            {
                if (cfg.Pasta != "") dlg.SelectedPath = cfg.Pasta;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                cfg.Pasta = dlg.SelectedPath;
                cfg.Salvar();
                idx.Itens.Clear();
                idx.Salvar();
                AtualizarPastaLbl();
                pronto = false;
                Iniciar(false);
            }
        }

        void Jogar()
        {
            // When not ready, the main button starts the install path, which may ask for a folder
            // first.
            if (!pronto) { Iniciar(false, true); return; }
            System.Collections.Generic.Dictionary<string, object> ex = D(manifesto["executar"]);
            string programa = Path.Combine(cfg.Pasta, Convert.ToString(ex["programa"]));
            if (!File.Exists(programa))
            {
                MessageBox.Show(this, "Jogo não encontrado. Use 'Verificar / reparar arquivos'.", "DravaVex");
                return;
            }
            try
            {
                // Adds a high-DPI compatibility entry for the game executable under the current
                // user. Convert.ToString of a missing value gives "", so an existing value is
                // never overwritten. Failures are ignored.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows NT\\CurrentVersion\\AppCompatFlags\\Layers"))
                    if (k != null && Convert.ToString(k.GetValue(programa)) == "") k.SetValue(programa, "~ HIGHDPIAWARE");
            }
            catch { }

            ProtecaoTela.Tela usada = null;
            string aviso = null;
            // A failure in the pre-launch screen check is logged and the launch goes ahead with
            // usada null.
            try { usada = ProtecaoTela.AntesDeJogar(cfg.Pasta, out aviso); }
            catch (Exception e) { ProtecaoTela.Log(cfg.Pasta, "erro na verificacao da tela: " + e.Message); }
            if (aviso != null) MessageBox.Show(this, aviso, "DravaVex", MessageBoxButtons.OK, MessageBoxIcon.Information);

            try
            {
                Process p = Process.Start(new ProcessStartInfo(programa, Convert.ToString(ex["argumentos"])) { WorkingDirectory = cfg.Pasta, UseShellExecute = true });
                // Minimizes the launcher as soon as the process starts.
                WindowState = FormWindowState.Minimized;
                if (p != null)
                {
                    string pastaJogo = cfg.Pasta;
                    DateTime inicio = DateTime.Now;
                    new System.Threading.Thread(delegate()
                    {
                        try
                        {
                            // A background thread waits for the game to exit. It passes the exit
                            // code and run time to ProtecaoTela.DepoisDoJogo, and when a message
                            // comes back it restores the window on the UI thread and shows it.
                            p.WaitForExit();
                            string msg = ProtecaoTela.DepoisDoJogo(pastaJogo, usada, p.ExitCode, DateTime.Now - inicio);
                            if (msg != null)
                                BeginInvoke(new Action(delegate
                                {
                                    WindowState = FormWindowState.Normal;
                                    Activate();
                                    MessageBox.Show(this, msg, "DravaVex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }));
                        }
                        catch (Exception e) { ProtecaoTela.Log(pastaJogo, "erro ao acompanhar o jogo: " + e.Message); }
                    }) { IsBackground = true }.Start();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "Não foi possível abrir o jogo: " + e.Message, "DravaVex");
            }
        }

        /// <summary>
        /// Copies the running launcher into the game folder, unless it already runs from there, and
        /// creates a desktop shortcut to that copy through the COM shell link interfaces. Any
        /// failure is ignored.
        /// </summary>
        void CriarAtalho()
        {
            try
            {
                string exe = Path.Combine(cfg.Pasta, "VeldeLix.exe");
                // Copying a file onto itself would fail, so it is skipped when the full paths are
                // equal ignoring case.
                if (!string.Equals(Path.GetFullPath(exe), Path.GetFullPath(Application.ExecutablePath), StringComparison.OrdinalIgnoreCase))
                    File.Copy(Application.ExecutablePath, exe, true);
                string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DravaVex.lnk");
                Atalho.IShellLinkW link = (Atalho.IShellLinkW)new Atalho.ShellLink();
                link.SetPath(exe);
                link.SetWorkingDirectory(cfg.Pasta);
                link.SetDescription("DravaVex");
                link.SetIconLocation(exe, 0);
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(lnk, false);
            }
            catch { }
        }
    }
}
