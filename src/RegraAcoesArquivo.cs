using System;
using System.IO;

namespace Architect
{
    // Grava primeiro num arquivo temporario e so depois substitui o arquivo final.
    internal static class RegraAcoesArquivo
    {
        internal static void Gravar(string arquivo, string conteudo, string backup = null)
        {
            // The temp file sits beside the target, so the swap stays on one volume.
            string tmp = arquivo + ".tmp";
            File.WriteAllText(tmp, conteudo);
            // File.Replace needs the destination to exist, so a first save moves the file instead.
            if (File.Exists(arquivo))
            {
                File.Replace(tmp, arquivo, backup, true);
            }
            else
            {
                File.Move(tmp, arquivo);
            }
        }
    }
}
