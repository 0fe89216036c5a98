/*
 * Turns the picture shown during a native pointing mini-game into spoken region names under the
 * cursor. The constructor loads embedded XML into three lookup tables: pictures, map icons and
 * seal layers. Each is keyed by colon-joined title, id and sprite strings. Native events call
 * Request, which queues a read through the presentation layer. Read calls Refresh to rebuild the
 * projected regions and hit areas when the background context changes or the snapshot is dirty. It
 * then speaks either a full introduction or only the newly focused region. Navigate jumps the
 * cursor between regions whose anchors lie inside the cursor limits, and Close drops any queued
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;
using UnityEngine.UI;

namespace Soltaza.Accessibility.Ui
{
    internal sealed class PicturePointingHandler : IDisposable
    {
        private readonly UiRuntime _runtime;
        private readonly CursorFeedbackAudio _audio = new CursorFeedbackAudio();
        /// <summary>
        /// Keyed title:background:sprite. The table is filled once by the constructor, and
        /// Dictionary.Add throws on a duplicate key, so a repeated image entry fails construction.
        /// </summary>
        private readonly Dictionary<string, Picture> _pictures = new Dictionary<string, Picture>(StringComparer.Ordinal);
        private readonly Dictionary<string, Region> _icons = new Dictionary<string, Region>(StringComparer.Ordinal);
        /// <summary>
        /// Keys have four parts (title:background:nativeId:sprite), because the seal sprite name is
        /// appended after Key.
        /// </summary>
        private readonly Dictionary<string, Layer> _seals = new Dictionary<string, Layer>(StringComparer.Ordinal);
        /// <summary>
        /// _regions and _areas are parallel lists: _areas[i] is built from _regions[i]. Hit relies
        /// on this to map a geometry index back to a region, so both must be rebuilt together.
        /// </summary>
        private readonly List<Region> _regions = new List<Region>();
        private readonly List<PicturePointingArea> _areas = new List<PicturePointingArea>();
        private PointMiniGame _owner;
        private MiniGameCursor _cursor;
        private SpriteRenderer _background;
        private Picture _picture;
        /// <summary>
        /// Descriptions of the last matching seal layer that has any. When set, they replace the
        /// picture description in the intro.
        /// </summary>
        private Dictionary<string, string> _descriptionOverride;
        /// <summary>
        /// _focus and _focusText hold the last spoken region so that repeats are not spoken again.
        /// _lastBlocked holds the last rejection reason so that each block is traced only once.
        /// </summary>
        private string _focus, _focusText, _context, _lastBlocked;
        /// <summary>
        /// _intro makes the next read speak the full introduction, and _dirty forces Refresh to
        /// rebuild the region snapshot.
        /// </summary>
        private bool _ready, _intro, _dirty, _disposed;
        /// <summary>
        /// _generation is bumped by Close, so reads queued before a Close or a new Ready are
        /// discarded when they run.
        /// </summary>
        private int _generation, _siteki;
        private Vector3 _lastPosition;
        internal PicturePointingHandler(UiRuntime runtime)
        {
            _runtime = runtime;
            // The resource is read as a picturePointing root element with image, icon and seal
            // children.
            var resource = UiResources.EmbeddedXml("Soltaza.Accessibility.PicturePointing.xml");
            foreach (XmlElement image in resource.SelectNodes("/picturePointing/image"))
            {
                var picture = new Picture
                {
                    Key = Key(image.GetAttribute("title"), image.GetAttribute("background"), image.GetAttribute("sprite")),
                };
                // XML coordinates are per-mille of the sprite, with y counted from the top, as
                // Project divides by 1000 and inverts y.
                ReadLanguages(image, "description", picture.Descriptions);
                foreach (XmlElement row in image.SelectNodes("region"))
                {
                    // A missing rect element leaves rect null, and a missing coordinate attribute
                    // makes float.Parse throw, so a malformed region aborts construction.
                    var rect = (XmlElement)row.SelectSingleNode("rect");
                    var region = new Region
                    {
                        Identity = row.GetAttribute("id"),
                        Bounds = Rect.MinMaxRect(Number(rect, "x0"), Number(rect, "y0"), Number(rect, "x1"), Number(rect, "y1")),
                        Anchor = new Vector2(Number(rect, "x"), Number(rect, "y")),
                    };
                    ReadLanguages(row, "text", region.Names);
                    picture.Regions.Add(region);
                }
                // Duplicate image keys throw here.
                _pictures.Add(picture.Key, picture);
            }
            foreach (XmlElement icon in resource.SelectNodes("/picturePointing/icon"))
            {
                var region = ReadRegion(icon);
                _icons.Add(Key(icon.GetAttribute("title"), icon.GetAttribute("nativeId"), icon.GetAttribute("sprite")), region);
            }
            foreach (XmlElement element in resource.SelectNodes("/picturePointing/seal"))
            {
                var layer = new Layer();
                foreach (XmlElement row in element.SelectNodes("region"))
                {
                    layer.Regions.Add(ReadRegion(row));
                }
                foreach (XmlElement suppress in element.SelectNodes("suppress"))
                {
                    layer.SuppressedRegions.Add(suppress.GetAttribute("region"));
                }
                ReadLanguages(element, "description", layer.Descriptions);
                // The seal key matches the one built in AddSeals and RecordBackgroundLayer from
                // title, background number, seal id and sprite name.
                _seals.Add(Key(element.GetAttribute("title"), element.GetAttribute("background"), element.GetAttribute("nativeId")) + ":" + element.GetAttribute("sprite"), layer);
            }
            // Only images are required; the icon and seal tables may be empty.
            if (_pictures.Count == 0)
            {
                throw new System.IO.InvalidDataException("Picture pointing resources are empty.");
            }
        }
        /// <summary>
        /// Readiness is lost as soon as the native mini-game or cursor instance is replaced or
        /// stops running, even before Close is called.
        /// </summary>
        internal bool IsReady
        {
            get
            {
                return _ready && !_disposed
                    && _owner != null && _owner == PointMiniGame.instance && _owner.is_running
                    && _cursor != null && _cursor == MiniGameCursor.instance;
            }
        }
        /// <summary>
        /// For example, context "3:12:bg" with _siteki 2 gives "picture-pointing:3:12:bg:2". When
        /// not ready, the value is null.
        /// </summary>
        internal string Page { get { return IsReady ? "picture-pointing:" + _context + ":" + _siteki : null; } }
        /// <summary>
        /// Always returns false, so callers can return its result directly.
        /// </summary>
        private bool Reject(string reason)
        {
            if (_lastBlocked != reason)
            {
                _lastBlocked = reason;
                _runtime.Trace("picture_pointing", "stage=blocked reason=" + reason + " siteki=" + _siteki);
            }
            return false;
        }
        /// <summary>
        /// Checks run in order: focus and presentation, overlays, native window state, fades and
        /// sliders. The drag check runs only when navigating. The first failing check names the
        /// traced reason.
        /// </summary>
        private bool CanPoint(bool navigating = false)
        {
            if (!IsReady)
            {
                return false;
            }
            if (!_owner.gameObject.activeInHierarchy || !Application.isFocused
                || _runtime.Presentation == null || !_runtime.Presentation.Foreground())
            {
                return Reject("foreground");
            }
            if ((_runtime.Assistance != null && _runtime.Assistance.BlocksInput)
                || (recordListCtrl.instance != null && recordListCtrl.instance.is_open))
            {
                return Reject("overlay");
            }
            // The returned reason embeds routine, busy and request values, so each distinct native
            // state is traced once.
            string nativeReason = NativePointBlockReason(advCtrl.instance.sub_window_);
            if (nativeReason != null)
            {
                return Reject(nativeReason);
            }
            if (fadeCtrl.instance == null || fadeCtrl.instance.status != fadeCtrl.Status.NONE
                || bgCtrl.instance == null || bgCtrl.instance.is_slider)
            {
                return Reject("visual-transition");
            }
            // A native drag or cursor lock blocks only navigation, because Navigate writes the
            // cursor position itself.
            if (navigating && ((bool)NativeFields.Get(_owner, "is_cursor_lock_")
                || NativeFields.Number(_owner, "touch_state_") != 0))
            {
                return Reject("native-drag");
            }
            // Cleared so that a later block with the same reason is traced again.
            _lastBlocked = null;
            return true;
        }
        /// <summary>
        /// Returns null only when the routine pair is 14:1, busy_ is zero and req_ is NONE or
        /// Remove. For example, routine 14:2 with nothing pending gives "native-point-routine
        /// routine=14:2 busy=0 req=NONE".
        /// </summary>
        internal static string NativePointBlockReason(SubWindow window)
        {
            if (window == null)
            {
                return "native-window-missing";
            }
            var routine = window.GetCurrentRoutine();
            if (routine == null)
            {
                return "native-routine-missing";
            }
            string reason;
            if (routine.r.no_0 != 14 || routine.r.no_1 != 1)
            {
                reason = "native-point-routine";
            }
            else if (window.busy_ != 0)
            {
                reason = "native-point-busy";
            }
            else if (window.req_ != SubWindow.Req.NONE && window.req_ != SubWindow.Req.Remove)
            {
                reason = "native-point-request";
            }
            else
            {
                return null;
            }
            return reason + " routine=" + routine.r.no_0 + ":" + routine.r.no_1
                + " busy=" + window.busy_ + " req=" + window.req_;
        }
        /// <summary>
        /// Reacts only to the shared key guide instance showing the Map, PointClear or PointLog
        /// guide, and only while ready.
        /// </summary>
        internal void GuideReady(keyGuideBoard guide, keyGuideBase.Type type)
        {
            if (guide != keyGuideCtrl.instance || (type != keyGuideBase.Type.Map
                && type != keyGuideBase.Type.PointClear && type != keyGuideBase.Type.PointLog))
            {
                return;
            }
            if (!IsReady)
            {
                return;
            }
            _runtime.Trace("picture_pointing", "stage=guide-ready siteki=" + _siteki);
            Request();
        }
        /// <summary>
        /// Close runs first to bump the generation and clear the old snapshot. A read queued for
        /// the previous session then cannot speak. If the native game is not running, the handler
        /// simply stays not ready.
        /// </summary>
        internal void Ready()
        {
            Close();
            _owner = PointMiniGame.instance;
            _cursor = MiniGameCursor.instance;
            if (_owner == null || !_owner.is_running || _cursor == null)
            {
                return;
            }
            // Setting both intro and dirty makes the first read rebuild regions and speak the full
            // introduction.
            _ready = true; _intro = true; _dirty = true; _lastPosition = _cursor.cursor_position;
            _siteki = GSStatic.tantei_work_.siteki_no;
            _runtime.Trace("picture_pointing", "stage=native-ready siteki=" + _siteki
                + " part=" + GSStatic.global_work_.r.no_0 + " mode=" + GSStatic.global_work_.r.no_1
                + " bar=" + advCtrl.instance.sub_window_.bar_req_);
            Request();
        }
        internal void VisualChanged() { if (IsReady) { _dirty = true; Request(); } }
        /// <summary>
        /// previous is the cursor position before the native move. A read is requested when native
        /// code moved the cursor, or when the position differs from _lastPosition. Example:
        /// previous, current and last all at (10,20) gives no request. Navigate updates
        /// _lastPosition, so its own jump does not trigger here.
        /// </summary>
        internal void CursorCommitted(Vector3 previous)
        {
            if (!IsReady) { return; }
            Vector3 position = _cursor.cursor_position;
            bool movedThroughNative = position.x != previous.x || position.y != previous.y;
            if (!movedThroughNative && position.x == _lastPosition.x && position.y == _lastPosition.y)
            {
                return;
            }
            _lastPosition = position;
            Request();
        }
        /// <summary>
        /// The owner and generation are captured now and compared when the callback runs. The
        /// callback is dropped if Close or Ready happened in between. CanPoint is checked again at
        /// run time because focus or native state may have changed. On a block, the cursor audio is
        /// reset instead.
        /// </summary>
        private void Request()
        {
            if (!IsReady || _runtime.Presentation == null)
            {
                return;
            }
            var owner = _owner;
            int generation = _generation;
            _runtime.Presentation.ReadUi(owner, () =>
            {
                if (_generation == generation && _owner == owner)
                {
                    if (CanPoint()) { Read(); }
                    else { _audio.Reset(); }
                }
            });
        }
        /// <summary>
        /// Reads a private field of the native background controller.
        /// </summary>
        private SpriteRenderer Background()
        {
            return bgCtrl.instance == null ? null : (SpriteRenderer)NativeFields.Get(bgCtrl.instance, "sprite_renderer_");
        }
        /// <summary>
        /// Null when the background is missing, disabled, inactive or fully transparent. Numbers
        /// are formatted with the invariant culture so keys match the XML regardless of locale.
        /// </summary>
        private string CurrentContext()
        {
            var image = Background();
            if (image == null || image.sprite == null || !image.enabled
                || !image.gameObject.activeInHierarchy || image.color.a <= 0f)
            {
                return null;
            }
            return Key(((int)GSStatic.global_work_.title).ToString(System.Globalization.CultureInfo.InvariantCulture),
                bgCtrl.instance.bg_no.ToString(System.Globalization.CultureInfo.InvariantCulture), image.sprite.name);
        }
        /// <summary>
        /// A context change resets audio and focus and forces both an intro and a rebuild.
        /// Otherwise a rebuild happens only when _dirty is set.
        /// </summary>
        private void Refresh()
        {
            string context = CurrentContext();
            if (context != _context)
            {
                _audio.Reset();
                _context = context; _intro = true; _dirty = true; _focus = null;
            }
            if (!_dirty) { return; }
            // State is cleared before matching, so an unknown context leaves no stale regions to
            // hit. Read then speaks the unknown-picture message.
            _dirty = false; _regions.Clear(); _areas.Clear(); _picture = null; _descriptionOverride = null;
            _background = Background();
            if (context == null || _background == null || !_pictures.TryGetValue(context, out _picture)) { return; }
            foreach (var source in _picture.Regions)
            {
                var bounds = source.Bounds;
                // Opposite corners are projected separately and min/max are taken below, because
                // sprite flips and the y inversion can swap them.
                Vector2 a = Project(_background, bounds.xMin, bounds.yMin);
                Vector2 b = Project(_background, bounds.xMax, bounds.yMax);
                var region = new Region
                {
                    Identity = source.Identity,
                    Source = source,
                    Bounds = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y)),
                    Anchor = Project(_background, source.Anchor.x, source.Anchor.y),
                };
                // Keeps only regions that overlap the cursor area from 0 to cursor_area_size.
                if (region.Bounds.xMax >= 0f && region.Bounds.yMax >= 0f
                    && region.Bounds.xMin <= _cursor.cursor_area_size.x && region.Bounds.yMin <= _cursor.cursor_area_size.y)
                {
                    _regions.Add(region);
                }
            }
            // Order matters: icons are added before seals, and seal suppression removes only
            // non-dynamic picture regions. Areas are built only after all additions so that
            // indexes stay parallel.
            AddIcons(); AddSeals(); _areas.Clear();
            foreach (var region in _regions)
            {
                _areas.Add(new PicturePointingArea
                {
                    Left = region.Bounds.xMin, Top = region.Bounds.yMin,
                    Right = region.Bounds.xMax, Bottom = region.Bounds.yMax,
                    X = region.Anchor.x, Y = region.Anchor.y, Dynamic = region.Dynamic
                });
            }
            // Anchors are searched after every area exists, since FindAnchor receives the whole
            // area list.
            for (int i = 0; i < _regions.Count; i++) { FindAnchor(i); }
            _runtime.Trace("picture_pointing", "stage=snapshot context=" + context + " siteki=" + _siteki + " regions=" + _regions.Count);
        }

        /// <summary>
        /// Example: a 2000x1000 sprite with pivot (1000,500), 100 pixels per unit and x=250, y=100
        /// gives sourceX 500, sourceY 900 and a local point of (-5,4). That point goes to world
        /// space, then to the screen through the system camera. Finally it is mapped into the
        /// cursor parent rectangle through the canvas camera.
        /// </summary>
        private Vector2 Project(SpriteRenderer image, float x, float y)
        {
            var sprite = image.sprite;
            float sourceX = x * sprite.rect.width / 1000.0f;
            float sourceY = (1000.0f - y) * sprite.rect.height / 1000.0f;
            var local = new Vector3((sourceX - sprite.pivot.x) / sprite.pixelsPerUnit, (sourceY - sprite.pivot.y) / sprite.pixelsPerUnit, 0);
            if (image.flipX) { local.x = -local.x; }
            if (image.flipY) { local.y = -local.y; }
            Vector3 screen = systemCtrl.instance.system_camera.WorldToScreenPoint(image.transform.TransformPoint(local));
            Vector2 point;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)NativeFields.Get(_cursor, "cursor_parent_"), screen, _cursor.canvas.worldCamera, out point))
            {
                // A point that cannot be mapped throws, aborting the whole Refresh.
                throw new System.IO.InvalidDataException("Picture location cannot be projected onto the native cursor canvas.");
            }
            // y is negated so that the returned coordinate grows downward, like the cursor area.
            return new Vector2(point.x, -point.y);
        }
        private void AddIcons()
        {
            if (GSMapIcon.instance == null || GSStatic.expl_char_work_ == null) { return; }
            var icons = (SpriteRenderer[])NativeFields.Get(GSMapIcon.instance, "icons_");
            if (icons == null) { return; }
            var data = GSStatic.expl_char_work_.expl_char_data_;
            // Icons are paired with character data by index, up to the shorter array.
            for (int i = 0; i < icons.Length && i < data.Length; i++)
            {
                var image = icons[i];
                // An icon is skipped if its id is 255, if it is invisible, or if it is
                // transparent. A disabled renderer is still kept when its blink value is nonzero
                // and the 4 bit of its status is clear.
                if (image == null || image.sprite == null || !image.gameObject.activeInHierarchy
                    || image.color.a <= 0f || data[i].id == 255
                    || (!image.enabled && (data[i].blink == 0 || (data[i].status & 4) != 0)))
                {
                    continue;
                }
                string key = Key(((int)GSStatic.global_work_.title).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    data[i].id.ToString(System.Globalization.CultureInfo.InvariantCulture), image.sprite.name);
                Region source;
                if (!_icons.TryGetValue(key, out source))
                {
                    // Icons with no table entry are traced and left without a region.
                    _runtime.Trace("picture_pointing_icon", "unreviewed=" + key);
                    continue;
                }
                // The identity includes both the slot index and the id, so the same id in two
                // slots yields two regions.
                AddVisualRegion(image, source, "icon:" + i + ":" + data[i].id);
            }
        }

        /// <summary>
        /// Computes seal information for a background without touching the live snapshot. It
        /// returns the override description, the marker list text and the names of suppressed
        /// regions. Every result is empty or null unless the native background number equals the
        /// background argument and the picture is known.
        /// </summary>
        internal string RecordBackgroundLayer(int background, Sprite sprite,
            out string markersText, out string[] hiddenLabels)
        {
            markersText = null;
            hiddenLabels = new string[0];
            if (bgCtrl.instance == null || bgCtrl.instance.bg_no != background || sprite == null)
            {
                return null;
            }
            Picture picture;
            if (!_pictures.TryGetValue(Key(((int)GSStatic.global_work_.title).ToString(
                System.Globalization.CultureInfo.InvariantCulture),
                background.ToString(System.Globalization.CultureInfo.InvariantCulture), sprite.name), out picture))
            {
                return null;
            }
            Dictionary<string, string> descriptionOverride = null;
            var hiddenNames = new List<string>();
            var markers = new List<string>();
            var seals = (System.Collections.IList)NativeFields.Get(bgCtrl.instance, "seal_list_");
            if (seals != null)
            {
                foreach (bgCtrl.SealData seal in seals)
                {
                    var image = seal.sprite_;
                    if (!seal.active || image == null || !image.enabled || !image.gameObject.activeInHierarchy
                        || image.color.a <= 0f || image.sprite == null)
                    {
                        continue;
                    }
                    string key = Key(((int)GSStatic.global_work_.title)
                        .ToString(System.Globalization.CultureInfo.InvariantCulture),
                        background.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        seal.id_.ToString(System.Globalization.CultureInfo.InvariantCulture))
                        + ":" + image.sprite.name;
                    Layer layer;
                    if (!_seals.TryGetValue(key, out layer))
                    {
                        continue;
                    }
                    foreach (string hidden in layer.SuppressedRegions)
                    {
                        Region region = picture.Regions.Find(value => value.Identity == hidden);
                        if (region != null)
                        {
                            string name = Language(region.Names);
                            // Names are cut at a full-width parenthesis, or otherwise at " (", so
                            // "Desk (left)" becomes "Desk".
                            int offset = name.IndexOf("（", StringComparison.Ordinal);
                            if (offset < 0)
                            {
                                offset = name.IndexOf(" (", StringComparison.Ordinal);
                            }
                            hiddenNames.Add(offset < 0 ? name : name.Substring(0, offset));
                        }
                    }
                    // The last active seal with descriptions wins.
                    if (layer.Descriptions.Count > 0)
                    {
                        descriptionOverride = layer.Descriptions;
                    }
                    foreach (Region region in layer.Regions)
                    {
                        string name = Name(region);
                        // Marker names are deduplicated here, unlike the intro markers, which
                        // carry a location per region.
                        if (!markers.Contains(name))
                        {
                            markers.Add(name);
                        }
                    }
                }
            }
            hiddenLabels = hiddenNames.ToArray();
            // When any marker is found, markersText is built with the same message and separator
            // that Read uses.
            markersText = markers.Count == 0 ? null : string.Format(_runtime.Messages.Get("picture-pointing.markers"),
                string.Join("; ", markers.ToArray()));
            return descriptionOverride == null ? null : Language(descriptionOverride);
        }
        /// <summary>
        /// Each active, visible seal with a table entry removes the picture regions it suppresses
        /// and adds its own regions. Projection uses the seal sprite, not the background. The last
        /// matching layer with descriptions sets the override.
        /// </summary>
        private void AddSeals()
        {
            if (bgCtrl.instance == null) { return; }
            var seals = (System.Collections.IList)NativeFields.Get(bgCtrl.instance, "seal_list_");
            if (seals == null) { return; }
            foreach (bgCtrl.SealData seal in seals)
            {
                var image = seal.sprite_;
                if (!seal.active || image == null || !image.enabled || !image.gameObject.activeInHierarchy || image.color.a <= 0f || image.sprite == null) { continue; }
                string key = Key(((int)GSStatic.global_work_.title).ToString(System.Globalization.CultureInfo.InvariantCulture), bgCtrl.instance.bg_no.ToString(System.Globalization.CultureInfo.InvariantCulture), seal.id_.ToString(System.Globalization.CultureInfo.InvariantCulture)) + ":" + image.sprite.name;
                Layer layer;
                if (!_seals.TryGetValue(key, out layer)) { _runtime.Trace("picture_pointing_seal", "unreviewed=" + key); continue; }
                // Suppression matches base regions by their loaded identity, and leaves icon and
                // seal regions alone.
                foreach (string hidden in layer.SuppressedRegions) { _regions.RemoveAll(region => !region.Dynamic && region.Source != null && region.Source.Identity == hidden); }
                if (layer.Descriptions.Count > 0) { _descriptionOverride = layer.Descriptions; }
                foreach (Region region in layer.Regions) { AddVisualRegion(image, region, "seal:" + region.Identity); }
                _runtime.Trace("picture_pointing_seal", "matched=" + key + " regions=" + layer.Regions.Count);
            }
        }
        /// <summary>
        /// Projects a loaded region through the given renderer and adds it as dynamic. Regions
        /// fully outside the cursor area are skipped. An earlier dynamic region with the same
        /// identity is replaced rather than duplicated.
        /// </summary>
        private void AddVisualRegion(SpriteRenderer image, Region source, string identity)
        {
            Rect bounds = source.Bounds;
            Vector2 a = Project(image, bounds.xMin, bounds.yMin);
            Vector2 b = Project(image, bounds.xMax, bounds.yMax);
            Rect projected = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
            if (projected.xMax < 0f || projected.yMax < 0f || projected.xMin > _cursor.cursor_area_size.x || projected.yMin > _cursor.cursor_area_size.y) { return; }
            var region = new Region
            {
                Identity = identity,
                Source = source,
                Dynamic = true,
                Bounds = projected,
                Anchor = Project(image, source.Anchor.x, source.Anchor.y)
            };
            _regions.RemoveAll(existing => existing.Dynamic && existing.Identity == identity);
            _regions.Add(region);
        }
        /// <summary>
        /// Projected regions take their names from the loaded Source region; loaded regions use
        /// their own names.
        /// </summary>
        private string Name(Region region) { return Language(region.Source == null ? region.Names : region.Source.Names); }
        /// <summary>
        /// The cursor audio is committed before any speech, so it tracks the hit region even when
        /// nothing new is spoken.
        /// </summary>
        private void Read()
        {
            Refresh();
            Region current = Hit(_cursor.cursor_position);
            _audio.Commit(_owner, _cursor.cursor_position, current == null ? null : current.Identity, 0);
            if (_intro)
            {
                var lines = new List<string>();
                lines.Add(_runtime.Messages.Get("picture-pointing.title"));
                // The intro is spoken in order: title, description (seal override first), dynamic
                // markers with a ninth-of-screen location, then the focused region.
                lines.Add(_picture == null ? _runtime.Messages.Get("picture-pointing.unknown-picture") : Language(_descriptionOverride ?? _picture.Descriptions));
                var markers = new List<string>();
                foreach (Region region in _regions) { if (region.Dynamic) { markers.Add(Name(region) + " (" + Location(region.Anchor) + ")"); } }
                if (markers.Count > 0) { lines.Add(string.Format(_runtime.Messages.Get("picture-pointing.markers"), string.Join("; ", markers.ToArray()))); }
                Region selected = Hit(_cursor.cursor_position);
                // Recording focus here stops the next ordinary read from speaking the same region
                // again.
                _focus = selected == null ? "outside" : selected.Identity;
                _focusText = selected == null ? _runtime.Messages.Get("picture-pointing.outside") : Name(selected);
                lines.Add(_focusText);
                _intro = false;
                _runtime.Trace("picture_pointing", "stage=intro context=" + _context + " siteki=" + _siteki + " regions=" + _regions.Count);
                _runtime.Presentation.Ui(_owner, NativeFields.Join(lines.ToArray()), null);
                return;
            }
            Region hit = Hit(_cursor.cursor_position);
            string identity = hit == null ? "outside" : hit.Identity;
            string text = hit == null ? _runtime.Messages.Get("picture-pointing.outside") : Name(hit);
            // Nothing is spoken while both the region and its name are unchanged.
            if (_focus == identity && _focusText == text) { return; }
            _focus = identity; _focusText = text;
            _runtime.Presentation.Ui(_owner, text, null);
            _runtime.Trace("picture_pointing_focus", "context=" + _context + " region=" + identity
                + " x=" + _cursor.cursor_position.x + " y=" + _cursor.cursor_position.y);
        }
        /// <summary>
        /// Splits the cursor area into thirds. Example: size (1920,1080) and p (1500,100) give x=2
        /// and y=0, so "tr". Clamping keeps points on or past the edges within the grid.
        /// </summary>
        private string Location(Vector2 p)
        {
            Vector2 size = _cursor.cursor_area_size;
            int x = Mathf.Clamp((int)(p.x * 3 / size.x), 0, 2);
            int y = Mathf.Clamp((int)(p.y * 3 / size.y), 0, 2);
            string[] values = { "tl", "tc", "tr", "ml", "mc", "mr", "bl", "bc", "br" };
            return _runtime.Messages.Get("investigation.position." + values[y * 3 + x]);
        }
        /// <summary>
        /// A negative index means no area contains the point.
        /// </summary>
        private Region Hit(Vector2 p)
        {
            int index = PicturePointingGeometry.Hit(_areas, p.x, p.y);
            return index < 0 ? null : _regions[index];
        }
        private bool Within(Vector2 point)
        {
            var limit = (Rect)NativeFields.Get(_cursor, "cursor_limit_");
            Vector2 limitPoint = _cursor.cursor_exception_limit;
            return PicturePointingGeometry.Within(point.x, point.y, limit.x, limit.y,
                limit.width, limit.height, limitPoint.x, limitPoint.y);
        }
        /// <summary>
        /// Marks whether a reachable point exists for the region, and moves its anchor to that
        /// point when one does.
        /// </summary>
        private void FindAnchor(int index)
        {
            Region region = _regions[index];
            float x, y;
            bool available = PicturePointingGeometry.FindAnchor(_areas, index,
                (float px, float py) => Within(new Vector2(px, py)), out x, out y);
            region.Available = available;
            if (available) { region.Anchor = new Vector2(x, y); }
        }
        internal void Navigate(int direction)
        {
            // The drag check is included because this method moves the native cursor.
            if (!CanPoint(true) || direction == 0) { return; }
            Refresh();
            var available = new List<Region>();
            foreach (Region region in _regions) { if (region.Available) { available.Add(region); } }
            if (available.Count == 0) { _runtime.Speech.Say(_runtime.Messages.Get("picture-pointing.unavailable"), false); return; }
            Region currentHit = Hit(_cursor.cursor_position);
            // A cursor on no available region starts at -1 going forward or 0 going backward,
            // before Next picks the target.
            int current = currentHit == null ? -1 : available.IndexOf(currentHit);
            if (current < 0) { current = direction > 0 ? -1 : 0; }
            Region next = available[PicturePointingGeometry.Next(current, available.Count, direction)];
            // _lastPosition is updated so that a later CursorCommitted with no native movement
            // does not request a second read.
            _cursor.cursor_position = new Vector3(next.Anchor.x, next.Anchor.y, 0);
            _lastPosition = _cursor.cursor_position;
            // Another region may cover the anchor. In that case the move is reported as
            // unavailable instead of naming the wrong region.
            if (Hit(_lastPosition) != next)
            {
                _runtime.Speech.Say(_runtime.Messages.Get("picture-pointing.unavailable"), false);
            }
            else
            {
                // Focus is cleared so the target is spoken even if its name matches the last one.
                _focus = null; Request();
            }
        }
        /// <summary>
        /// Forces a full introduction on the next read.
        /// </summary>
        internal void Repeat() { if (CanPoint()) { _intro = true; Request(); } }
        internal void Close()
        {
            _audio.Reset();
            if (_owner != null && _runtime.Presentation != null)
            {
                _runtime.Presentation.ClearUi(_owner);
            }
            _lastBlocked = null;
            // Invalidates any read already queued by Request.
            _generation++;
            _ready = false;
            _owner = null; _cursor = null; _picture = null; _descriptionOverride = null;
            _context = _focus = _focusText = null; _regions.Clear(); _areas.Clear();
        }
        /// <summary>
        /// _disposed keeps IsReady false permanently, and the loaded tables are emptied.
        /// </summary>
        public void Dispose() { _disposed = true; Close(); _pictures.Clear(); _icons.Clear(); _seals.Clear(); }
        private static Region ReadRegion(XmlElement row)
        {
            var rect = (XmlElement)row.SelectSingleNode("rect");
            var region = new Region
            {
                Identity = row.GetAttribute("id"),
                Bounds = Rect.MinMaxRect(Number(rect, "x0"), Number(rect, "y0"), Number(rect, "x1"), Number(rect, "y1")),
                Anchor = new Vector2(Number(rect, "x"), Number(rect, "y")),
            };
            ReadLanguages(row, "text", region.Names);
            return region;
        }
        /// <summary>
        /// For example, ("3","12","bg") gives "3:12:bg".
        /// </summary>
        private static string Key(string title, string background, string sprite)
        {
            return title + ":" + background + ":" + sprite;
        }
        private static float Number(XmlElement element, string name)
        {
            return float.Parse(element.GetAttribute(name), System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Blank text throws, and Dictionary.Add throws on a repeated culture attribute.
        /// </summary>
        private static void ReadLanguages(XmlElement owner, string element, Dictionary<string, string> result)
        {
            foreach (XmlElement value in owner.SelectNodes(element))
            {
                if (value.InnerText.Trim().Length == 0)
                {
                    throw new System.IO.InvalidDataException("Empty picture pointing text.");
                }
                result.Add(value.GetAttribute("culture"), value.InnerText);
            }
        }
        /// <summary>
        /// There is no fallback: a text missing for the current culture throws.
        /// </summary>
        private static string Language(Dictionary<string, string> values)
        {
            string result;
            if (!values.TryGetValue(UiResources.Culture(), out result))
            {
                throw new System.IO.InvalidDataException("Missing picture pointing culture.");
            }
            return result;
        }
        /// <summary>
        /// Loaded regions carry Names and no Source, with bounds in per-mille sprite units.
        /// Projected regions point back to their loaded Source and hold cursor-space bounds and
        /// anchors.
        /// </summary>
        private sealed class Region
        {
            internal string Identity;
            internal Rect Bounds;
            internal Vector2 Anchor;
            internal bool Dynamic, Available;
            internal Region Source;
            internal readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.Ordinal);
        }
        private sealed class Picture
        {
            internal string Key;
            internal readonly Dictionary<string, string> Descriptions = new Dictionary<string, string>(StringComparer.Ordinal);
            internal readonly List<Region> Regions = new List<Region>();
        }
        private sealed class Layer
        {
            internal readonly List<Region> Regions = new List<Region>();
            internal readonly List<string> SuppressedRegions = new List<string>();
            internal readonly Dictionary<string, string> Descriptions = new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }
}
