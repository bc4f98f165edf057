/*
 * Tests that need no running server: config and index round-trips, the rules for the after-game
 * message, and test mode exiting with an error when the configured server cannot be reached.
 */
using System;
using System.IO;
using DravaVex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Basicos
{
    [Fact]
    public void ConfigEIndiceSobrevivemSalvarELer()
    {
        // The file uses bare newlines and a key with spaces around '='; Servidor is absent, so it
        // must keep its default.
        File.WriteAllText(Path.Combine(Config.Dir, "config.ini"), "Pasta=/jogo\nEnderecoJogo = 127.0.0.7\n");
        Config c = new Config();
        c.Ler();
        Assert.Equal("http://localhost:8080", c.Servidor);
        Assert.Equal("/jogo", c.Pasta);
        Assert.Equal("127.0.0.7", c.EnderecoJogo);
        c.Versao = "v2";
        c.Salvar();
        Config d = new Config();
        d.Ler();
        // After Salvar, a fresh Ler must give back all four fields, including the untouched
        // default.
        Assert.Equal(new[] { "http://localhost:8080", "/jogo", "v2", "127.0.0.7" }, new[] { d.Servidor, d.Pasta, d.Versao, d.EnderecoJogo });

        Indice i = new Indice();
        i.Itens["data\\A.txt"] = new[] { "data\\A.txt", "3", "100", "abc" };
        i.Salvar();
        Indice j = new Indice();
        j.Ler();
        // Looking the record up with different case must still find it, since the dictionary
        // ignores case.
        Assert.Equal(new[] { "data\\A.txt", "3", "100", "abc" }, j.Itens["DATA\\a.txt"]);
    }

    [Fact]
    public void DepoisDoJogoAvisaSoQuandoAlgoDeuErrado()
    {
        string pasta = Path.GetTempPath();
        string aviso;
        ProtecaoTela.Tela usada = ProtecaoTela.AntesDeJogar(pasta, out aviso);
        // A clean exit gives no message both with an unchanged screen and with no snapshot at all.
        Assert.Null(ProtecaoTela.DepoisDoJogo(pasta, usada, 0, TimeSpan.FromMinutes(30)));
        Assert.Null(ProtecaoTela.DepoisDoJogo(pasta, null, 0, TimeSpan.FromMinutes(30)));
        string erro = ProtecaoTela.DepoisDoJogo(pasta, usada, 1, TimeSpan.FromMinutes(30));
        Assert.Contains("código 1", erro);
        Assert.DoesNotContain("Verificar / reparar", erro);
        // The repair hint appears only when the game closed in under 10 seconds.
        Assert.Contains("Verificar / reparar", ProtecaoTela.DepoisDoJogo(pasta, usada, 1, TimeSpan.FromSeconds(2)));
        ProtecaoTela.Tela outra = new ProtecaoTela.Tela { Largura = 800, Altura = 600, Cores = 16 };
        // A made-up 800x600, 16-bit snapshot differs from the real screen, so the resolution
        // message names it.
        Assert.Contains("800x600", ProtecaoTela.DepoisDoJogo(pasta, outra, 0, TimeSpan.FromMinutes(30)));
    }

    [Fact]
    public void ModoTesteSemServidorTerminaComErro()
    {
        string log = Path.Combine(Config.Dir, "teste.log");
        File.Delete(log);
        // Nothing is expected to listen on port 9, so test mode cannot reach the server.
        new Config { Servidor = "http://127.0.0.1:9" }.Salvar();
        // Running Program.Main through the assembly's entry point checks the real exit code, boxed
        // as an object.
        object codigo = typeof(Janela).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--teste", Path.GetTempPath() } });
        Assert.Equal(1, codigo);
        Assert.Contains("FIM ERRO", File.ReadAllText(log));
    }
}
