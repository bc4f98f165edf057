/*
 * Test base for xUnit, which builds a new instance per test and disposes it afterwards. The
 * constructor makes a unique temporary root, copies the site files, starts the server on a free
 * loopback port, saves a config pointing at it and deletes the cached index and test log; Dispose
 * stops the server and removes the root. The helpers resolve site and game paths and reach private
 * members of the window by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using DravaVex;
using DravaVex.Stubs;

// cada teste tem a sua cópia de stubs/site, servida pelo stand-in do servidor, e uma pasta de jogo vazia
public abstract class Base : IDisposable
{
    /// <summary>
    /// Resolved four folders above the test binaries' folder.
    /// </summary>
    static readonly string Origem = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/site"));
    protected readonly string raiz = Path.Combine(Path.GetTempPath(), "dravavex-teste-" + Guid.NewGuid().ToString("N"));
    protected readonly string site, pasta, url;
    protected readonly StringWriter pedidos = new StringWriter();
    readonly Servidor servidor;

    protected Base()
    {
        site = Path.Combine(raiz, "site");
        pasta = Path.Combine(raiz, "jogo");
        foreach (string f in Directory.GetFiles(Origem, "*", SearchOption.AllDirectories))
        {
            // Appending the suffix, which keeps its leading separator, to site reproduces each
            // subfolder before copying.
            Directory.CreateDirectory(Path.GetDirectoryName(site + f.Substring(Origem.Length)));
            File.Copy(f, site + f.Substring(Origem.Length));
        }
        // Port 0 lets the system pick an unused port, which is read and released so the server can
        // bind it.
        TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        url = "http://127.0.0.1:" + porta;
        // Console output is captured so tests can search the request lines the server prints.
        Console.SetOut(pedidos);
        servidor = new Servidor(site, porta);
        servidor.Iniciar();
        // Config and the index live in the shared per-user folder, which is why the test assembly
        // turns off parallel runs.
        new Config { Servidor = url }.Salvar();
        File.Delete(Path.Combine(Config.Dir, "indice.txt"));
        File.Delete(Path.Combine(Config.Dir, "teste.log"));
    }

    public void Dispose()
    {
        servidor.Parar();
        try { Directory.Delete(raiz, true); } catch { }
    }

    protected bool Teste(bool verificarTudo = false) { return new Janela().Teste(pasta, verificarTudo); }
    protected static string Log() { return File.ReadAllText(Path.Combine(Config.Dir, "teste.log")); }
    protected string Site(string rel) { return Path.Combine(site, "arquivos", rel); }
    protected string Jogo(string rel) { return Path.Combine(pasta, rel); }

    protected IEnumerable<string> ArquivosDoSite()
    {
        string r = Site("");
        // Yields paths relative to the site's arquivos folder, without a leading separator.
        foreach (string f in Directory.GetFiles(r, "*", SearchOption.AllDirectories)) yield return f.Substring(r.Length + 1);
    }

    protected static object Chamar(object o, string metodo)
    {
        // Invokes a private parameterless instance method; Campo below reads a private instance
        // field.
        return o.GetType().GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, null);
    }
    protected static T Campo<T>(object o, string nome)
    {
        return (T)o.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }
}
