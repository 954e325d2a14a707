/*
 * Collects an ordered, flat list of interpretation blocks. Level 1 is a section title, level 2 a
 * subsection with an optional body and retrograde flag, and level 0 a paragraph line.
 */
using System;
using System.Collections.Generic;
using SoulFormula.Astro;

namespace SoulFormula.Core
{
    sealed class BlockWriter
    {
        public readonly List<InterpretationBlock> Blocks = new List<InterpretationBlock>();

        public void Section(string title) { Blocks.Add(new InterpretationBlock { Level = 1, Text = title }); }
        public void Sub(string title, Body? body = null, bool retro = false)
        { Blocks.Add(new InterpretationBlock { Level = 2, Text = title, Body = body, Retrograde = retro }); }

        /// <summary>
        /// Splits multi-line text into one level-0 block per non-blank trimmed line. Null or
        /// whitespace-only text adds nothing.
        /// </summary>
        public void Text(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            foreach (var line in text.Replace("\r", "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                if (line.Trim().Length > 0) Blocks.Add(new InterpretationBlock { Level = 0, Text = line.Trim() });
        }
    }
}
