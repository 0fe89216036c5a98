/*
 * Turns game sprites, key glyphs and native story message data into text for speech. ImageText
 * loads three embedded XML tables once, keyed as path + bundle + ":" + sprite, and throws when a
 * requested entry is absent. StoryTextDecoder walks a message ushort array from a cursor and
 * collects characters until it reaches a barrier opcode. StoryMessagesHandler is told of each
 * committed character. It decodes a new segment only when the cursor leaves the last decoded
 * range, and it prefixes a speaker name when ShouldSpeak allows. Text is held while
 * BeginMove/EndMove calls are nested and is flushed to Presentation or Speech when the depth
 * returns to zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using UnityEngine;
using UnityEngine.UI;

namespace Soltaza.Accessibility.Ui
{
    /// <summary>
    /// Static lookup tables, filled by the static constructor before first use and read-only
    /// afterwards.
    /// </summary>
    internal static class ImageText
    {
        /// <summary>
        /// Maps the numeric suffix of an "option_list_bg_9_" glyph sprite to text that KeyName
        /// returns as-is.
        /// </summary>
        static readonly Dictionary<int, string> KeyLiterals = new Dictionary<int, string>();
        /// <summary>
        /// Maps the same sprite number to a message key, which KeyName resolves through the runtime
        /// messages each time it is called.
        /// </summary>
        static readonly Dictionary<int, string> KeyMessages = new Dictionary<int, string>();
        /// <summary>
        /// Texts is keyed per sprite as path + bundle + ":" + sprite, for example "/GS1/BG/" + "b"
        /// + ":" + "s" gives "/GS1/BG/b:s". BundleTexts is keyed by path + bundle only and keeps
        /// the first text seen for that bundle.
        /// </summary>
        static readonly Dictionary<string, string> BundleTexts =
            new Dictionary<string, string>(StringComparer.Ordinal), Texts =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Holds an optional original text per sprite key, which Description appends after the
        /// localized description.
        /// </summary>
        static readonly Dictionary<string, string> Originals =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Holds descriptions keyed by sprite key + ":" + culture, so each culture of one image has
        /// its own entry.
        /// </summary>
        static readonly Dictionary<string, string> Descriptions =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, and int.Parse throws on a non-numeric sprite
        /// suffix. Either one makes type initialization fail, and every later use of ImageText then
        /// throws TypeInitializationException.
        /// </summary>
        static ImageText()
        {
            XmlDocument images = UiResources.EmbeddedXml(
                "Soltaza.Accessibility.ImageText.xml");
            foreach (XmlElement image in images.SelectNodes("/images/image"))
            {
                Texts.Add(image.GetAttribute("path") + image.GetAttribute("bundle") + ":" +
                    image.GetAttribute("sprite"), image.InnerText);
                // Document order decides which image of a bundle supplies the bundle-wide text
                // that SeriesName reads.
                if (!BundleTexts.ContainsKey(image.GetAttribute("path") +
                    image.GetAttribute("bundle")))
                    BundleTexts.Add(image.GetAttribute("path") +
                        image.GetAttribute("bundle"), image.InnerText);
            }

            XmlDocument glyphs = UiResources.EmbeddedXml("Soltaza.Accessibility.ControlGlyphs.xml");
            foreach (XmlElement glyph in glyphs.SelectNodes("/glyphs/glyph"))
            {
                string sprite = glyph.GetAttribute("sprite");
                // Skips every glyph that is not from that atlas or whose sprite lacks the numbered
                // prefix.
                if (glyph.GetAttribute("atlas") != "option_list_bg_9" ||
                    !sprite.StartsWith("option_list_bg_9_", StringComparison.Ordinal)) continue;
                // Takes the number after the prefix; "option_list_bg_9_12" yields 12.
                int native = int.Parse(sprite.Substring("option_list_bg_9_".Length));
                // A "text" attribute takes precedence over "message".
                if (glyph.HasAttribute("text")) KeyLiterals.Add(native, glyph.GetAttribute("text"));
                else KeyMessages.Add(native, glyph.GetAttribute("message"));
            }

            XmlDocument artwork = UiResources.EmbeddedXml("Soltaza.Accessibility.ArtworkDescriptions.xml");
            foreach (XmlElement image in artwork.SelectNodes("/descriptions/image"))
            {
                // Only the first "original" child is read, and it is optional.
                XmlElement original =
                    image.SelectSingleNode("original") as XmlElement;
                if (original != null)
                    Originals.Add(image.GetAttribute("path") + image.GetAttribute("bundle") +
                        ":" + image.GetAttribute("sprite"), original.InnerText);
                foreach (XmlElement text in image.SelectNodes("text"))
                    Descriptions.Add(image.GetAttribute("path") + image.GetAttribute("bundle") +
                        ":" + image.GetAttribute("sprite") + ":" +
                        text.GetAttribute("culture"), text.InnerText);
            }
        }

        /// <summary>
        /// Returns null for a missing, inactive, disabled or hidden sprite, or one with no sprite
        /// assigned. For a visible sprite with no table entry, Lookup throws instead.
        /// </summary>
        internal static string Read(AssetBundleSprite image)
        {
            if (image == null || !image.HasReference || !image.active || !image.enabled ||
                image.obj == null || !image.obj.activeInHierarchy) return null;
            // A SpriteRenderer, when present, wins over the UI Image.
            Sprite sprite = image.sprite_renderer_ != null ?
                image.sprite_renderer_.sprite : image.image_.sprite;
            return sprite == null ? null : Lookup(image.path_,
                ReplaceLanguage.GetFileName(image.path_, image.name_, -1), sprite.name);
        }

        /// <summary>
        /// Reads only the UI Image. Unlike the AssetBundleSprite overload, it does not test obj for
        /// null before reading activeInHierarchy.
        /// </summary>
        internal static string Read(AssetBundleSpriteImage image)
        {
            if (image == null || !image.HasReference || !image.active || !image.image_.enabled ||
                !image.obj.activeInHierarchy || image.image_.sprite == null) return null;
            return Lookup(image.path_,
                ReplaceLanguage.GetFileName(image.path_, image.name_, -1),
                image.image_.sprite.name);
        }

        /// <summary>
        /// Applies the same visibility guards as the Read overload above, then returns the
        /// culture-specific description instead of the short text.
        /// </summary>
        internal static string Describe(AssetBundleSpriteImage image)
        {
            if (image == null || !image.HasReference || !image.active || !image.image_.enabled ||
                !image.obj.activeInHierarchy || image.image_.sprite == null) return null;
            return Description(image.path_,
                ReplaceLanguage.GetFileName(image.path_, image.name_, -1),
                image.image_.sprite.name);
        }

        /// <summary>
        /// Throws on a miss rather than returning null, so a sprite without a table entry fails
        /// loudly rather than staying silent.
        /// </summary>
        internal static string Lookup(string path, string bundle, string sprite)
        {
            string text;
            if (!Texts.TryGetValue(path + bundle + ":" + sprite, out text))
                throw new InvalidOperationException("Image text has not been visually verified: " +
                    path + bundle + ":" + sprite);
            return text;
        }

        /// <summary>
        /// The index is zero-based: index 0 gives bundle "titlegs1" + language and path "/GS1/BG/".
        /// The dictionary indexer throws KeyNotFoundException when that bundle has no entry.
        /// </summary>
        internal static string SeriesName(int index)
        {
            string language = GSUtility.GetResourceNameLanguage(
                GSStatic.global_work_.language);
            string bundle = "titlegs" + (index + 1) + language;
            string path = "/GS" + (index + 1) + "/BG/";
            return BundleTexts[path + ReplaceLanguage.GetFileName(path, bundle, -1)];
        }

        /// <summary>
        /// The lookup uses the current UiResources.Culture(); the exception text names only path
        /// and bundle, not the sprite.
        /// </summary>
        internal static string Description(string path, string bundle, string sprite)
        {
            string text;
            if (!Descriptions.TryGetValue(path + bundle + ":" + sprite + ":" +
                UiResources.Culture(), out text))
                throw new InvalidOperationException("Image description has no audited source: " +
                    path + bundle);
            // Wraps the raw description in the "image.description" message format before any
            // original text is added.
            text = string.Format(UiRuntime.Current.Messages.Get("image.description"), text);
            string original;
            // When an original exists, it is formatted with "image.original" and joined after the
            // description.
            return Originals.TryGetValue(path + bundle + ":" + sprite, out original) ?
                NativeFields.Join(text,
                    string.Format(UiRuntime.Current.Messages.Get("image.original"), original)) :
                text;
        }

        /// <summary>
        /// sourceBundle, when given, replaces image.name_ as the bundle name in the key, while
        /// image.path_ and the sprite name stay as they are.
        /// </summary>
        internal static string Describe(AssetBundleSprite image, string sourceBundle = null)
        {
            if (image == null || !image.HasReference || !image.active || !image.enabled ||
                image.obj == null || !image.obj.activeInHierarchy) return null;
            Sprite sprite = image.sprite_renderer_ != null ?
                image.sprite_renderer_.sprite : image.image_.sprite;
            return sprite == null ? null : Description(image.path_,
                ReplaceLanguage.GetFileName(image.path_, sourceBundle ?? image.name_, -1),
                sprite.name);
        }

        /// <summary>
        /// Converts a KeyCode to its guide sprite number, checks literals first and then message
        /// keys, and throws when neither table has that number.
        /// </summary>
        internal static string KeyName(KeyCode key)
        {
            int sprite = keyGuideBase.GuideIcon.GetKeyCodeSpriteNum(key);
            string code;
            if (KeyLiterals.TryGetValue(sprite, out code)) return code;
            if (KeyMessages.TryGetValue(sprite, out code))
                return UiRuntime.Current.Messages.Get(code);
            throw new InvalidOperationException("Unverified physical key glyph.");
        }

        internal static string MainHeader(mainTitleCtrl owner, string selected)
        {
            object plate = NativeFields.Get(owner, "main_title_");
            string title =
                Read((AssetBundleSprite)NativeFields.Get(plate, "title_")),
                copyright =
                    Read((AssetBundleSprite)NativeFields.Get(plate, "copyright_"));
            string navigation = null;
            // Without a padCtrl instance no key names are read, and navigation stays null unless
            // Assistance provides one.
            if (padCtrl.instance != null)
            {
                titleSelectPlate select = (titleSelectPlate)NativeFields.Get(
                    owner, "select_plate_");
                List<string> keys = new List<string>();
                // Key order is left, right, then up, down; a plate that is both horizontal and
                // vertical lists all four.
                if ((bool)NativeFields.Get(select, "is_horizontal_"))
                {
                    keys.Add(KeyName(padCtrl.instance.GetKeyCode(KeyType.MOVE_L)));
                    keys.Add(KeyName(padCtrl.instance.GetKeyCode(KeyType.MOVE_R)));
                }
                if ((bool)NativeFields.Get(select, "is_vertical_") ||
                    select.is_title_with_game_end)
                {
                    keys.Add(KeyName(padCtrl.instance.GetKeyCode(KeyType.MOVE_U)));
                    keys.Add(KeyName(padCtrl.instance.GetKeyCode(KeyType.MOVE_D)));
                }
                navigation = string.Format(
                    UiRuntime.Current.Messages.Get("menu.navigation"),
                    string.Join("、", keys.ToArray()),
                    KeyName(padCtrl.instance.GetKeyCode(KeyType.ENTER)));
            }
            // Assistance receives the built hint, possibly null, and its result replaces it.
            if (UiRuntime.Current.Assistance != null)
                navigation = UiRuntime.Current.Assistance.AutomaticHint(
                    "title-navigation", navigation);
            return NativeFields.Join(title, selected, copyright, navigation);
        }
    }

    /// <summary>
    /// Decodes the native story bytecode into plain text segments.
    /// </summary>
    internal static class StoryTextDecoder
    {
        /// <summary>
        /// Start is the first word index decoded; End is the index where decoding stopped,
        /// exclusive.
        /// </summary>
        internal sealed class Segment
        {
            internal uint Start;
            internal uint End;
            internal string Text;
        }

        /// <summary>
        /// The nativePage check runs first; the fixed codes that follow also end a segment, and
        /// every other code is skipped as an ordinary opcode.
        /// </summary>
        internal static bool IsBarrier(ushort code, Func<ushort, bool> nativePage)
        {
            if (nativePage(code)) return true;
            switch (code)
            {
                case 4:
                case 13: case 14: case 17:
                case 19:
                case 22: case 23:
                case 24: case 25:
                case 28: case 31:
                case 33:
                case 40: case 41:
                case 42:
                case 44:
                case 52: case 53:
                case 54:
                case 73: case 74: case 76:
                case 78:
                case 84: case 85:
                case 87:
                case 92:
                case 94:
                case 100: case 105:
                case 106:
                case 108: case 109:
                case 113:
                case 116:
                case 117:
                case 120:
                case 122: case 123:
                case 124:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Characters are taken one word at a time; each opcode skips itself plus
        /// argumentCounts[code] argument words.
        /// </summary>
        internal static Segment Read(ushort[] data, uint start, ushort[] argumentCounts,
                                     Func<ushort, bool> nativePage, Func<int, string> inlineKey)
        {
            // Empty data or a start at or past the end throws rather than returning an empty
            // segment.
            if (data == null || argumentCounts == null || nativePage == null ||
                start >= data.Length) throw new System.IO.InvalidDataException(
                    "Invalid native message range.");
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            uint pc = start;
            while (pc < data.Length)
            {
                ushort code = data[pc];
                // Words above 0x80 are characters offset by 0x80: 0xC1 becomes 0x41, 'A'. Exactly
                // 0x80 falls through and is treated as an opcode.
                if (code > 0x80)
                {
                    text.Append((char)(code - 0x80));
                    pc++;
                    continue;
                }
                // The table bound is checked before the barrier test, so an unknown code throws
                // even where a barrier might follow.
                if (code >= argumentCounts.Length) throw new System.IO.InvalidDataException(
                    "Unknown native message opcode.");
                // A barrier stops decoding before its argument length is checked, so End points at
                // the barrier itself.
                if (IsBarrier(code, nativePage)) break;
                // For example, with argumentCounts[1] = 0, the data [0xC1, 0xC2, 0x01, 0x04] gives
                // "AB\n" and stops at index 3 on barrier 4.
                uint next = pc + 1u + argumentCounts[code];
                if (next > data.Length) throw new System.IO.InvalidDataException(
                    "Truncated native message arguments.");
                // Only 0x01 and 0x7F produce output; other non-barrier opcodes are consumed
                // silently.
                if (code == 0x01) text.Append('\n');
                else if (code == 0x7F)
                {
                    // With no inlineKey callback, 0x7F ends the segment like a barrier.
                    if (inlineKey == null) break;
                    text.Append(inlineKey(data[pc + 1]));
                }
                pc = next;
            }
            return new Segment { Start = start, End = pc, Text = text.ToString() };
        }
    }

    /// <summary>
    /// Speaks story text as the native message system commits characters, and rebuilds the visible
    /// board text for repeat and restore.
    /// </summary>
    internal sealed class StoryMessagesHandler : IDisposable
    {
        readonly UiRuntime _runtime;
        readonly ControlGlyphs _glyphs;
        /// <summary>
        /// Holds the work behind the queued text; each commit overwrites it, so the last work is
        /// the one checked at flush.
        /// </summary>
        MessageWork _pendingWork;
        /// <summary>
        /// Holds the nesting depth of BeginMove calls; text is queued while it is above zero.
        /// </summary>
        int _moveDepth;
        /// <summary>
        /// Each restore or clear increments this serial, so a deferred restore callback that
        /// captured an older value does nothing.
        /// </summary>
        int _restoreSerial;
        /// <summary>
        /// Holds, per work, the last decoded range, so commits of characters inside it are ignored.
        /// </summary>
        readonly Dictionary<MessageWork, Span> _spans = new Dictionary<MessageWork, Span>();
        /// <summary>
        /// Maps a name-plate sprite key to a speaker name; an empty name means no spoken speaker.
        /// </summary>
        readonly Dictionary<string, string> _names =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Holds queued segments, joined with newlines when EndMove flushes them.
        /// </summary>
        readonly List<string> _pending = new List<string>();
        /// <summary>
        /// Holds reflection handles into MdtData. The constructor throws if isPageCommand cannot be
        /// found.
        /// </summary>
        readonly FieldInfo _messageData = UiResources.Field(typeof(MdtData), "message_data_");
        readonly MethodInfo _pageCommand = typeof(MdtData).GetMethod("isPageCommand", BindingFlags.Instance |
            BindingFlags.NonPublic);
        readonly StorySpeakerState _speaker = new StorySpeakerState();
        /// <summary>
        /// Per board line, the character range that the native key-icon renderer filled with
        /// spacing for an icon.
        /// </summary>
        readonly Dictionary<Text, KeySlot> _renderedKeys = new Dictionary<Text, KeySlot>();

        /// <summary>
        /// A duplicate speaker key in the XML makes Dictionary.Add throw, so construction fails.
        /// </summary>
        internal StoryMessagesHandler(UiRuntime runtime)
        {
            _runtime = runtime;
            _glyphs = new ControlGlyphs(runtime.Messages);
            foreach (XmlElement name in UiResources.EmbeddedXml(
                "Soltaza.Accessibility.SpeakerNames.xml").SelectNodes("/speakers/name"))
                _names.Add(name.GetAttribute("path") + name.GetAttribute("bundle") + ":" +
                    name.GetAttribute("sprite"), name.InnerText);
            if (_pageCommand == null) throw new MissingMethodException("MdtData", "isPageCommand");
        }

        internal void BeginMove() { _moveDepth++; }

        /// <summary>
        /// The decrement is clamped at zero, so an unmatched EndMove does not go negative.
        /// CharacterCommitted also calls this at depth zero to flush immediately.
        /// </summary>
        internal void EndMove()
        {
            if (_moveDepth > 0) _moveDepth--;
            if (_moveDepth != 0 || _pending.Count == 0) return;
            int count = _pending.Count;
            string text = string.Join("\n", _pending.ToArray());
            MessageWork work = _pendingWork;
            // The queue is cleared before the Allowed check, so a batch blocked by an open menu is
            // dropped, not retried.
            _pending.Clear();
            _pendingWork = null;
            if (!Allowed(work)) return;
            _runtime.Trace("story_segment", "window=" +
                work.message_type.ToString() + " message=" + work.now_no.ToString() +
                " segments=" + count.ToString() + " characters=" + text.Length.ToString());
            // Presentation, when present, replaces direct speech.
            if (_runtime.Presentation != null) _runtime.Presentation.Story(text);
            else _runtime.Speech.Say(text, true);
        }

        /// <summary>
        /// True only for the active message work, shown on a visible board with active body and
        /// text, while no option, save/load, select plate, StoryUi block or menu-wait status
        /// interferes.
        /// </summary>
        bool Allowed(MessageWork work)
        {
            if (work == null || work.mdt_data == null || messageBoardCtrl.instance == null ||
                !NativeFields.Visible(messageBoardCtrl.instance) ||
                MessageSystem.GetActiveMessageWork() != work ||
                (optionCtrl.instance != null && optionCtrl.instance.is_open) ||
                (SaveLoadUICtrl.instance != null && SaveLoadUICtrl.instance.is_open) ||
                (_runtime.StoryUi != null && _runtime.StoryUi.BoxBlocks()) ||
                (work.status & MouseMessageWork.Status.WAIT_MENU_OPEN) != 0 ||
                (selectPlateCtrl.instance != null && selectPlateCtrl.instance.body_active))
                return false;
            messageBoardCtrl board = messageBoardCtrl.instance;
            return board.body_active && board.text != null && board.text.activeInHierarchy;
        }

        /// <summary>
        /// Called for each committed character. It decodes forward from the cursor once, up to the
        /// next barrier, and skips later commits covered by the cached span of the same MdtData.
        /// </summary>
        internal void CharacterCommitted(MessageWork work)
        {
            if (!Allowed(work)) return;
            MdtData data = work.mdt_data;
            uint index = work.mdt_index;
            Span covered;
            // Comparing Data as well as the range means a work that switched to new message data
            // is decoded again.
            if (_spans.TryGetValue(work, out covered) && covered.Data == data &&
                index >= covered.Start && index < covered.End) return;
            ushort[] raw = (ushort[])_messageData.GetValue(data);
            if (index >= raw.Length) throw new System.IO.InvalidDataException(
                "Native message cursor outside data.");
            ushort opcode = raw[index];
            // Decoding starts only at a character word or an inline key (0x7F); a cursor on any
            // other opcode, including 0x80, is ignored.
            if (opcode <= 0x80 && opcode != 0x7F) return;
            // Binds isPageCommand to this MdtData instance so barrier tests use that data's page
            // commands.
            Func<ushort, bool> nativePage = (Func<ushort, bool>)Delegate.CreateDelegate(
                typeof(Func<ushort, bool>), data, _pageCommand);
            StoryTextDecoder.Segment segment = StoryTextDecoder.Read(raw, index,
                MessageSystem.code_proc_arg_count_table, nativePage, InlineKey);
            // When decoding stops on its first word, nothing was consumed, so nothing is cached or
            // spoken.
            if (segment.End <= index) return;
            _spans[work] = new Span { Data = data, Start = segment.Start, End = segment.End };
            // The span is recorded before the whitespace test, so a blank segment is not decoded
            // again on the next commit.
            string text = UiResources.Plain(MessageSystem.EnToHalf(segment.Text,
                GSStatic.global_work_.language));
            if (string.IsNullOrEmpty(text) || text.Trim().Length == 0) {
                return;
            }
            string identity;
            string speaker = ReadSpeaker(out identity);
            // ShouldSpeak decides from the plate identity; Committed runs only after a name was
            // announced.
            bool announce = _speaker.ShouldSpeak(identity);
            _pendingWork = work;
            // The speaker line, when announced, is joined ahead of the segment text.
            _pending.Add(NativeFields.Join(announce ? string.Format(
                _runtime.Messages.Get("story.speaker"), speaker) : null, text));
            if (announce) {
                _speaker.Committed(identity);
            }
            // Outside a move, the single segment is flushed at once.
            if (_moveDepth == 0) {
                EndMove();
            }
        }

        /// <summary>Exact active name-plate object; a hidden previous speaker yields no text.</summary>
        string ReadSpeaker(out string identity)
        {
            identity = null;
            messageBoardCtrl board = messageBoardCtrl.instance;
            AssetBundleSprite plate = board.sprite_name;
            // A missing, disabled, hidden or fully transparent plate leaves identity null, so it
            // counts as no speaker.
            if (plate == null || !plate.active || !plate.enabled || !plate.HasReference ||
                plate.obj == null || !plate.obj.activeInHierarchy || plate.color.a <= 0f) {
                return null;
            }
            Sprite sprite = plate.sprite_renderer_ != null ? plate.sprite_renderer_.sprite :
                plate.image_ == null ? null : plate.image_.sprite;
            if (sprite == null) return null;
            // Builds the same path + bundle + ":" + sprite key form that the XML tables use.
            identity = plate.path_ + ReplaceLanguage.GetFileName(plate.path_, plate.name_, -1) +
                ":" + sprite.name;
            string speaker;
            // Every visible plate must have an entry; an unknown one throws rather than speaking
            // without a name.
            if (!_names.TryGetValue(identity, out speaker))
                throw new InvalidDataException("Unaudited active name plate: " + identity);
            // An empty name clears identity so ShouldSpeak and Observe see no speaker.
            if (string.IsNullOrEmpty(speaker)) identity = null;
            return speaker;
        }

        /// <summary>
        /// The 0x7F argument indexes four actions: 0 ENTER, 1 LEFT_CLICK, 2 RIGHT_CLICK, 3
        /// AUTO_MODE; other values throw.
        /// </summary>
        string InlineKey(int index)
        {
            KeyType[] actions = { KeyType.ENTER, KeyType.LEFT_CLICK, KeyType.RIGHT_CLICK,
                KeyType.AUTO_MODE };
            if (index < 0 || index >= actions.Length) throw new InvalidDataException(
                "Invalid native inline key action.");
            // In keyboard mode, the key name comes from ImageText; in pad mode, the pad sprite
            // number is looked up in the controller atlas, so sprite 5 becomes
            // "symbol_steamDeck_5".
            if (!keyGuideBase.keyguid_pad_)
                return ImageText.KeyName(padCtrl.instance.GetKeyCode(actions[index]));
            int native = keyGuideBase.GuideIcon.GetKeyPadSpriteNum(actions[index]);
            return _glyphs.Lookup("symbol_xbox_large", "symbol_steamDeck_" + native);
        }

        /// <summary>
        /// Dropping the span forces the next commit for this work to decode again.
        /// </summary>
        internal void Reset(MessageWork work)
        {
            if (work != null) _spans.Remove(work);
        }

        /// <summary>
        /// False whenever Presentation is absent or not in the foreground, even if the board is
        /// visible.
        /// </summary>
        internal bool CanRepeat()
        {
            messageBoardCtrl board = messageBoardCtrl.instance;
            return board != null && board.body_active && NativeFields.Visible(board) &&
                board.text != null && board.text.activeInHierarchy &&
                _runtime.Presentation != null && _runtime.Presentation.Foreground();
        }

        /// <summary>
        /// Records the current plate without speaking; ReadSpeaker can still throw for an unknown
        /// plate.
        /// </summary>
        internal void ObserveSpeaker()
        {
            string identity;
            ReadSpeaker(out identity);
            _speaker.Observe(identity);
        }

        internal void HideSpeaker() { _speaker.Clear(); }

        /// <summary>
        /// Remembers where the native renderer put icon spacing in a board line, for RenderedText
        /// to replace later.
        /// </summary>
        internal void RenderedKey(textKeyIconCtrl owner, Text line, int index)
        {
            if (messageBoardCtrl.instance == null || owner !=
                messageBoardCtrl.instance.msg_key_icon || line == null) return;
            MessageWork work = MessageSystem.GetActiveMessageWork();
            if (work == null || work.code != 0x7F) return;
            // With a plain line length of 20 and work.work of 5, start is 20 - 5 - 1 = 14.
            int start = UiResources.Plain(line.text).Length - work.work - 1;
            // The span length is the spacing string that the icon controller produces for empty
            // input, using its button-icon variant in Steam Deck pad mode.
            int length = SummaryLAUtil.IsSteamDeckMode() && keyGuideBase.keyguid_pad_ ?
                owner.changeTextToButtonIconSpace("").Length :
                owner.changeTextToIconSpase("").Length;
            // index is only bounds-checked; the slot is keyed by line alone.
            if (start < 0 || index < 0 || index >= owner.key_icon.Length) return;
            _renderedKeys[line] = new KeySlot { Start = start, Length = length };
        }

        /// <summary>
        /// Joins the evidence text, the speaker line and each non-empty board line, with key icons
        /// turned into glyph names.
        /// </summary>
        internal string RenderedText()
        {
            if (!CanRepeat()) return null;
            messageBoardCtrl board = messageBoardCtrl.instance;
            List<string> lines = new List<string>();
            string identity;
            string speaker = ReadSpeaker(out identity);
            if (!string.IsNullOrEmpty(speaker))
                lines.Add(string.Format(_runtime.Messages.Get("story.speaker"), speaker));
            for (int i = 0; i < board.line_list.Count; i++) {
                Text line = board.line_list[i];
                string text = NativeFields.TextValue(line);
                if (string.IsNullOrEmpty(text)) continue;
                textKeyIconCtrl icons = board.msg_key_icon;
                // Icon i belongs to board line i.
                if (i < icons.key_icon.Length && icons.key_icon[i].icon_active_) {
                    string name;
                    string glyph = _glyphs.Read(icons.key_icon[i].icon, out name);
                    KeySlot slot;
                    // Only the invisible alignment spaces written by the native
                    // key-guide renderer may become a symbol; real dialogue,
                    // including its final character, is never deleted.
                    bool safe = _renderedKeys.TryGetValue(line, out slot) &&
                                slot.Start <= text.Length;
                    // The count is clipped to the line end: Start 14, Length 4 on a 16-character
                    // line gives 2.
                    int count = safe ? Math.Min(slot.Length, text.Length - slot.Start) : 0;
                    for (int key = 0; key < count && safe; key++)
                        switch (text[slot.Start + key])
                        {
                        case ' ': case '\u3000': break;
                        default: safe = false; break;
                        }
                    // When every covered character is an ASCII or ideographic space, the glyph
                    // replaces them in place; otherwise it is joined after the line.
                    text = safe ? text.Remove(slot.Start, count).Insert(slot.Start, glyph) :
                        NativeFields.Join(text, glyph);
                }
                lines.Add(text);
            }
            string evidence = _runtime.Presentation == null ? null :
                _runtime.Presentation.EvidenceText();
            return NativeFields.Join(evidence, string.Join("\n", lines.ToArray()));
        }

        /// <summary>
        /// Speaks the "story.no-text" message when nothing can be rebuilt.
        /// </summary>
        internal void RepeatRendered()
        {
            string text = RenderedText();
            _runtime.Speech.Say(string.IsNullOrEmpty(text) ?
                _runtime.Messages.Get("story.no-text") : text, true);
        }

        /// <summary>
        /// Runs when a board is restored; it defers reading until the presentation UI calls back.
        /// </summary>
        internal void Restored(messageBoardCtrl owner)
        {
            _renderedKeys.Clear();
            // The serial and active work are captured now so a stale callback can detect that the
            // state has moved on.
            int serial = ++_restoreSerial;
            MessageWork work = MessageSystem.GetActiveMessageWork();
            // Key slots are cleared and the serial is bumped even when the read is skipped.
            if (_runtime.Presentation == null || owner == null) return;
            _runtime.Presentation.ReadUi(owner, () => {
                // The callback stays silent when the board, work or serial has changed, or when a
                // record list, select plate or inspect/move/menu play is active.
                if (serial != _restoreSerial || owner != messageBoardCtrl.instance ||
                    work != MessageSystem.GetActiveMessageWork() || !CanRepeat()) return;
                if ((recordListCtrl.instance != null && recordListCtrl.instance.is_open) ||
                    (selectPlateCtrl.instance != null && selectPlateCtrl.instance.body_active))
                    return;
                if (GSStatic.menu_work.inspect_is_play || GSStatic.menu_work.move_is_play ||
                    GSStatic.menu_work.tantei_menu_is_play) return;
                string text = RenderedText();
                if (!string.IsNullOrEmpty(text)) {
                    _runtime.Trace("story_load_restored", "characters=" + text.Length.ToString());
                    _runtime.Presentation.Story(text);
                }
            });
        }

        /// <summary>
        /// Bumping the serial cancels any pending restore read.
        /// </summary>
        internal void RenderedClear()
        {
            _renderedKeys.Clear();
            _restoreSerial++;
        }

        /// <summary>
        /// Resets all cached and queued state except _moveDepth, and clears Presentation when
        /// present.
        /// </summary>
        internal void Clear()
        {
            _spans.Clear();
            _pending.Clear();
            _pendingWork = null;
            _speaker.Clear();
            _renderedKeys.Clear();
            _restoreSerial++;
            if (_runtime.Presentation != null) _runtime.Presentation.Clear();
        }

        /// <summary>
        /// Also zeroes the move depth, so text would no longer be queued.
        /// </summary>
        public void Dispose() { Clear(); _moveDepth = 0; }

        /// <summary>
        /// Holds the decoded range of one MdtData, with End exclusive.
        /// </summary>
        sealed class Span
        {
            internal MdtData Data;
            internal uint Start, End;
        }
        /// <summary>
        /// Holds the character offset and length of icon spacing in one board line.
        /// </summary>
        sealed class KeySlot
        {
            internal int Start;
            internal int Length;
        }
    }
}
