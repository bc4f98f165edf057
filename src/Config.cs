/*
 * Keeps the launcher's string settings in config.ini under the user's application data folder,
 * using reflection so each public instance field becomes one key=value line. Ler only overwrites
 * fields whose keys it finds, so field defaults stay in force for missing keys.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace DravaVex
{
    class Config
    {
        /// <summary>
        /// Creating the folder during static initialisation guarantees it exists before any read or
        /// write here or in Indice.
        /// </summary>
        public static readonly string Dir = Directory.CreateDirectory(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DravaVex")).FullName;
        static readonly string Arquivo = Path.Combine(Dir, "config.ini");

        public string Servidor = "http://localhost:8080";
        public string Site = "http://localhost:8080";
        public string Pasta = "";
        public string Versao = "";
        public string EnderecoJogo = "";

        public void Ler()
        {
            if (!File.Exists(Arquivo)) return;
            foreach (string linha in File.ReadAllLines(Arquivo))
            {
                int i = linha.IndexOf('=');
                // Lines without '=' or starting with it are skipped, and unknown or differently
                // cased names find no field and are ignored.
                FieldInfo f = i > 0 ? GetType().GetField(linha.Substring(0, i).Trim(), BindingFlags.Public | BindingFlags.Instance) : null;
                if (f != null) f.SetValue(this, linha.Substring(i + 1).Trim());
            }
        }

        public void Salvar()
        {
            // Every field is written, defaults included, so a later Ler restores all of them.
            File.WriteAllLines(Arquivo, GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Select(f => f.Name + "=" + f.GetValue(this)));
        }
    }
}
