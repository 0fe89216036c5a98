/*
 * Shared helpers and screen handlers that turn native title, start-prompt and loading UI state
 * into speech. UiResources loads XML without DTDs or external resolution, looks up private game
 * fields by reflection, and reduces native text to plain strings; it throws InvalidDataException
 * when text is missing, hidden or unverifiable. UiMessages and ControlGlyphs map message keys and
 * key-icon sprites to text for the current game language. The handlers receive native
 * notifications through their internal methods, apply visibility and duplicate gates, and pass
 * text to the runtime's speech output or report failures through ReadFailure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using UnityEngine;
using UnityEngine.UI;

namespace Soltaza.Accessibility.Ui {
/// <summary>
/// Helpers throw rather than return defaults, so each handler's catch block decides how a failure
/// is reported.
/// </summary>
internal static class UiResources {
    /// <summary>
    /// DTD processing is prohibited and no resolver is set, so loaded XML cannot pull in external
    /// entities or files.
    /// </summary>
    internal static XmlReaderSettings XmlSettings() { return new XmlReaderSettings { ProhibitDtd = true, XmlResolver = null }; }
    internal static XmlDocument LoadXml(string path) { XmlDocument doc = new XmlDocument(); using (XmlReader r = XmlReader.Create(path, XmlSettings())) doc.Load(r); return doc; }
    internal static string Embedded(string name) {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
            if (s == null) throw new InvalidDataException("Missing embedded resource: " + name);
            using (StreamReader r = new StreamReader(s)) return r.ReadToEnd();
        }
    }
    internal static XmlDocument EmbeddedXml(string name) { XmlDocument doc = new XmlDocument(); using (StringReader s = new StringReader(Embedded(name))) using (XmlReader r = XmlReader.Create(s, XmlSettings())) doc.Load(r); return doc; }
    /// <summary>
    /// Searches the public and non-public instance fields declared on the type. A missing field
    /// throws at lookup time, so handlers that resolve fields in their field initializers fail when
    /// constructed rather than on first read.
    /// </summary>
    internal static FieldInfo Field(Type type, string name) { FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public); if (field == null) throw new MissingFieldException(type.FullName, name); return field; }
    internal static FieldInfo StaticField(Type type, string name) { FieldInfo field = type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public); if (field == null) throw new MissingFieldException(type.FullName, name); return field; }
    internal static string Culture() {
        // Returns en before global work exists, and for any language index outside 0 to 8.
        if (GSStatic.global_work_ == null) return "en";
        switch((int)GSStatic.global_work_.language) { case 0: return "ja"; case 1: return "en"; case 2: return "fr"; case 3: return "de"; case 4: return "ko"; case 5: return "zh-Hans"; case 6: return "zh-Hant"; case 7: return "pt-BR"; case 8: return "es-419"; default: return "en"; }
    }
    internal static string Plain(string text) {
        if (text == null) throw new InvalidDataException("Native text is null.");
        // Text that still holds a quad tag contains an inline image with no spoken form, so it is
        // refused instead of read.
        if (text.IndexOf("<quad", StringComparison.OrdinalIgnoreCase) >= 0) throw new InvalidDataException("Unresolved native inline glyph.");
        // Removes only b, i, size, color and material tags, with or without a value. For example,
        // <color=#fff>Start</color> becomes Start, and any other tag stays in the text.
        return Regex.Replace(text, "</?(?:b|i|size|color|material)(?:=[^<>]*)?>", "", RegexOptions.IgnoreCase);
    }
    internal static string TextValue(Text text) {
        // Checks the component, its enabled flag and the object's activity in the hierarchy, so
        // text under a hidden parent is rejected.
        if (text == null || !text.enabled || !text.gameObject.activeInHierarchy) throw new InvalidDataException("Native text object is not visible.");
        string value = text.supportRichText ? Plain(text.text) : text.text;
        // A value made only of whitespace also counts as empty.
        if (string.IsNullOrEmpty(value) || value.Trim().Length == 0) throw new InvalidDataException("Native text is empty.");
        return value;
    }
}
/// <summary>
/// Defaults apply when the settings file is absent, and any attribute left out keeps its default.
/// </summary>
internal sealed class UiSettings {
    internal bool Debug;
    internal bool TracePages;
    internal bool MainMenu = true;
    internal bool StartPrompt = true;
    internal bool LoadingStatus = true;
    internal int TraceBudget = 1024;
    internal static UiSettings Read(string directory) {
        UiSettings settings = new UiSettings();
        string path = Path.Combine(directory, "ui-settings.xml");
        if (!File.Exists(path)) return settings;
        XmlElement root = UiResources.LoadXml(path).DocumentElement;
        if (root == null || root.Name != "accessibility") throw new InvalidDataException("Invalid UI settings root.");
        settings.Debug = ReadBool(root, "debug", false);
        settings.TracePages = ReadBool(root, "tracePages", false);
        settings.MainMenu = ReadBool(root, "mainMenu", true);
        settings.StartPrompt = ReadBool(root, "startPrompt", true);
        settings.LoadingStatus = ReadBool(root, "loadingStatus", true);
        // int.Parse throws on a non-numeric value, and the range check below rejects values such
        // as 16 or 10000.
        if (root.HasAttribute("traceBudget")) settings.TraceBudget = int.Parse(root.GetAttribute("traceBudget"));
        if (settings.TraceBudget < 32 || settings.TraceBudget > 8192) throw new InvalidDataException("Trace budget outside 32..8192.");
        return settings;
    }
    private static bool ReadBool(XmlElement root, string name, bool fallback) {
        if (!root.HasAttribute(name)) return fallback;
        bool value;
        // bool.TryParse accepts true or false in any letter case; anything else, including an
        // empty attribute, throws.
        if (!bool.TryParse(root.GetAttribute(name), out value)) throw new InvalidDataException("Invalid flag: " + name);
        return value;
    }
}
internal sealed class UiMessages {
    /// <summary>
    /// Keys have the form culture:key and are compared ignoring case, so en:Enter and EN:enter are
    /// the same entry.
    /// </summary>
    private readonly Dictionary<string, string> _messages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    internal UiMessages() {
        XmlNodeList nodes = UiResources.EmbeddedXml("Soltaza.Accessibility.UiMessages.xml").SelectNodes("/messages/message");
        // Dictionary.Add throws on a duplicate culture and key pair, so a repeated message entry
        // stops construction.
        foreach (XmlElement node in nodes) _messages.Add(node.GetAttribute("culture") + ":" + node.GetAttribute("key"), node.InnerText);
    }
    /// <summary>
    /// Looks up the current game culture only, with no fallback to another language.
    /// </summary>
    internal string Get(string key) { string value; if (!_messages.TryGetValue(UiResources.Culture() + ":" + key, out value)) throw new InvalidDataException("Missing mod-owned message: " + key); return value; }
}
/// <summary>
/// A glyph entry with a text attribute is stored as literal text. Every other entry stores a
/// message key that is resolved through UiMessages on each lookup, so the wording follows the game
/// language at read time. Duplicate keys throw during construction.
/// </summary>
internal sealed class ControlGlyphs {
    private readonly UiMessages _messages; private readonly Dictionary<string, string> _literal = new Dictionary<string, string>(StringComparer.Ordinal), _symbols = new Dictionary<string, string>(StringComparer.Ordinal);
    internal ControlGlyphs(UiMessages messages) {
        _messages = messages;
        XmlNodeList nodes = UiResources.EmbeddedXml("Soltaza.Accessibility.ControlGlyphs.xml").SelectNodes("/glyphs/glyph");
        foreach (XmlElement node in nodes) {
            string key = node.GetAttribute("atlas") + ":" + node.GetAttribute("sprite");
            if (node.HasAttribute("text")) _literal.Add(key, node.GetAttribute("text")); else _symbols.Add(key, node.GetAttribute("message"));
        }
    }
    internal string Lookup(string atlas, string sprite) {
        string key = atlas + ":" + sprite, value;
        if (_literal.TryGetValue(key, out value)) return value;
        if (_symbols.TryGetValue(key, out value)) return _messages.Get(value);
        // An unknown atlas and sprite pair throws instead of speaking a raw sprite name.
        throw new InvalidDataException("Unverified native key icon: " + key);
    }
    internal string Read(AssetBundleSprite icon, out string identity) {
        if (icon == null || !icon.active || !icon.enabled || icon.obj == null || !icon.obj.activeInHierarchy) throw new InvalidDataException("Native key icon is not active.");
        // Uses the sprite renderer's sprite when one is present and falls back to the UI image.
        Sprite sprite = icon.sprite_renderer_ != null ? icon.sprite_renderer_.sprite : icon.image_ != null ? icon.image_.sprite : null;
        if (sprite == null) throw new InvalidDataException("Native key icon has no sprite.");
        // Accepts any icon under /menu/option/. Under /menu/common/ it accepts only the icons
        // named symbol_pc or symbol_xbox.
        if (icon.path_ != "/menu/option/" && (icon.path_ != "/menu/common/" || (icon.name_ != "symbol_pc" && icon.name_ != "symbol_xbox"))) throw new InvalidDataException("Unverified native icon asset path.");
        // The identity is the icon name and the sprite name joined by a colon. It is handed back
        // so callers can tell whether the icon changed between reads.
        identity = icon.name_ + ":" + sprite.name;
        string text;
        if (_literal.TryGetValue(identity, out text)) return text;
        if (_symbols.TryGetValue(identity, out text)) return _messages.Get(text);
        throw new InvalidDataException("Unverified native key icon: " + identity);
    }
}
/// <summary>
/// Tracks the main and exit selection plates of one bound title controller as Panel records. It
/// speaks the focused item when a plate is shown or commits a cursor move. Panels exist only
/// between Bind and Close for the same controller; events from other plates are traced and
/// otherwise ignored.
/// </summary>
internal sealed class TitleMenuHandler {
    private readonly UiRuntime _runtime;
    private mainTitleCtrl _owner;
    private Panel _mainPanel, _exitPanel;
    private readonly FieldInfo _main = UiResources.Field(typeof(mainTitleCtrl), "select_plate_"), _exit = UiResources.Field(typeof(mainTitleCtrl), "game_end_select_"), _items = UiResources.Field(typeof(titleSelectPlate), "select_list_"), _body = UiResources.Field(typeof(titleSelectPlate), "body_"), _offset = UiResources.Field(typeof(titleSelectPlate), "index_offset_"), _exitText = UiResources.Field(typeof(mainTitleCtrl), "message_text_list_"), _messageBody = UiResources.Field(typeof(messageBoxCtrl), "body_");
    private readonly MessageBoxLifecycle _messageBox = new MessageBoxLifecycle();
    internal TitleMenuHandler(UiRuntime runtime) { _runtime = runtime; }
    internal titleSelectPlate VisiblePlate() {
        // The exit plate is checked first, so it wins when both plates report as shown and active.
        if (_exitPanel != null && _exitPanel.Shown && _exitPanel.Owner != null && _exitPanel.Owner.body_active) return _exitPanel.Owner;
        return _mainPanel != null && _mainPanel.Shown && _mainPanel.Owner != null && _mainPanel.Owner.body_active ? _mainPanel.Owner : null;
    }
    internal bool Owns(titleSelectPlate plate) { return Find(plate) != null; }
    internal void Bind(mainTitleCtrl owner) { _owner = owner; _mainPanel = new Panel { Owner = (titleSelectPlate)_main.GetValue(owner) }; _exitPanel = new Panel { Owner = (titleSelectPlate)_exit.GetValue(owner), Exit = true }; _runtime.Trace("title_bound", owner.GetType().Name + " id=" + owner.GetInstanceID() + " mainPanel=" + Id(_mainPanel.Owner) + " exitPanel=" + Id(_exitPanel.Owner)); _runtime.Trace("title_startup_gates", "agreedPrivacy=" + GSStatic.summaryla_data.isAgreedPrivacyPolicy + " savedReleaseVersion=" + GSStatic.summaryla_data.releaseNoteVersion + " currentReleaseVersion=" + systemCtrl.instance.release_note_ver); }
    /// <summary>
    /// Matches by reference against the bound plates; any plate arriving while no controller is
    /// bound yields null.
    /// </summary>
    private Panel Find(titleSelectPlate owner) { if (owner == null || _owner == null) return null; if (_mainPanel != null && _mainPanel.Owner == owner) return _mainPanel; return _exitPanel != null && _exitPanel.Owner == owner ? _exitPanel : null; }
    internal void Hide(titleSelectPlate owner) { Panel panel = Find(owner); _runtime.Trace("title_hidden", Context(owner, panel)); if (panel != null) panel.Shown = false; }
    /// <summary>
    /// Bumping Generation lets the same logical item be spoken again after the list is rebuilt.
    /// </summary>
    internal void Rebuild(titleSelectPlate owner) { Panel panel = Find(owner); _runtime.Trace("title_rebuild", Context(owner, panel)); if (panel != null) { panel.Generation++; panel.Shown = false; } }
    /// <summary>
    /// A close for a controller other than the bound one is ignored.
    /// </summary>
    internal void Close(mainTitleCtrl owner) { _runtime.Trace("title_close", "incoming=" + Id(owner) + " bound=" + Id(_owner)); if (_owner != owner) return; _owner = null; _mainPanel = null; _exitPanel = null; }
    /// <summary>
    /// Clearing the last spoken position forces the next emit to speak even if the cursor did not
    /// move. The index passed is the visual index, cursor_no plus index_offset.
    /// </summary>
    internal void Shown(titleSelectPlate owner) { Panel panel = Find(owner); _runtime.Trace("title_shown_received", Context(owner, panel)); if (panel == null) return; panel.Shown = true; panel.LastLogical = -1; panel.LastGeneration = -1; Emit(panel, owner.cursor_no + (int)_offset.GetValue(owner), true); }
    /// <summary>
    /// A commit on a plate that is unknown or not shown is traced as rejected and not spoken.
    /// </summary>
    internal void Focus(titleSelectPlate owner, int index) { Panel panel = Find(owner); _runtime.Trace("title_commit_received", Context(owner, panel) + " committed=" + index); if (panel != null && panel.Shown) Emit(panel, index, false); else _runtime.Trace("title_rejected", "reason=" + (panel == null ? "unbound-owner" : "entry-not-shown") + " " + Context(owner, panel)); }
    internal void Requested(titleSelectPlate owner) { _runtime.Trace("title_cursor_requested", Context(owner, Find(owner))); }
    internal void IteratorCreated(titleSelectPlate owner, IEnumerator iterator) { _runtime.Trace("title_iterator_created", Context(owner, Find(owner)) + " iterator=" + (iterator == null ? "<null>" : iterator.GetType().FullName)); }
    internal void Entered(titleSelectPlate owner) { _runtime.Trace("title_entry_started", Context(owner, Find(owner))); }
    private static string Id(UnityEngine.Object value) { return value == null ? "<none>" : value.GetInstanceID().ToString(); }
    private string Context(titleSelectPlate owner, Panel panel) { return "incoming=" + Id(owner) + " mainOwner=" + Id(_owner) + " mainPanel=" + (_mainPanel == null ? "<unbound>" : Id(_mainPanel.Owner)) + " exitPanel=" + (_exitPanel == null ? "<unbound>" : Id(_exitPanel.Owner)) + " recognized=" + (panel != null) + " shown=" + (panel != null && panel.Shown); }
    private void Reject(string reason, Panel panel){ _runtime.Trace("title_rejected","reason="+reason+" "+Context(panel.Owner,panel)); }
    internal void MessageBoxOpened(messageBoxCtrl owner) { _messageBox.Open(owner); _runtime.Trace("title_messagebox_opened", "owner=" + Id(owner)); }
    internal void MessageBoxClosed(messageBoxCtrl owner) { _messageBox.Close(owner); _runtime.Trace("title_messagebox_closed", "owner=" + Id(owner)); }
    internal bool MessageBoxBlocks()
    {
        messageBoxCtrl owner=messageBoxCtrl.instance;
        if(owner==null)return false;
        GameObject body=(GameObject)_messageBody.GetValue(owner);
        // A box blocks only if this handler saw it opened and its body is both active itself and
        // active in the hierarchy.
        bool activeSelf=body!=null&&body.activeSelf, visible=body!=null&&body.activeInHierarchy, owned=_messageBox.IsOwned(owner), blocked=_messageBox.Blocks(owner,activeSelf,visible);
        _runtime.Trace("title_messagebox_gate","owner="+Id(owner)+" openedByNativeLifecycle="+owned+" activeSelf="+activeSelf+" activeInHierarchy="+visible+" blocked="+blocked);
        return blocked;
    }
    /// <summary>
    /// The gates run in this order: bound owner, visible title body, visible plate body, options
    /// closed, save/load closed, then no blocking message box. The committed index must equal
    /// cursor_no plus index_offset (for example, cursor 1 with offset 2 gives 3) and must name an
    /// active item. A repeat of the same logical item in the same generation is skipped. On first
    /// show, the exit panel prefixes its visible message lines, and main panel text comes from
    /// ImageText.MainHeader. The Say flag is false only for the main panel's first show. An
    /// exception resets the last position.
    /// </summary>
    private void Emit(Panel panel, int index, bool initial) { try { titleSelectPlate owner = panel.Owner; if (_owner == null || owner == null) { Reject("owner-invalid", panel); return; } if (!_owner.body_active || _owner.body == null || !_owner.body.activeInHierarchy) { Reject("main-body-hidden", panel); return; } if (!owner.body_active || !((GameObject)_body.GetValue(owner)).activeInHierarchy) { Reject("selection-body-hidden", panel); return; } if (optionCtrl.instance != null && optionCtrl.instance.is_open) { Reject("options-open", panel); return; } if (SaveLoadUICtrl.instance != null && SaveLoadUICtrl.instance.is_open) { Reject("save-load-open", panel); return; } if (MessageBoxBlocks()) { Reject("message-box-open-and-visible", panel); return; } int logical = owner.cursor_no, offset = (int)_offset.GetValue(owner); if (index != logical + offset) throw new InvalidDataException("Committed visual index does not match native logical selection."); List<titleSelectPlate.SelectPlate> items = (List<titleSelectPlate.SelectPlate>)_items.GetValue(owner); if (index < 0 || index >= items.Count || !items[index].active) throw new InvalidDataException("Native selected item is outside the active list."); if (panel.LastLogical == logical && panel.LastGeneration == panel.Generation) { Reject("same-logical-item-and-generation", panel); return; } string item = UiResources.TextValue(items[index].text_); string speechText = item; if (initial && panel.Exit) { StringBuilder header = new StringBuilder(); foreach (Text part in (List<UnityEngine.UI.Text>)_exitText.GetValue(_owner)) if (part != null && part.enabled && part.gameObject.activeInHierarchy && !string.IsNullOrEmpty(part.text)) { if (header.Length > 0) header.Append('\n'); header.Append(UiResources.TextValue(part)); } if (header.Length > 0) speechText = header + "\n" + item; } if (initial && !panel.Exit) speechText = ImageText.MainHeader(_owner, item); panel.LastLogical = logical; panel.LastGeneration = panel.Generation; _runtime.Trace("title_focus", "panel=" + (panel.Exit ? "exit" : "main") + " id=" + owner.GetInstanceID() + " logical=" + logical + " physical=" + index + " generation=" + panel.Generation + " shown=" + initial + " text=" + item); _runtime.Speech.Say(speechText, !initial || panel.Exit); } catch (Exception e) { panel.LastLogical = -1; panel.LastGeneration = -1; _runtime.ReadFailure("title-menu", e, "read_failed"); } }
    /// <summary>
    /// Generation counts rebuilds. LastLogical and LastGeneration hold the position last spoken,
    /// and -1 means nothing has been spoken yet.
    /// </summary>
    private sealed class Panel { internal titleSelectPlate Owner; internal bool Shown, Exit; internal int Generation, LastLogical = -1, LastGeneration = -1; }
}
/// <summary>
/// Remembers only the message box most recently opened. A later Open replaces the owner, and Open
/// with null leaves nothing owned.
/// </summary>
internal sealed class MessageBoxLifecycle
{
    private object _owner;
    private bool _opened;
    internal void Open(object owner)
    {
        _owner=owner;
        _opened=owner!=null;
    }
    internal void Close(object owner)
    {
        // Closing a box that is not the current owner leaves the state unchanged.
        if(_owner!=owner)return;
        _opened=false;
        _owner=null;
    }
    internal bool IsOwned(object owner){return _opened&&owner!=null&&_owner==owner;}
    internal bool Blocks(object owner,bool activeSelf,bool activeInHierarchy){return IsOwned(owner)&&activeSelf&&activeInHierarchy;}
}
/// <summary>
/// Speaks the start prompt template with its key-icon slot filled in. A new template is read one
/// frame after it is committed, using a coroutine on the host. Icon changes are read at once when
/// no read is pending. Each cancel raises the generation, which invalidates any pending read.
/// </summary>
internal sealed class StartPromptHandler : IDisposable {
    private readonly UiRuntime _runtime; private readonly MonoBehaviour _host; private readonly ControlGlyphs _glyphs; private readonly FieldInfo _icons = UiResources.Field(typeof(startCtrl), "key_icon_");
    private startCtrl _owner; private textKeyIconCtrl _controller; private string _template, _lastIdentity, _lastTemplate; private int _generation; private Coroutine _pending;
    internal StartPromptHandler(UiRuntime runtime, MonoBehaviour host) { _runtime = runtime; _host = host; _glyphs = new ControlGlyphs(runtime.Messages); }
    /// <summary>
    /// sameOwner is computed before the owner is replaced. When the same active owner recommits,
    /// the last identity and template are kept, so an unchanged prompt is not spoken again.
    /// </summary>
    internal void SourceCommitted(startCtrl owner, string template) { bool sameOwner = _owner != null && _owner == owner && _owner.push_active; Cancel(); _owner = owner; _controller = (textKeyIconCtrl)_icons.GetValue(owner); _template = template; if (!sameOwner) { _lastIdentity = null; _lastTemplate = null; } int generation = _generation; _pending = _host.StartCoroutine(ReadAfterNativeCommit(generation)); }
    /// <summary>
    /// Waiting one frame lets the native commit finish. A Cancel in between raises _generation, so
    /// the stale read is dropped.
    /// </summary>
    private IEnumerator ReadAfterNativeCommit(int generation) { yield return null; _pending = null; if (generation != _generation) yield break; ReadCurrent(false); }
    internal void KeyboardIconCommitted(textKeyIconCtrl owner) { if (_controller == owner && _pending == null) ReadCurrent(true); }
    /// <summary>
    /// Only the first key-icon slot is watched, which is the one ReadCurrent reads.
    /// </summary>
    internal void PadIconCommitted(textKeyIconCtrl.KeyIcon icon) { if (_controller != null && _controller.key_icon.Length > 0 && _controller.key_icon[0] == icon && _pending == null) ReadCurrent(true); }
    internal void Hidden(startCtrl owner, bool active) { if (!active && _owner == owner) { Cancel(); _owner = null; _controller = null; _template = null; } }
    /// <summary>
    /// Returns silently when the prompt is hidden or inactive, and skips speech when both the glyph
    /// identity and the template match the last spoken pair. The template must contain 【】, which is
    /// replaced by the icon's text. A failure is reported once per generation and clears the last
    /// pair, so the next successful read speaks.
    /// </summary>
    private void ReadCurrent(bool userInput) { if (_owner == null || _owner.body == null || !_owner.body.activeInHierarchy || !_owner.push_active || _controller == null || string.IsNullOrEmpty(_template)) return; try { string identity; string icon = _glyphs.Read(_controller.key_icon[0].icon, out identity); if (_lastIdentity == identity && _lastTemplate == _template) return; string text = UiResources.Plain(_template); if (!text.Contains("【】")) throw new InvalidDataException("Native continuation template has no verified icon slot."); text = text.Replace("【】", icon); _lastIdentity = identity; _lastTemplate = _template; _failedGeneration = -1; _runtime.Trace("start_prompt", "owner=" + _owner.GetInstanceID() + " glyph=" + identity + " text=" + text); _runtime.Speech.Say(text, userInput); } catch (Exception e) { if (_failedGeneration != _generation) { _failedGeneration = _generation; _lastIdentity = null; _lastTemplate = null; _runtime.ReadFailure("start-prompt", e, "start_unavailable"); } } }
    /// <summary>
    /// -1 means no failure has been reported, and each successful read resets it to that value.
    /// </summary>
    private int _failedGeneration = -1;
    /// <summary>
    /// The increment comes first so a pending coroutine is invalidated even when it cannot be
    /// stopped here.
    /// </summary>
    private void Cancel() { _generation++; if (_pending != null && _host != null) { _host.StopCoroutine(_pending); _pending = null; } }
    public void Dispose() { Cancel(); _owner = null; _controller = null; }
}
internal sealed class LoadingStatusHandler {
    /// <summary>
    /// Each Requested call starts a new request number. Visible then speaks at most once per
    /// request, and only for the owner named in the latest request.
    /// </summary>
    private readonly UiRuntime _runtime; private loadingCtrl _owner; private int _request; private loadingCtrl.Type _kind; private readonly FieldInfo _text = UiResources.Field(typeof(loadingCtrl), "text_"); private int _spoken = -1;
    internal LoadingStatusHandler(UiRuntime runtime) { _runtime = runtime; }
    internal void Requested(loadingCtrl owner, loadingCtrl.Type kind) { _owner = owner; _kind = kind; _request++; }
    /// <summary>
    /// _spoken is set before the text is read, so a request whose text is missing, hidden or fails
    /// to read is not retried on later visibility events.
    /// </summary>
    internal void Visible(loadingCtrl owner, bool active) { if (!active || owner == null || owner != _owner || _spoken == _request) return; _spoken = _request; try { Text text = (Text)_text.GetValue(owner); if (text == null || !text.gameObject.activeInHierarchy) return; string value = UiResources.TextValue(text); _spoken = _request; _runtime.Trace("loading_status", "owner=" + owner.GetInstanceID() + " kind=" + _kind + " request=" + _request + " text=" + value.Replace("\n", "\\n")); _runtime.Speech.Say(value, false); } catch (Exception e) { _runtime.ReadFailure("loading-status", e, "read_failed"); } }
}
}
