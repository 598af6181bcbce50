/*
 * Keeps a done or not-done flag for each fixed checklist task, in a separate text file per open
 * Revit document. Every call resolves the file again through GetFilePath, which also creates the
 * folder if needed. LoadChecklist always returns the tasks of ChecklistItems in their fixed order
 * and fills in saved flags that match by exact text. SaveChecklist writes whatever pairs it
 * receives, so those pairs decide what the next load can match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;

namespace App.Electrical
{
    /// <summary>
    /// Persistência do checklist de tarefas.
    ///
    /// O estado de conclusão de cada tarefa é vinculado ao projeto/arquivo Revit
    /// aberto, de modo que cada projeto guarde seu próprio progresso.
    ///
    /// Estratégia de armazenamento:
    ///   - Um arquivo texto por projeto em %AppData%\BrasaVo\Checklists\{hash}.txt.
    ///   - Chave = MD5 do caminho do arquivo (ou, para projeto ainda não salvo, do
    ///     título do documento).
    ///   - Formato: uma linha por tarefa: "1|Inserir Arquitetura" ou
    ///     "0|Inserir Arquitetura". O texto é usado como chave estável; tarefas
    ///     desconhecidas são ignoradas ao reler.
    /// </summary>
    public static class ChecklistStorage
    {
        // Ordem e textos fixos das tarefas.
        public static readonly string[] ChecklistItems = new[]
        {
            "Inserir Arquitetura",
            "Organizar as Plantas Baixas",
            "Criar espaços",
            "Posicionar luminárias e interruptores",
            "Conectar chaveamento dos interruptores",
            "Posicionar tomadas",
            "Posicionar pontos de força",
            "Posicionar QD",
            "Criar tabela de paineis",
            "Posicionar medidor de energia",
            "Taguear Tomadas e Luminárias",
            "Criar circuitos",
            "Modelar eletrodutos",
            "Checar conexões",
            "Dimensionar QD",
            "Documentar fiação",
            "Gerar Quantitativo de Cabos",
            "Dimensionar eletrodutos",
            "Criar diagrama Unifilar e Multifilar",
            "Gerar 3D do Quadro Elétrico",
            "Finalizar folhas de impressão",
        };

        // Pasta dedicada; criada sob demanda.
        private static string GetStorageDir()
        {
            // ApplicationData is the current user's roaming application data folder.
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BrasaVo", "Checklists");
            // This does nothing if the folder already exists, so it is safe to run on every load
            // and save.
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Chave estável por projeto: MD5 hex minúsculo do caminho (ou título, se
        /// o projeto ainda não tiver arquivo salvo).
        /// </summary>
        private static string GetProjectKey(Document doc)
        {
            // A saved project's key depends on its full path, so moving or renaming the file
            // starts an empty checklist. Unsaved documents with the same title share one file.
            string k = !string.IsNullOrEmpty(doc.PathName) ? doc.PathName : doc.Title;
            using var md5 = System.Security.Cryptography.MD5.Create();
            // "untitled" is used only if the title is also null.
            byte[] hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(k ?? "untitled"));
            var sb = new System.Text.StringBuilder();
            // The 16 hash bytes become 32 lowercase hex characters, which form the file name.
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        private static string GetFilePath(Document doc) =>
            Path.Combine(GetStorageDir(), GetProjectKey(doc) + ".txt");

        /// <summary>
        /// Lê o estado salvo do projeto, preservando a ordem canônica das tarefas.
        /// Tarefas desconhecidas no arquivo são ignoradas; tarefas ausentes
        /// retornam como não marcadas.
        /// </summary>
        public static List<KeyValuePair<string, bool>> LoadChecklist(Document doc)
        {
            var resultado = new List<KeyValuePair<string, bool>>();
            var salvo = new Dictionary<string, bool>();
            string path = GetFilePath(doc);
            if (File.Exists(path))
            {
                foreach (var linha in File.ReadAllLines(path, System.Text.Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(linha)) continue;
                    int sep = linha.IndexOf('|');
                    // Lines with no '|' or starting with '|' are skipped.
                    if (sep <= 0) continue;
                    string flag = linha.Substring(0, sep);
                    // The task text is everything after the first '|'. It is matched exactly
                    // against ChecklistItems: case and spaces count.
                    string texto = linha.Substring(sep + 1);
                    // Only the flag "1" means done. If a task appears twice, the later line wins.
                    salvo[texto] = (flag == "1");
                }
            }
            // The result always has one entry per item in ChecklistItems, 21 in all; tasks missing
            // from the file come back unchecked.
            foreach (string tarefa in ChecklistItems)
            {
                bool marcada = salvo.TryGetValue(tarefa, out bool v) && v;
                resultado.Add(new KeyValuePair<string, bool>(tarefa, marcada));
            }
            return resultado;
        }

        /// <summary>Grava o estado (pares "1|Texto"/"0|Texto"), uma linha por tarefa.</summary>
        public static void SaveChecklist(Document doc, IEnumerable<KeyValuePair<string, bool>> estado)
        {
            string path = GetFilePath(doc);
            var sb = new System.Text.StringBuilder();
            // Pairs are written in the order given and are not filtered; texts that are not in
            // ChecklistItems are written but ignored when loading.
            foreach (var kv in estado)
                sb.Append(kv.Value ? "1|" : "0|").AppendLine(kv.Key);
            // The whole file is replaced on each save.
            File.WriteAllText(path, sb.ToString(), System.Text.Encoding.UTF8);
        }
    }
}
