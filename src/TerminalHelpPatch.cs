/*
 * Adds a BANK entry to the terminal's main help menu just before a node is loaded, by rewriting
 * the node's display text in a Harmony prefix that runs after other prefixes. The main help is
 * recognized by its MOONS, STORE, BESTIARY and OTHER sections. FindSectionEnd chooses where the
 * entry goes, after the OTHER section. Any exception is caught and logged at debug level, and the
 * original method still runs.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ELNEVEX.ScrapBank
{
    [HarmonyPatch(typeof(Terminal), "LoadNewNode", new Type[] { typeof(TerminalNode) })]
    internal static class TerminalHelpPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(TerminalNode node)
        {
            try
            {
                if (node == null || string.IsNullOrEmpty(node.displayText))
                {
                    return;
                }

                string helpText = node.displayText;
                // When the same node is loaded again, the earlier insertion is found here, so the
                // entry is never added twice.
                if (helpText.IndexOf(">BANK", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return;
                }

                // All four markers must be present, matched case-insensitively; a node that has
                // only some of them is left untouched.
                bool looksLikeMainHelp = helpText.IndexOf(">MOONS", StringComparison.OrdinalIgnoreCase) >= 0 &&
                                         helpText.IndexOf(">STORE", StringComparison.OrdinalIgnoreCase) >= 0 &&
                                         helpText.IndexOf(">BESTIARY", StringComparison.OrdinalIgnoreCase) >= 0 &&
                                         helpText.IndexOf(">OTHER", StringComparison.OrdinalIgnoreCase) >= 0;

                if (!looksLikeMainHelp)
                {
                    return;
                }

                int otherStart = helpText.IndexOf(">OTHER", StringComparison.OrdinalIgnoreCase);
                // Inserts just after the OTHER section; falls back to appending, on a line of its
                // own, when no section end is found or the section runs to the end of the text.
                int insertionPoint = FindSectionEnd(helpText, otherStart);

                // A point of -1 or exactly the text length both lead to appending, with a line
                // break added only when the text does not already end in one.
                if (insertionPoint >= 0 && insertionPoint < helpText.Length)
                {
                    node.displayText = helpText.Insert(
                        insertionPoint,
                        ">BANK\n스크랩 은행을 열고 저장/판매 명령어를 봅니다.\n\n");
                }
                else
                {
                    node.displayText = helpText +
                                       (helpText.EndsWith("\n") ? "" : "\n") +
                                       ">BANK\n스크랩 은행을 열고 저장/판매 명령어를 봅니다.\n\n";
                }
            }
            catch (Exception ex)
            {
                try
                {
                    Plugin.Log.LogDebug("Could not add BANK to terminal root menu: " + ex.Message);
                }
                catch
                {
                }
            }
        }

        // Returns the index just past the end of the section that begins at sectionStart, or -1
        // for an out-of-range start. For ">OTHER\nhint\n\n>X", the "\n\n" is found at 11, so this
        // returns 13, the start of ">X".
        private static int FindSectionEnd(string text, int sectionStart)
        {
            if (sectionStart < 0 || sectionStart >= text.Length)
            {
                return -1;
            }

            int lf = text.IndexOf("\n\n", sectionStart, StringComparison.Ordinal);
            if (lf >= 0)
            {
                return lf + 2;
            }

            // CRLF text has no "\n\n" pair, since its breaks alternate CR and LF, so it only
            // matches here.
            int crlf = text.IndexOf("\r\n\r\n", sectionStart, StringComparison.Ordinal);
            if (crlf >= 0)
            {
                return crlf + 4;
            }

            // With no blank line, the section is taken to be a heading line plus one description
            // line; if fewer lines follow, the text length is returned and the caller appends.
            int nl = text.IndexOf('\n', sectionStart);
            if (nl < 0)
            {
                return text.Length;
            }

            int nl2 = text.IndexOf('\n', nl + 1);
            if (nl2 < 0)
            {
                return text.Length;
            }

            return nl2 + 1;
        }
    }
}
