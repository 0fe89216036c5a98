/*
 * Turns collider names into check point indices and steps through the point list with wraparound.
 * Names matching the exclusion pattern yield -1, which AddSurfaces skips.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Soltaza.Accessibility.Ui
{
    internal static class ScientificPointState
    {
        private static readonly Regex Exclusion = new Regex("nuki|nuke", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        /// <summary>
        /// The lazy quantifier matches a single digit, so "a12" yields "1".
        /// </summary>
        private static readonly Regex Number = new Regex(@"\d+?", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        internal static int ColliderIndex(string name)
        {
            if (Exclusion.IsMatch(name)) return -1;
            Match match = Number.Match(name);
            // The first digit minus one is the index: "hit3" gives 2. A name with no digit gives
            // 0.
            return match.Success ? int.Parse(match.Value, CultureInfo.InvariantCulture) - 1 : 0;
        }

        internal static int Next(int current, int direction, int count)
        {
            if (count <= 0) throw new ArgumentOutOfRangeException("count");
            if (direction != -1 && direction != 1) throw new ArgumentOutOfRangeException("direction");
            // A negative current starts from outside the list. With count 4: current -1 and
            // direction 1 give 0, direction -1 gives 3, and current 3 with direction 1 wraps to 0.
            return ((current < 0 ? (direction > 0 ? -1 : 0) : current) + direction + count) % count;
        }
    }
}
