using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PriveVex.Services
{
    /// <summary>
    /// Lógica pura de "este processo em execução parece ser deste jogo?" — extraída do
    /// ProcessDetectionService pra ser testável sem rodar no Windows.
    ///
    /// Compara palavras do nome do jogo vs palavras do nome do processo, ignorando
    /// palavras curtas/comuns ("the", "of", "edition", "client", "win64"...).
    /// </summary>
    internal static class FuzzyProcessCandidates
    {
        /// <summary>
        /// Compared case-insensitively, though Tokenize already lowercases.
        /// </summary>
        private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
        {
            "the", "of", "and", "game", "games", "edition", "client", "server", "win64",
            "win32", "shipping", "app", "launcher", "beta", "demo"
        };

        /// <summary>
        /// Tokeniza um nome (de processo ou de jogo) em palavras minúsculas, separando camelCase
        /// ("BlackOps" → black ops) e descartando palavras muito curtas (&lt;4 chars) e stop words.
        /// </summary>
        public static List<string> Tokenize(string name)
        {
            // Null or blank names give no tokens, which makes IsFuzzyCandidate return false.
            if (string.IsNullOrWhiteSpace(name))
                return new List<string>();

            // Splits only at a lowercase letter or digit followed by an uppercase letter, so
            // "BlackOps3" gives "black" and "ops3", while all-caps "VALORANT" stays one token.
            // Tokens under 4 characters are then dropped, so "ops" alone would vanish.
            return Regex.Replace(name, @"([a-z0-9])([A-Z])", "$1 $2")
                .Split(new[] { ' ', '-', '_', '(', ')', ':', ',', '.', '\'' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim().ToLowerInvariant())
                .Where(t => t.Length >= 4 && !StopWords.Contains(t))
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// True se o processo em execução é candidato fuzzy do jogo: algum token do nome do
        /// jogo casa (igualdade ou containment, bidirecional) com algum token do nome do
        /// processo. O processo exatamente igual ao registrado não é candidato fuzzy.
        /// "Epic Games Launcher" como "launchpad" compartilha no máximo "games", que é
        /// stop word → não é candidato.
        /// </summary>
        public static bool IsFuzzyCandidate(string candidateProcessName, string gameName, string? registeredProcessName)
        {
            // Blank process names are never candidates.
            if (string.IsNullOrWhiteSpace(candidateProcessName))
                return false;

            // já é o exato registrado/enrolado — processado à parte, não é fuzzy
            if (string.Equals(candidateProcessName, registeredProcessName, StringComparison.OrdinalIgnoreCase))
                return false;

            // A process name made only of short or stop words, such as "Win64-Shipping", has no
            // tokens and is rejected.
            var candTokens = Tokenize(candidateProcessName);
            if (candTokens.Count == 0)
                return false;

            var gameTokens = Tokenize(gameName);
            if (gameTokens.Count == 0)
                return false;

            // Containment works in both directions: game "Valorant" gives "valorant", and process
            // "VALORANT-Win64-Shipping" gives "valorant", which matches.
            return gameTokens.Any(gt => candTokens.Any(ct => ct.Contains(gt) || gt.Contains(ct)));
        }
    }
}
