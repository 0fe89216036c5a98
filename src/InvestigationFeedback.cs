/*
 * Keeps the state used to describe investigation screens. TopicHistory compares each list of topic
 * rows with the previous list for the same context, marking rows that became unread again and
 * reporting new rows. InvestigationFeedback tells its caller whether focus changed and whether a
 * blocked-movement edge should be reported, with a time limit per direction mask.
 * InvestigationLabelIndex parses a label XML document into lookups keyed by a colon-joined context
 * and region string. It returns translated labels and the text shown by visible seal sprites.
 */
using System.Xml;

namespace Soltaza.Accessibility.Ui;

internal sealed class TopicSnapshot { internal string Identity; internal bool Read, Updated, Locked; }

internal sealed class TopicHistory {
    private readonly Dictionary<string, Dictionary<string, TopicSnapshot>> _contexts = new Dictionary<string, Dictionary<string, TopicSnapshot>>();

    /// <summary>
    /// Writes Updated back into the caller's rows as well as into the stored copy. A row is updated
    /// when it is unread now but was read, or already updated, last time. Read then unread gives
    /// true, and it stays true on later commits until the row is read. The first commit for a
    /// context has nothing to compare, so it never marks updates or reports additions. Duplicate
    /// identities keep the last row.
    /// </summary>
    internal bool Commit(string context, IList<TopicSnapshot> rows) {
        Dictionary<string, TopicSnapshot> previous;
        var known = _contexts.TryGetValue(context, out previous);
        var current = new Dictionary<string, TopicSnapshot>();
        var rowAdded = false;
        foreach (var row in rows) {
            TopicSnapshot old = null;
            // A row missing from a known context's previous snapshot counts as an added row.
            // Rows that disappear are not detected.
            if (!(known && previous.TryGetValue(row.Identity, out old))) { old = null; if (known) rowAdded = true; }
            row.Updated = !row.Read && old != null && (old.Read || old.Updated);
            current[row.Identity] = new TopicSnapshot { Identity = row.Identity, Read = row.Read, Updated = row.Updated, Locked = row.Locked };
        }
        // The new snapshot replaces the old one whole, so a row that vanishes and later returns
        // counts as added again.
        _contexts[context] = current;
        return rowAdded;
    }

    internal void Clear() { _contexts.Clear(); }
}

internal sealed class InvestigationFeedback {
    private string _identity;
    private int _state = -1, _edge;
    private double _lastEdgeMilliseconds;
    internal bool Focus(string identity, int state) {
        // Returns true only when the identity or the state differs from the previous call.
        if (_identity == identity && _state == state) return false;
        _identity = identity;
        _state = state;
        return true;
    }

    internal bool Edge(int blockedDirections, double nowMilliseconds) {
        // A zero mask clears the remembered edge, so the next block is reported at once. Otherwise
        // it reports when the mask changes, the clock went backwards, or at least 600 ms passed
        // since the last report. With the same mask reported at 1000, a call at 1400 returns false
        // and one at 1600 returns true.
        if (blockedDirections == 0) { _edge = 0; return false; }
        if (_edge != blockedDirections || nowMilliseconds < _lastEdgeMilliseconds || nowMilliseconds - _lastEdgeMilliseconds >= 600) {
            _edge = blockedDirections;
            _lastEdgeMilliseconds = nowMilliseconds;
            return true;
        }
        return false;
    }

    internal void Clear() {
        _identity = null;
        _state = -1;
        _edge = 0;
        _lastEdgeMilliseconds = 0;
    }
}

internal sealed class InvestigationLabelIndex {
    private readonly Dictionary<string, Dictionary<string, string>> _labels = new Dictionary<string, Dictionary<string, string>>();
    private readonly Dictionary<string, Dictionary<string, string>> _visibleText = new Dictionary<string, Dictionary<string, string>>();

    internal InvestigationLabelIndex(XmlDocument document) {
        foreach (XmlElement point in document.SelectNodes("/investigationLabels/point")) {
            var key = Context(point.GetAttribute("title"), point.GetAttribute("scenario"), point.GetAttribute("room"), point.GetAttribute("background"))
                + ":" + Region(point.GetAttribute("message"), point.GetAttribute("place"), point.GetAttribute("item"), point.GetAttribute("polygon"));
            var translations = new Dictionary<string, string>();
            foreach (XmlElement text in point.SelectNodes("text")) {
                var culture = text.GetAttribute("culture");
                // Each text needs a non-empty culture, non-blank content and a culture unique
                // within the point. The key joins eight colon-separated parts, so two points with
                // the same parts are rejected as duplicates.
                if (culture.Length == 0 || text.InnerText.Trim().Length == 0 || translations.ContainsKey(culture))
                    throw new InvalidDataException("Invalid investigation label language: " + point.GetAttribute("id"));
                translations.Add(culture, text.InnerText);
            }
            if (_labels.ContainsKey(key)) throw new InvalidDataException("Duplicate investigation region label: " + point.GetAttribute("id"));
            _labels.Add(key, translations);
            foreach (XmlElement group in point.SelectNodes("visibleText")) {
                var texts = new Dictionary<string, string>();
                foreach (XmlElement sprite in group.SelectNodes("sprite")) texts.Add(sprite.GetAttribute("name"), sprite.InnerText);
                // Visible-text groups are keyed by the point key plus the group's seal attribute,
                // and map a sprite name to its text. A repeated group or sprite name makes Add
                // throw.
                _visibleText.Add(key + ":" + group.GetAttribute("seal"), texts);
            }
        }
    }

    internal bool HasVisibleText(string context, string region) {
        // Only seal "1" is checked, so a point whose groups use only other seal values reports no
        // visible text.
        return context != null && _visibleText.ContainsKey(context + ":" + region + ":1");
    }

    internal string VisibleText(string context, string region, int seal, string sprite) {
        Dictionary<string, string> labels;
        string text;
        return context != null && _visibleText.TryGetValue(context + ":" + region + ":" + seal.ToString(System.Globalization.CultureInfo.InvariantCulture), out labels)
            && labels.TryGetValue(sprite, out text) ? text : null;
    }

    internal static string Context(string title, string scenario, string room, string background) {
        return title + ":" + scenario + ":" + room + ":" + background;
    }

    internal static string Region(string message, string place, string item, string polygon) {
        return message + ":" + place + ":" + item + ":" + polygon;
    }

    internal string Get(string context, string region, string culture) {
        Dictionary<string, string> translations;
        string text;
        // A null context, an unknown key or a missing culture all give null; there is no fallback
        // to another culture.
        return context != null && _labels.TryGetValue(context + ":" + region, out translations) && translations.TryGetValue(culture, out text) ? text : null;
    }
}
