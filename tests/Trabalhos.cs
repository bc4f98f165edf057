/*
 * End-to-end tests that run the launcher window's test mode against the served site, then check
 * the game folder byte for byte, the server's captured request lines and teste.log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using DravaVex;
using Xunit;

public class Trabalhos : Base
{
    /// <summary>
    /// Compares every file under the site's arquivos folder with the same path in the game folder;
    /// extra game files are not checked.
    /// </summary>
    void ConfereIguaisAoSite()
    {
        foreach (string rel in ArquivosDoSite()) Assert.Equal(File.ReadAllBytes(Site(rel)), File.ReadAllBytes(Jogo(rel)));
    }

    [Fact]
    public void JanelaMostraNoticiasEPedeInstalar()
    {
        string noticias = null, status = null, detalhe = null;
        // The form needs its own STA thread and message loop; a Windows Forms timer ticks on that
        // thread every 100 ms, and once the button reads INSTALAR it copies the texts and closes
        // the form, which ends Application.Run.
        Thread t = new Thread(delegate()
        {
            Janela j = new Janela();
            System.Windows.Forms.Timer relogio = new System.Windows.Forms.Timer { Interval = 100 };
            relogio.Tick += delegate
            {
                if (Campo<Button>(j, "jogar").Text != "INSTALAR") return;
                relogio.Stop();
                noticias = Campo<RichTextBox>(j, "noticias").Text;
                status = Campo<Label>(j, "status").Text;
                detalhe = Campo<Label>(j, "detalhe").Text;
                j.Close();
            };
            relogio.Start();
            Application.Run(j);
        });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // If the button never reaches INSTALAR within 60 seconds the thread is still running and
        // the test fails.
        Assert.True(t.Join(60000));
        Assert.Contains("Servidor de testes no ar\n13/12/2026\n", noticias);
        Assert.Equal("Clique em INSTALAR para baixar o jogo.", status);
        Assert.StartsWith("Tamanho aproximado: 0 MB para baixar", detalhe);
    }

    [Fact]
    public void AvisaQueHaLauncherNovo()
    {
        File.WriteAllText(Path.Combine(site, "VeldeLix.exe"), "launcher novo");
        string ajustes = Path.Combine(site, "servidor.json");
        File.WriteAllText(ajustes, File.ReadAllText(ajustes).Replace("1.0.0.0", "9.1"));
        Teste();
        Assert.Contains("Existe uma versão nova do launcher (9.1). | Baixe em: " + url + "/VeldeLix.exe", Log());
    }

    [Fact]
    public void InstalaNumaPastaVazia()
    {
        // A first run into an empty folder must install from the package and remove the _download
        // folder afterwards.
        Assert.True(Teste());
        Assert.Contains("Instalando (descompactando)...", Log());
        ConfereIguaisAoSite();
        Assert.False(Directory.Exists(Jogo("_download")));
    }

    [Fact]
    public void AtualizaSoOQueMudouEGuardaOsPreservados()
    {
        Assert.True(Teste());
        // The appended line changes only this site file; the deleted local list must come back,
        // while the edited opcoes.ini is expected to keep the user's text.
        File.AppendAllText(Site("data/share/channellist.csv"), "3,Canal 3,127.0.0.1,7883\r\n");
        File.Delete(Jogo("data/share/loginlist.csv"));
        File.WriteAllText(Jogo("data/config/opcoes.ini"), "do usuário");
        // Clearing the captured requests leaves only the second run's requests to check.
        pedidos.GetStringBuilder().Clear();
        Assert.True(Teste());
        Assert.Equal(File.ReadAllBytes(Site("data/share/channellist.csv")), File.ReadAllBytes(Jogo("data/share/channellist.csv")));
        Assert.Equal(File.ReadAllBytes(Site("data/share/loginlist.csv")), File.ReadAllBytes(Jogo("data/share/loginlist.csv")));
        Assert.Equal("do usuário", File.ReadAllText(Jogo("data/config/opcoes.ini")));
        // No package request and no request for the unchanged game executable show that only
        // changed or missing files were fetched.
        Assert.DoesNotContain(".zip", pedidos.ToString());
        Assert.DoesNotContain("Dekaron", pedidos.ToString());
    }

    [Fact]
    public void VerificarAchaEConsertaArquivoEstragado()
    {
        Assert.True(Teste());
        string exe = Jogo("bin/Dekaron.exe");
        DateTime hora = File.GetLastWriteTimeUtc(exe);
        byte[] estragado = File.ReadAllBytes(exe);
        // Flipping one byte and restoring the write time keeps size and modification time equal,
        // so a normal run leaves the file corrupt, as asserted next.
        estragado[100] ^= 0xFF;
        File.WriteAllBytes(exe, estragado);
        File.SetLastWriteTimeUtc(exe, hora);
        Assert.True(Teste());
        Assert.Equal(estragado, File.ReadAllBytes(exe));
        // Only the run with --verificar is expected to detect the damaged file and restore it.
        Assert.Equal(0, typeof(Janela).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--teste", pasta, "--verificar" } }));
        ConfereIguaisAoSite();
    }

    [Fact]
    public void EnderecoProprioVaiParaAsListasEFica()
    {
        new Config { Servidor = url, EnderecoJogo = "127.0.0.9" }.Salvar();
        Assert.True(Teste());
        File.WriteAllText(Site("data/share/loginlist.csv"), "id,nome,endereco,porta\r\n1,Servidor 1,127.0.0.1,7990\r\n");
        Assert.True(Teste());
        foreach (string lista in new[] { "loginlist", "channellist" })
        {
            string[] linhas = File.ReadAllLines(Jogo("data/share/" + lista + ".csv"));
            Assert.All(linhas.Skip(1), l => Assert.Equal("127.0.0.9", l.Split(',')[2]));
        }
        Assert.Contains(",7880", File.ReadAllText(Jogo("data/share/loginlist.csv")));
    }

    [Fact]
    public void JogarAbreOJogoComOsArgumentosDoManifesto()
    {
        new Config { Servidor = url, EnderecoJogo = "127.0.0.9" }.Salvar();
        Janela j = new Janela();
        Assert.True(j.Teste(pasta, false));
        // Jogar is private, so it is called by reflection; the game should write jogo.log, polled
        // for up to 200 times 100 ms, or 20 seconds.
        Chamar(j, "Jogar");
        string log = Jogo("jogo.log");
        for (int i = 0; i < 200 && !File.Exists(log); i++) Thread.Sleep(100);
        Assert.Equal("/launcher /lang:pt | 127.0.0.9", File.ReadAllText(log).Trim());
    }

    [Fact]
    public void JogoAbertoImpedeAtualizar()
    {
        Directory.CreateDirectory(pasta);
        // A running copy of /bin/sleep under the game's executable name must make the update
        // refuse, so the game executable is never installed.
        File.Copy("/bin/sleep", Jogo("Dekaron"));
        using (Process jogo = Process.Start(Jogo("Dekaron"), "60"))
            try
            {
                Assert.True(Teste());
                Assert.Contains("O jogo está aberto. Feche-o para atualizar.", Log());
                Assert.False(File.Exists(Jogo("bin/Dekaron.exe")));
            }
            finally { jogo.Kill(); }
    }

    [Fact]
    public void PacoteParcialEhRetomadoECorrompidoEhBaixadoDeNovo()
    {
        Janela j = new Janela();
        // A first run into a separate folder only obtains the manifest, read from a private field,
        // to learn the package name.
        Assert.True(j.Teste(Path.Combine(raiz, "outra"), false));
        Dictionary<string, object> p = (Dictionary<string, object>)Campo<Dictionary<string, object>>(j, "manifesto")["pacote"];
        string arquivo = (string)p["arquivo"], parcial = Jogo("_download/" + arquivo + ".parcial");
        byte[] pacote = new WebClient().DownloadData(url + "/" + arquivo);
        Directory.CreateDirectory(Path.GetDirectoryName(parcial));

        // Writing half of the package should make the next run resume: a 1000-byte package must be
        // requested with "bytes=500-".
        File.WriteAllBytes(parcial, pacote.Take(pacote.Length / 2).ToArray());
        Assert.True(Teste());
        Assert.Contains("GET /" + arquivo + " bytes=" + pacote.Length / 2 + "-", pedidos.ToString());
        ConfereIguaisAoSite();

        Directory.Delete(pasta, true);
        Directory.CreateDirectory(Path.GetDirectoryName(parcial));
        // A full-length partial of zeros has the right size but wrong content, so the package must
        // be fetched again and installed correctly.
        File.WriteAllBytes(parcial, new byte[pacote.Length]);
        Assert.True(Teste());
        ConfereIguaisAoSite();
    }
}
