/*
 * Supplies investigation labels for the current screen from an embedded label document, with the
 * editable label file taking priority. The constructor checks that each game file listed as a
 * source still has its recorded SHA-256 hash, and throws if one changed. Context and Region turn
 * live game state into the key strings the label data uses. Get adds the text of a visible seal
 * sprite when the embedded data describes one.
 */
using System.Globalization;
using System.Xml;

namespace Soltaza.Accessibility.Ui;

internal sealed class InvestigationLabels {
    private readonly InvestigationLabelIndex _index;
    private readonly InvestigationLabelFile _editable;

    internal InvestigationLabels(string directory) {
        var document = UiResources.EmbeddedXml("Soltaza.Accessibility.InvestigationLabels.xml");
        foreach (XmlElement source in document.SelectNodes("/investigationLabels/source")) {
            string hash;
            using (var stream = File.OpenRead(Path.Combine(Application.streamingAssetsPath, source.GetAttribute("path"))))
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
                hash = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "");
            if (!string.Equals(hash, source.GetAttribute("sha256"), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Investigation label source fingerprint changed: " + source.GetAttribute("path"));
        }
        _index = new InvestigationLabelIndex(document);
        _editable = new InvestigationLabelFile(directory, UiResources.Embedded("Soltaza.Accessibility.GameAssembly.sha256").Trim());
        // A failing editable file is logged and left unloaded, so embedded labels still work. A
        // failed source check above, by contrast, throws out of the constructor.
        try { _editable.Reload(); }
        catch (Exception error) { UiRuntime.Safe("investigation-label-file", r => r.LogReadFailure("investigation-label-file", error)); }
    }

    internal string Context() {
        if (bgCtrl.instance == null || GSStatic.global_work_ == null) return null;
        var background = (SpriteRenderer)NativeFields.Get(bgCtrl.instance, "sprite_renderer_");
        // A hidden, flipped or sprite-less background gives no context, and every lookup returns
        // null for a null context.
        if (background == null || !background.enabled || !background.gameObject.activeInHierarchy || background.sprite == null || background.flipX || background.flipY) return null;
        var global = GSStatic.global_work_;
        return InvestigationLabelIndex.Context(((int)global.title).ToString(CultureInfo.InvariantCulture), global.scenario.ToString(CultureInfo.InvariantCulture),
            global.Room.ToString(CultureInfo.InvariantCulture), background.sprite.name);
    }

    internal static string Region(INSPECT_DATA data) {
        // For example, message 4, place 0, item 7 and corners (10,20),(30,20),(30,40),(10,40) give
        // "4:0:7:10,20,30,20,30,40,10,40".
        var polygon = Array.ConvertAll(new[] { data.x0, data.y0, data.x1, data.y1, data.x2, data.y2, data.x3, data.y3 }, number => number.ToString(CultureInfo.InvariantCulture));
        return InvestigationLabelIndex.Region(data.message.ToString(CultureInfo.InvariantCulture), data.place.ToString(CultureInfo.InvariantCulture), data.item.ToString(CultureInfo.InvariantCulture),
            string.Join(",", polygon));
    }

    internal bool Reload() { return _editable.Reload(); }
    internal string Number(string context, INSPECT_DATA data) { return _editable.Number(context, Region(data)); }
    internal string Location(string context, INSPECT_DATA data) { return _editable.Location(context, Region(data)); }
    internal string Get(string context, INSPECT_DATA data) {
        // For each culture, an editable label wins over the embedded one. Visible seal text comes
        // only from the embedded data.
        string region = Region(data), text = _editable.Get(context, region, UiResources.Culture()) ?? _index.Get(context, region, UiResources.Culture());
        if (text == null || !_index.HasVisibleText(context, region) || bgCtrl.instance == null) return text;
        // Seals are checked in list order. The first active, visible seal whose id and sprite name
        // have a text wins, and that text is formatted with the label into the
        // investigation.visible-text message.
        foreach (bgCtrl.SealData seal in (System.Collections.IList)NativeFields.Get(bgCtrl.instance, "seal_list_")) {
            var sprite = seal.sprite_;
            if (seal.active && sprite != null && sprite.enabled && sprite.gameObject.activeInHierarchy && sprite.color.a > 0 && sprite.sprite != null) {
                var visible = _index.VisibleText(context, region, seal.id_, sprite.sprite.name);
                if (visible != null) return string.Format(UiRuntime.Current.Messages.Get("investigation.visible-text"), text, visible);
            }
        }
        return text;
    }
}
