using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace Architect
{
    // O estado do Architect ficava numa subpasta da pasta de configuração; dali em diante ele é
    // gravado em <pasta do jogo>/Architect.
    internal static class PastaDoJogo
    {
        // Marca gravada na pasta antiga depois da cópia, para que a migração rode uma vez só.
        private const string Marca = "migrado-para-pasta-do-jogo.txt";

        // Arquivos só de log: não são copiados para a pasta nova.
        private static readonly HashSet<string> SoLog = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "architect-rastro.txt",
            "architect-presos.txt",
        };

        // onde o Architect grava dali em diante, e onde olhar antes disso.
        internal static string Estado(string raizJogo) { return Path.Combine(raizJogo, "Architect"); }
        internal static string Antiga(string config) { return Path.Combine(config, "Architect"); }

        // Copia, sem apagar, o que já foi escrito na pasta antiga.
        //
        // Arquivos que já existem no destino não são sobrescritos, e os da pasta antiga ficam lá
        // sem ser tocados. Devolve quantos arquivos foram copiados.
        internal static int Migrar(string config, string raizJogo)
        {
            string origem = Antiga(config);
            string destino = Estado(raizJogo);
            if (string.IsNullOrEmpty(config) || string.IsNullOrEmpty(raizJogo) || !Directory.Exists(origem)) { return 0; }
            // If both names resolve to the same folder, copying would target the files themselves,
            // so the method returns without writing a marker.
            if (string.Equals(Path.GetFullPath(origem).TrimEnd('\\', '/'),
                              Path.GetFullPath(destino).TrimEnd('\\', '/'),
                              StringComparison.OrdinalIgnoreCase)) { return 0; }
            if (File.Exists(Path.Combine(origem, Marca))) { return 0; }
            Directory.CreateDirectory(destino);
            int copiados = 0;
            string[] arquivos =
                Directory.GetFiles(origem, "*", SearchOption.AllDirectories);
            for (int i = 0; i < arquivos.Length; i++)
            {
                string de = arquivos[i];
                // GetFiles returns paths that start with origem as given, so cutting origem.Length
                // characters and the leading separator leaves the path relative to the old folder.
                string rel = de.Substring(origem.Length).TrimStart('\\', '/');
                if (SoLog.Contains(Path.GetFileName(de))
                    || string.Equals(Path.GetFileName(de), Marca, StringComparison.OrdinalIgnoreCase))
                { continue; }
                string para = Path.Combine(destino, rel);
                // Files already in the new folder are kept as they are and not counted, so a run
                // that stopped midway can resume without overwriting anything.
                if (File.Exists(para)) { continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(para));
                // arquivos de texto podem trazer caminhos absolutos da pasta antiga: esses são
                // regravados apontando para a pasta nova.
                string ext = Path.GetExtension(de).ToLowerInvariant();
                if (ext == ".txt" || ext == ".json" || ext == ".bak")
                {
                    string texto = File.ReadAllText(de);
                    string trocado = TrocarCaminhos(texto, origem, destino);
                    // Unchanged text goes through File.Copy below, which keeps the file's original
                    // bytes and encoding.
                    if (trocado != texto)
                    {
                        // UTF8 sem BOM
                        File.WriteAllText(para, trocado, new System.Text.UTF8Encoding(false));
                        copiados++;
                        continue;
                    }
                }
                File.Copy(de, para, false);
                copiados++;
            }
            // The marker is written only after every file has been handled, even when nothing was
            // copied. If the loop throws, no marker is written and the next run tries again.
            File.WriteAllText(Path.Combine(origem, Marca),
                "Estado do Architect copiado para " + destino + " em " + DateTime.Now.ToString("dd/MM/yyyy HH:mm")
                + ". Esta pasta não é mais usada.\n");
            return copiados;
        }

        // Troca a pasta antiga pela nova no texto, em três formas: como está, com as barras
        // invertidas escapadas (como no json) e URL-codificada.
        internal static string TrocarCaminhos(string texto, string velha, string nova)
        {
            string[][] pares =
            {
                new string[] { velha, nova },
                new string[] { velha.Replace("\\", "\\\\"), nova.Replace("\\", "\\\\") },
                new string[] { Uri.EscapeDataString(velha), Uri.EscapeDataString(nova) },
            };
            for (int i = 0; i < pares.Length; i++)
            {
                string[] par = pares[i];
                // An empty pattern would make IndexOf match at i every time, and Substituir would
                // never end.
                if (par[0].Length == 0) { continue; }
                texto = Substituir(texto, par[0], par[1]);
            }
            return texto;
        }

        private static string Substituir(string s, string de, string para)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int i = 0;
            while (true)
            {
                // The match ignores case, so "c:\jogo" in the text matches a folder "C:\Jogo".
                int j = s.IndexOf(de, i, StringComparison.OrdinalIgnoreCase);
                if (j < 0) { sb.Append(s, i, s.Length - i); break; }
                sb.Append(s, i, j - i).Append(para);
                i = j + de.Length;
            }
            return sb.ToString();
        }
    }
}
