/*
 * Takes a snapshot of the primary screen's resolution and colour depth before the game starts and
 * compares it once the game exits, building user warnings and appending timestamped lines to
 * launcher.log in the game folder. AntesDeJogar returns the snapshot that DepoisDoJogo expects as
 * usada; passing null there skips the screen comparison.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DravaVex
{
    // verificação da tela antes e depois do jogo: o modo da área de trabalho deve voltar como estava
    static class ProtecaoTela
    {
        static readonly Size Minima = new Size(1024, 768); // a menor janela em que o jogo abre

        public class Tela
        {
            public int Largura, Altura, Cores;
            /// <summary>
            /// This text is also what DepoisDoJogo compares, so a change in width, height or colour
            /// depth all count as different.
            /// </summary>
            public override string ToString() { return Largura + "x" + Altura + " (" + Cores + " bits)"; }
        }

        static Tela Atual()
        {
            Screen s = Screen.PrimaryScreen;
            return new Tela { Largura = s.Bounds.Width, Altura = s.Bounds.Height, Cores = s.BitsPerPixel };
        }

        public static Tela AntesDeJogar(string pasta, out string aviso)
        {
            Tela t = Atual();
            Log(pasta, "tela antes do jogo: " + t);
            // Either dimension below the minimum warns: a 1280x720 screen warns because 720 is
            // under 768.
            aviso = t.Largura < Minima.Width || t.Altura < Minima.Height
                ? "Sua tela (" + t + ") é menor que a janela do jogo (" + Minima.Width + "x" + Minima.Height + "). Parte do jogo pode ficar fora da tela."
                : null;
            return t;
        }

        public static string DepoisDoJogo(string pasta, Tela usada, int codigo, TimeSpan duracao)
        {
            Log(pasta, "jogo fechou com código " + codigo + " depois de " + duracao.ToString(@"hh\:mm\:ss"));
            string msg = null;
            if (usada != null)
            {
                Tela agora = Atual();
                if (agora.ToString() != usada.ToString())
                    msg = "A tela estava em " + usada + " e agora está em " + agora + ". Ajuste a resolução nas configurações do Windows.";
            }
            // The exit-code message is appended after any screen message, separated by a blank
            // line; code 1 after 2 seconds adds the repair hint, code 1 after 30 minutes does not.
            if (codigo != 0)
                msg = (msg == null ? "" : msg + "\n\n") + "O jogo fechou com erro (código " + codigo + ")." +
                    (duracao.TotalSeconds < 10 ? " Ele fechou logo depois de abrir: use 'Verificar / reparar arquivos'." : "");
            return msg;
        }

        public static void Log(string pasta, string texto)
        {
            // Any failure to write, such as a missing game folder, is swallowed so logging never
            // stops the launch.
            try { File.AppendAllText(Path.Combine(pasta, "launcher.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + texto + "\r\n"); }
            catch { }
        }
    }
}
