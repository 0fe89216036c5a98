/*
 * Decides whether the player's cells, given as six-bit dot masks, spell one of the fixed answers
 * accepted for the selected language.
 */
namespace Soltaza.Accessibility.Ui
{
    internal static class DyingMessageAnswers
    {
        /// <summary>
        /// Digit n sets bit n − 1, so "146" becomes 1 + 8 + 32 = 41, the same layout that
        /// DyingMessageState.Masks produces.
        /// </summary>
        private static int Mask(string dots) { int mask = 0; foreach (char d in dots) mask |= 1 << (d - '1'); return mask; }
        /// <summary>
        /// Cell counts must match exactly, so one extra empty cell at the end makes the answer
        /// fail.
        /// </summary>
        private static bool Equals(int[] actual, params string[] expected) { if (actual.Length != expected.Length) return false; for (int i=0;i<actual.Length;i++) if (actual[i]!=Mask(expected[i])) return false; return true; }
        internal static bool BaseAccept(Language language, int[] cells)
        {
            if (cells == null) return false;
            if (language == Language.UKBraille || language == Language.UKBrailleEasyRead)
            {
                if (Equals(cells, "13", "146") || Equals(cells, "125", "24")) return true;
                // The easy-read variant accepts the two UK answers plus two three-cell
                // alternatives.
                if (language == Language.UKBrailleEasyRead && (Equals(cells, "245", "2345", "5") || Equals(cells, "15", "16", "3"))) return true;
                return false;
            }
            if (language == Language.IPABraille) return Equals(cells, "1", "16", "1234");
            if (language == Language.ILBGilliesFrench) return Equals(cells, "126", "124", "14", "1345");
            // Every other language uses this three-cell answer.
            return Equals(cells, "15", "134", "1");
        }
    }
}
