// Stand-in (substituto) do jogo, que não pode ser tido aqui: não joga nada. Anota em jogo.log, na pasta
// em que foi aberto, os argumentos e o endereço da primeira linha de dados de data\share\loginlist.csv.
using System;
using System.IO;

static class Jogo
{
    static int Main(string[] args)
    {
        string lista = Path.Combine("data", "share", "loginlist.csv");
        if (!File.Exists(lista)) return 3;
        string[] linhas = File.ReadAllLines(lista);
        string endereco = linhas.Length > 1 ? linhas[1].Split(',')[2] : "";
        File.AppendAllText("jogo.log", string.Join(" ", args) + " | " + endereco + Environment.NewLine);
        return 0;
    }
}
