/*
 * Loads an optional label file that users can edit, and checks it fully before use. The file must
 * name the expected game assembly hash and pass per-point checks on identifiers, region
 * attributes, polygon and languages. Only then are its labels indexed, and a point number and a
 * source location kept for each region key. Lookups return null while no file is loaded.
 */
using System.Xml;

namespace Soltaza.Accessibility.Ui;

internal sealed class InvestigationLabelFile {
    internal const string FileName = "investigation-labels.xml";
    private InvestigationLabelIndex _index;
    private readonly string _path;
    private readonly string _assemblyHash;
    private Dictionary<string, string> _numbers = new Dictionary<string, string>();
    private Dictionary<string, string> _locations = new Dictionary<string, string>();

    internal InvestigationLabelFile(string directory, string assemblyHash) {
        _path = Path.Combine(directory, FileName);
        _assemblyHash = assemblyHash;
    }

    internal bool Reload() {
        // A missing file is not an error: all previously loaded data is dropped and false is
        // returned.
        if (!File.Exists(_path)) { _index = null; _numbers.Clear(); _locations.Clear(); return false; }
        if (new FileInfo(_path).Length > 24L * 1024 * 1024) throw new InvalidDataException("Investigation label file exceeds 24 MiB.");
        var document = UiResources.LoadXml(_path);
        var root = document.DocumentElement;
        // The hash comparison ignores case, so upper- or lower-case hex both match.
        if (root == null || root.Name != "investigationLabels"
            || !string.Equals(root.GetAttribute("gameAssemblySha256"), _assemblyHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Investigation label file does not match the current game assembly.");
        var numbers = new Dictionary<string, string>();
        var locations = new Dictionary<string, string>();
        var identifiers = new HashSet<string>();
        foreach (XmlElement point in root.SelectNodes("point")) {
            var identifier = point.GetAttribute("id");
            if (identifier.Length == 0 || !identifiers.Add(identifier)) throw new InvalidDataException("Missing or duplicate editable point ID.");
            // Each of these six must parse as an unsigned integer. The background only has to be
            // non-empty, since it holds a sprite name.
            foreach (var name in new [] { "title", "scenario", "room", "message", "place", "item" })
                if (!uint.TryParse(point.GetAttribute(name), out _))
                    throw new InvalidDataException("Invalid region attribute: " + name);
            if (point.GetAttribute("background").Length == 0) throw new InvalidDataException("Missing background identity.");
            var vertices = point.GetAttribute("polygon").Split(',');
            // Eight comma-separated values form four x,y pairs, in the order
            // InvestigationLabels.Region writes them.
            if (vertices.Length != 8) throw new InvalidDataException("Expected four polygon vertices.");
            foreach (var vertex in vertices) if (!uint.TryParse(vertex, out _)) throw new InvalidDataException("Invalid polygon coordinate.");
            // The identity has the same colon-joined form as InvestigationLabelIndex keys, so the
            // number, location and label lookups all use one context and region string.
            var region = Identity(point);
            if (numbers.ContainsKey(region)) throw new InvalidDataException("Duplicate editable point identity.");
            numbers.Add(region, identifier);
            locations.Add(region, point.GetAttribute("chapter") + " / " + point.GetAttribute("script") + " / " + point.GetAttribute("symbol"));
            var cultures = new HashSet<string>();
            var empty = new List<XmlElement>();
            foreach (XmlElement text in point.SelectNodes("text")) {
                var culture = text.GetAttribute("culture");
                if (Array.IndexOf(new [] { "zh-Hans", "zh-Hant", "en", "ja", "fr", "de", "ko", "pt-BR", "es-419" }, culture) < 0 || !cultures.Add(culture))
                    throw new InvalidDataException("Invalid or duplicate language: " + identifier);
                // Blank texts are collected and removed after the loop, not rejected. The index
                // then has no label for that culture instead of throwing. A text over 1000
                // characters fails the whole load.
                if (text.InnerText.Trim().Length == 0) empty.Add(text);
                else if (text.InnerText.Length > 1000) throw new InvalidDataException("Investigation label exceeds 1000 characters: " + identifier);
            }
            foreach (var text in empty) point.RemoveChild(text);
        }
        // The fields are assigned only after every check and the index build succeed, so a throw
        // anywhere above keeps the previously loaded data.
        _index = new InvestigationLabelIndex(document);
        _numbers = numbers;
        _locations = locations;
        return true;
    }

    internal static string Identity(XmlElement point) {
        return InvestigationLabelIndex.Context(point.GetAttribute("title"), point.GetAttribute("scenario"), point.GetAttribute("room"), point.GetAttribute("background"))
            + ":" + InvestigationLabelIndex.Region(point.GetAttribute("message"), point.GetAttribute("place"), point.GetAttribute("item"), point.GetAttribute("polygon"));
    }

    internal string Get(string context, string region, string culture) { return _index?.Get(context, region, culture); }
    /// <summary>
    /// Both lookups use the context:region key, and a null context gives null.
    /// </summary>
    internal string Location(string context, string region) { string value; return context != null && _locations.TryGetValue(context + ":" + region, out value) ? value : null; }
    internal string Number(string context, string region) { string value; return context != null && _numbers.TryGetValue(context + ":" + region, out value) ? value : null; }
}
