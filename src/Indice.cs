/*
 * Loads and saves the verification cache as tab-separated lines, one record per file, keyed by
 * relative path without regard to case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DravaVex
{
    // cache das verificações: caminho relativo -> { rel, tamanho, mtime (ticks), sha256 }
    class Indice
    {
        static readonly string Arquivo = Path.Combine(Config.Dir, "indice.txt");
        public Dictionary<string, string[]> Itens = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        public void Ler()
        {
            Itens.Clear();
            if (!File.Exists(Arquivo)) return;
            foreach (string linha in File.ReadAllLines(Arquivo))
            {
                string[] c = linha.Split('\t');
                // Lines that do not split into exactly four columns are dropped, and a repeated
                // path keeps its last line.
                if (c.Length == 4) Itens[c[0]] = c;
            }
        }

        public void Salvar()
        {
            // Only the values are written because each record already carries its key as the first
            // column.
            File.WriteAllLines(Arquivo, Itens.Values.Select(c => string.Join("\t", c)));
        }
    }
}
