/*
 * Reads Unity keyboard input once per frame and sends function keys and bracket keys to whichever
 * accessibility reader can currently handle them. When the game binds a key itself, it speaks a
 * conflict message instead of acting. The file also holds small state classes: preferences saved
 * as XML, a 20-entry spoken-text history reviewed with Ctrl+PageUp/PageDown, a policy that numbers
 * bursts of key presses, a batch that merges speech into timed outputs, and a policy that decides
 * when guide text is announced. Dispatch feeds press and release events to the runtime's speech
 * input policy before any key-specific handling.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Xml;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Soltaza.Accessibility.Ui
{
    /// <summary>
    /// Each call to Dispatch runs against the readers and speech objects that the given runtime
    /// exposes, many of which may be null and are checked before use.
    /// </summary>
    internal sealed class StoryInputHandler
    {
        private readonly UiRuntime _runtime;
        /// <summary>
        /// Last Time.frameCount handled; it starts at -1, so the first call always runs.
        /// </summary>
        private int _frame = -1;
        internal StoryInputHandler(UiRuntime runtime) { _runtime = runtime; }
        internal void Dispatch()
        {
            // Extra calls within the same frame do nothing, so each key press is acted on only
            // once.
            if (_frame == Time.frameCount) return;
            _frame = Time.frameCount;
            // Without focus, ongoing rotation and dusting stop and the speech policy is told keys
            // are released, because the window may not receive the real key-up events.
            if (!Application.isFocused)
            {
                if (_runtime.DyingMessage != null) _runtime.DyingMessage.Hide();
                if (_runtime.VaseShow != null) _runtime.VaseShow.StopRotation();
                _runtime.Speech.InputPolicy.Released();
                if (_runtime.Fingerprints != null) _runtime.Fingerprints.StopDust();
                return;
            }
            // Any newly pressed key counts as input here, even one that the code below ignores or
            // rejects.
            if (Input.anyKeyDown)
            {
                if (_runtime.DyingMessage != null) _runtime.DyingMessage.Resume();
                _runtime.Speech.InputPolicy.Pressed(_runtime.Speech.Clock);
                if (_runtime.Investigation != null) _runtime.Investigation.InputPressed();
                if (_runtime.Luminol != null) _runtime.Luminol.InputPressed();
            }
            if (!Input.anyKey) _runtime.Speech.InputPolicy.Released();
            // While assistance blocks input, held actions are stopped and the frame goes to the
            // assistance. Only Ctrl+PageUp/PageDown review still works, and only if the assistance
            // is still open after handling the frame.
            if (_runtime.Assistance != null && _runtime.Assistance.BlocksInput)
            {
                if (_runtime.VaseShow != null) _runtime.VaseShow.StopRotation();
                if (_runtime.Fingerprints != null) _runtime.Fingerprints.StopDust();
                _runtime.Assistance.InputFrame();
                if (!_runtime.Assistance.IsOpen) return;
                ReviewKeys();
                return;
            }
            bool previousPressed=Input.GetKeyDown(KeyCode.LeftBracket),nextPressed=Input.GetKeyDown(KeyCode.RightBracket);
            // Picture navigation flags also require picture pointing to exist and be ready.
            bool picturePrevious=previousPressed && _runtime.PicturePointing!=null && _runtime.PicturePointing.IsReady;
            bool pictureNext=nextPressed && _runtime.PicturePointing!=null && _runtime.PicturePointing.IsReady;
            // F6 and F7 only count when debug settings are on.
            bool debugPrevious=_runtime.Settings.Debug && Input.GetKeyDown(KeyCode.F6);
            bool debugNext=_runtime.Settings.Debug && Input.GetKeyDown(KeyCode.F7);
            bool assist=Input.GetKeyDown(KeyCode.F1), repeat=Input.GetKeyDown(KeyCode.F2), health=Input.GetKeyDown(KeyCode.F4), vaseQuery=Input.GetKeyDown(KeyCode.F3);
            bool review=Input.GetKeyDown(KeyCode.PageUp) || Input.GetKeyDown(KeyCode.PageDown);
            // Frames without any handled key end here, before modifiers are inspected.
            if(!assist&&!repeat&&!health&&!vaseQuery&&!review&&!previousPressed&&!nextPressed&&!debugPrevious&&!debugNext) return;
            bool primaryCommandModifier=Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool secondaryCommandModifier=Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            bool unrelatedModifier=Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // Alt or Shift cancels every command; Ctrl limits the frame to history review, so for
            // example Ctrl+F2 does nothing.
            if(secondaryCommandModifier || unrelatedModifier) return;
            if(primaryCommandModifier)
            {
                if(review) ReviewKeys();
                return;
            }
            // Keys are handled in a fixed priority order: F3, then F6/F7, then brackets, then F1,
            // then F2/F4. Only the first matching key in a frame is acted on.
            if(vaseQuery)
            {
                if(_runtime.VaseShow==null||!_runtime.VaseShow.CanRead())return;
                // A key the game binds is announced as a conflict rather than sent to the reader.
                if(IsBound(KeyCode.F3))
                {
                    _runtime.Speech.Say(string.Format(_runtime.Messages.Get("story.key-conflict"), "F3"), false);
                    return;
                }
                try{_runtime.VaseShow.Query();}
                catch(Exception exception){_runtime.ReadFailure("vase-show-query",exception,"read_failed");}
                return;
            }
            if(debugPrevious || debugNext)
            {
                if(_runtime.Investigation==null||!_runtime.Investigation.CanInspect())return;
                KeyCode key=debugPrevious?KeyCode.F6:KeyCode.F7;
                if(IsBound(key))
                {
                    _runtime.Speech.Say(string.Format(_runtime.Messages.Get("story.key-conflict"), key.ToString()),false);
                    return;
                }
                // When F6 and F7 are pressed together, the conflict check still runs for F6, but
                // no debug point is moved.
                if(debugPrevious==debugNext)return;
                try{_runtime.Investigation.DebugPoint(debugNext);}
                catch(Exception exception){_runtime.ReadFailure("investigation-editable-labels", exception, "investigation.file-failed");}
                return;
            }
            // Bracket navigation goes to the first reader able to navigate, in this order: video
            // tape, fingerprints, luminol, scientific investigation, picture pointing, then
            // investigation. The left bracket moves by -1 and the right bracket by +1.
            if(previousPressed || nextPressed)
            {
                // Pressing both brackets in the same frame is ignored entirely.
                if(previousPressed && nextPressed) return;
                if(_runtime.VideoTape!=null&&_runtime.VideoTape.CanNavigate())
                {
                    KeyCode key=previousPressed?KeyCode.LeftBracket:KeyCode.RightBracket;
                    if(IsBound(key))
                    {
                        _runtime.Speech.Say(string.Format(_runtime.Messages.Get("story.key-conflict"), ImageText.KeyName(key)),false);
                        return;
                    }
                    try{_runtime.VideoTape.Navigate(previousPressed?-1:1);}
                    catch(Exception exception){_runtime.ReadFailure("video-navigation",exception,"read_failed");}
                    return;
                }
                if(_runtime.Fingerprints!=null && _runtime.Fingerprints.CanNavigate())
                {
                    KeyCode key=previousPressed?KeyCode.LeftBracket:KeyCode.RightBracket;
                    if(IsBound(key))
                    {
                        _runtime.Speech.Say(string.Format(_runtime.Messages.Get("story.key-conflict"), ImageText.KeyName(key)),false);
                        return;
                    }
                    // Here the press is consumed after the conflict check without navigating.
                    if(_runtime.Fingerprints.CanHoldPowderNavigation) return;
                    try{_runtime.Fingerprints.Navigate(previousPressed?-1:1);}
                    catch(Exception exception){_runtime.ReadFailure("fingerprint-navigation",exception,"read_failed");}
                    return;
                }
                if(_runtime.Luminol!=null && _runtime.Luminol.CanInspect())
                {
                    KeyCode key=previousPressed?KeyCode.LeftBracket:KeyCode.RightBracket;
                    if(IsBound(key))
                    {
                        _runtime.Speech.Say(string.Format(_runtime.Messages.Get("story.key-conflict"), ImageText.KeyName(key)),false);
                        return;
                    }
                    try{_runtime.Luminol.Navigate(previousPressed?-1:1);}
                    catch(Exception exception){_runtime.ReadFailure("luminol-navigation",exception,"read_failed");}
                    return;
                }
                if(_runtime.ScientificInvestigation!=null && _runtime.ScientificInvestigation.CanInspect())
                {
                    KeyCode key=previousPressed?KeyCode.LeftBracket:KeyCode.RightBracket;
                    if(IsBound(key))
                    {
                        _runtime.Speech.Say(string.Format(_runtime.Messages.Get("story.key-conflict"), ImageText.KeyName(key)),false);
                        return;
                    }
                    try{_runtime.ScientificInvestigation.Navigate(previousPressed?-1:1);}
                    catch(Exception exception){_runtime.ReadFailure("science-navigation",exception,"read_failed");}
                    return;
                }
                if(picturePrevious || pictureNext)
                {
                    KeyCode key=picturePrevious?KeyCode.LeftBracket:KeyCode.RightBracket;
                    if(IsBound(key))
                    {
                        _runtime.Speech.Say(string.Format(_runtime.Messages.Get("story.key-conflict"), ImageText.KeyName(key)),false);
                        return;
                    }
                    if(picturePrevious!=pictureNext)
                    {
                        try{_runtime.PicturePointing.Navigate(picturePrevious?-1:1);}
                        catch(Exception exception){_runtime.ReadFailure("picture-pointing-navigation",exception,"read_failed");}
                    }
                    return;
                }
                // Last fallback: investigation navigation, used only when it can inspect.
                if(_runtime.Investigation==null||!_runtime.Investigation.CanInspect()) return;
                KeyCode key2=previousPressed?KeyCode.LeftBracket:KeyCode.RightBracket;
                if(IsBound(key2))
                {
                    _runtime.Speech.Say(string.Format(_runtime.Messages.Get("story.key-conflict"), ImageText.KeyName(key2)),false);
                    return;
                }
                if(previousPressed!=nextPressed)
                {
                    try{_runtime.Investigation.Navigate(previousPressed?-1:1);}
                    catch(Exception exception){_runtime.ReadFailure("investigation-navigation",exception,"read_failed");}
                }
                return;
            }
            // Rotation stops before the assistance opens.
            if(assist)
            {
                if(_runtime.VaseShow!=null) _runtime.VaseShow.StopRotation();
                if(_runtime.Assistance!=null) _runtime.Assistance.Open();
                return;
            }
            // F2 and F4 both need a presentation; without one the press is dropped.
            if(_runtime.Presentation==null)return;
            // The health request is traced before acceptance is checked, so rejected requests are
            // traced too.
            if(health)
            {
                _runtime.Presentation.TraceHealthRequest();
                if(!_runtime.Presentation.CanAcceptHealthQuery())return;
            }
            else if(_runtime.DyingMessage==null||!_runtime.DyingMessage.CanRead())
            {
                // This runs for F2 when the dying message can't read. Presentation.Foreground is
                // tried only if none of the listed readers can read or inspect, and a false result
                // drops the press.
                if(_runtime.VaseShow==null||!_runtime.VaseShow.CanRead())
                {
                    if(_runtime.SafePassword==null||!_runtime.SafePassword.CanRead())
                    {
                        if(_runtime.VideoTape==null||!_runtime.VideoTape.CanRead())
                        {
                            if(_runtime.Fingerprints==null||!_runtime.Fingerprints.CanRead())
                            {
                                if(_runtime.VasePuzzle==null||!_runtime.VasePuzzle.CanRead())
                                {
                                    if(_runtime.Luminol==null||!_runtime.Luminol.CanRead())
                                    {
                                        if(_runtime.ScientificInvestigation==null||!_runtime.ScientificInvestigation.CanInspect())
                                        {
                                            if(!_runtime.Presentation.Foreground())return;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // If F2 and F4 are pressed together, the conflict check uses F2 and the repeat chain
            // below takes precedence, so no health query runs.
            KeyCode foregroundKey=repeat?KeyCode.F2:KeyCode.F4;
            if(IsBound(foregroundKey))
            {
                    _runtime.Speech.Say(string.Format(_runtime.Messages.Get("story.key-conflict"), foregroundKey.ToString()),false);
                    return;
            }
            // Repeat goes to the first reader that is ready, in roughly the same order as the
            // readiness chain above. Picture pointing and the rendered story are extra fallbacks,
            // and only picture pointing is wrapped in a failure handler.
            if(repeat && _runtime.DyingMessage!=null && _runtime.DyingMessage.CanRead())
            {
                _runtime.DyingMessage.Repeat();
            }
            else if(repeat && _runtime.VaseShow!=null && _runtime.VaseShow.CanRead())
            {
                _runtime.VaseShow.Repeat();
            }
            else if(repeat && _runtime.SafePassword!=null && _runtime.SafePassword.IsOpen)
            {
                _runtime.SafePassword.Repeat();
            }
            else if(repeat && _runtime.VideoTape!=null && _runtime.VideoTape.CanRead())
            {
                _runtime.VideoTape.Repeat();
            }
            else if(repeat && _runtime.Fingerprints!=null && _runtime.Fingerprints.CanRead())
            {
                _runtime.Fingerprints.Repeat();
            }
            else if(repeat && _runtime.VasePuzzle!=null && _runtime.VasePuzzle.CanRead())
            {
                _runtime.VasePuzzle.Repeat();
            }
            else if(repeat && _runtime.Luminol!=null && _runtime.Luminol.CanRead())
            {
                _runtime.Luminol.Repeat();
            }
            else if(repeat && _runtime.ScientificInvestigation!=null && _runtime.ScientificInvestigation.CanInspect())
            {
                _runtime.ScientificInvestigation.Repeat();
            }
            else if(repeat && _runtime.PicturePointing!=null && _runtime.PicturePointing.IsReady)
            {
                try{_runtime.PicturePointing.Repeat();}
                catch(Exception exception){_runtime.ReadFailure("picture-pointing-repeat",exception,"read_failed");}
            }
            else if(repeat && _runtime.Story!=null)
            {
                _runtime.Story.RepeatRendered();
            }
            else if(health)
            {
                // Reached only for F4 without F2, once acceptance was confirmed above.
                _runtime.Presentation.QueryHealth();
            }
        }
        /// <summary>
        /// Modifiers are checked again here because this method is also called from the assistance
        /// path, which skips Dispatch's own checks. Either Ctrl key is required, with no Alt or
        /// Shift. PageUp moves back, PageDown forward, and PageUp wins if both are pressed.
        /// </summary>
        private void ReviewKeys()
        {
            if(!Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl)) return;
            if(Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) return;
            bool up=Input.GetKeyDown(KeyCode.PageUp), down=Input.GetKeyDown(KeyCode.PageDown);
            if(!up&&!down) return;
            // The empty-history message is spoken only when review fails and the history holds
            // nothing; a failed review with entries stays silent.
            if(!_runtime.Speech.Review(up?-1:1) && _runtime.Speech.History.Count==0)
                _runtime.Speech.OverlaySay(_runtime.Messages.Get("history.empty"));
        }
        /// <summary>
        /// Compares the key's integer value against the first two entries, at most, of each binding
        /// row. Null rows are skipped, and with no pad controller every key counts as unbound.
        /// </summary>
        internal static bool IsBound(KeyCode key)
        {
            if(padCtrl.instance==null) return false;
            foreach(long[] keys in padCtrl.instance.key_type_)
                if(keys!=null)
                    for(int index=0;index<Math.Min(2,keys.Length);index++)
                        if(keys[index]==(int)key)return true;
            return false;
        }
    }
    /// <summary>
    /// Fields start at their defaults and change only after a file loads successfully.
    /// </summary>
    internal sealed class AccessibilityPreferences
    {
        private readonly string _path;
        internal bool FirstRunCompleted;
        internal bool PuzzleAdaptation=true;
        internal GuideAnnouncement Guides=GuideAnnouncement.OncePerRun;
        internal InterruptionHandling Interruptions=InterruptionHandling.ScreenReader;
        /// <summary>
        /// If load is false or the file is missing, defaults are kept. The guides value must parse
        /// within 0 to 2 and interruptions within 0 to 1, or InvalidDataException is thrown and the
        /// file is left as it is. The two boolean attributes are optional, and an empty one keeps
        /// its default.
        /// </summary>
        internal AccessibilityPreferences(string directory, bool load=true)
        {
            _path=Path.Combine(directory,"accessibility.xml");
            if(!load || !File.Exists(_path))return;
            XmlElement root=UiResources.LoadXml(_path).DocumentElement; int guide,interruption;
            if(root==null||root.Name!="accessibilityPreferences"||!int.TryParse(root.GetAttribute("guides"),out guide)||guide<0||guide>2||!int.TryParse(root.GetAttribute("interruptions"),out interruption)||interruption<0||interruption>1)throw new InvalidDataException("Invalid accessibility preferences; original preserved.");
            string puzzle=root.GetAttribute("puzzleAdaptation");
            if(puzzle.Length>0&&!bool.TryParse(puzzle,out PuzzleAdaptation))throw new InvalidDataException("Invalid puzzle adaptation preference; original preserved.");
            string completed=root.GetAttribute("firstRunCompleted");
            if(completed.Length>0&&!bool.TryParse(completed,out FirstRunCompleted))throw new InvalidDataException("Invalid first-run preference; original preserved.");
            // The enum casts happen only after every check has passed, so a rejected file leaves
            // these two fields at their defaults.
            Guides=(GuideAnnouncement)guide; Interruptions=(InterruptionHandling)interruption;
        }
        /// <summary>
        /// The document is written to a ".new" file first and then replaces or becomes the real
        /// file, so a failed write does not touch the existing file. Booleans are written as "True"
        /// or "False", which bool.TryParse accepts on load.
        /// </summary>
        internal void Save()
        {
            string temp=_path+".new"; XmlDocument document=new XmlDocument();
            XmlElement root=document.CreateElement("accessibilityPreferences"); document.AppendChild(root);
            root.SetAttribute("guides",((int)Guides).ToString()); root.SetAttribute("interruptions",((int)Interruptions).ToString()); root.SetAttribute("puzzleAdaptation",PuzzleAdaptation.ToString()); root.SetAttribute("firstRunCompleted",FirstRunCompleted.ToString());
            document.Save(temp);
            if(File.Exists(_path)) File.Replace(temp,_path,null); else File.Move(temp,_path);
        }
    }
    /// <summary>
    /// Keeps at most 20 texts; adding a 21st drops the oldest.
    /// </summary>
    internal sealed class SpeechReviewHistory
    {
        private readonly List<string> _entries=new List<string>();
        private int _cursor=-1;
        internal void Add(string text)
        {
            // Each add moves the review cursor to the newest entry.
            if(_entries.Count==20)_entries.RemoveAt(0); _entries.Add(text); _cursor=_entries.Count-1;
        }
        /// <summary>
        /// The cursor is clamped to the list. With 3 entries and the cursor at 2, Move(-1) returns
        /// entry 1, Move(-5) then returns entry 0, and Move(1) from 2 stays at 2 and returns the
        /// same text. An empty history returns null.
        /// </summary>
        internal string Move(int delta)
        {
            if(_entries.Count==0)return null;
            _cursor=Math.Max(0,Math.Min(_entries.Count-1,_cursor+delta)); return _entries[_cursor];
        }
        internal int Count{get{return _entries.Count;}} internal void Clear(){_entries.Clear();_cursor=-1;}
    }
    /// <summary>
    /// Groups key presses into serials. A press starts a new serial only if at least 30 clock units
    /// have passed since the previous serial began, so fast repeats share one serial.
    /// </summary>
    internal sealed class InputSpeechPolicy
    {
        private double _lastInput=double.NegativeInfinity, _lastSerial=double.NegativeInfinity;
        private long _serial,_consumed;
        internal void Pressed(double now){_lastInput=now;if(now-_lastSerial>=30){_lastSerial=now;_serial++;}}
        internal void Released(){}
        internal long Consume(double now)
        {
            // Each serial is returned once and only while the last press is within 700 units.
            // Presses at 0 and 10 share serial 1: Consume(500) returns 1, Consume(600) returns 0
            // because it was already consumed, and after a press at 800, Consume(1600) returns 0
            // because the press is too old.
            if(_serial==_consumed||now-_lastInput>700)return 0;
            _consumed=_serial;return _serial;
        }
        /// <summary>
        /// True while a key is held or within 700 units of the last press.
        /// </summary>
        internal bool Recent(double now,bool held){return held||now-_lastInput<=700;}
    }
    /// <summary>
    /// Collects texts into one output joined by newlines. The output interrupts if any text in it
    /// came with an input serial.
    /// </summary>
    internal sealed class InputSpeechBatch
    {
        internal sealed class Output{internal string Text;internal bool Interrupt,Remember;}
        private readonly List<string> _text=new List<string>();
        private double _lastInteractive=double.NegativeInfinity,_start,_due;
        private long _inputSerial;
        private bool _interrupt,_remember;
        internal bool Pending{get{return _text.Count>0;}}
        internal Output Add(string text,bool remember,long inputSerial,double now,bool held)
        {
            // A non-input repetition would let material sampled from the same
            // animation publish an interrupt at the splice boundary, truncating
            // the announcement that the user just heard.
            Output boundary=null;
            // A pending batch is split off and returned when the remember flag differs, or when
            // non-input text arrives for an interrupting batch that started 100 or more units ago.
            // The caller receives the earlier batch to publish first.
            if(Pending && (_remember!=remember || inputSerial==0 && _interrupt && now-_start>=100))
                boundary=Take(now);
            // Text tied to a new press replaces unpublished text from a non-interrupting batch or
            // an older serial, instead of being appended.
            if(inputSerial>0 && (!_interrupt || _inputSerial!=inputSerial)) {_text.Clear();_start=now;}
            // Start time and remember flag are set only when a batch begins empty.
            if(!Pending){_start=now;_remember=remember;}
            if(inputSerial>0)_inputSerial=inputSerial;
            _text.Add(text);
            _interrupt|=inputSerial>0;
            // Interrupting or held batches wait until at least 100 after their start and 260 after
            // the last interactive output; others become due 100 after the latest add. For
            // example, with start 1000 and last interactive 950, the due time is max(1100, 1210) =
            // 1210.
            _due=_interrupt||held?Math.Max(_start+100,_lastInteractive+260):now+100;
            return boundary;
        }
        internal Output Due(double now){return (Pending && now>=_due)?Take(now):null;}
        internal Output Take(double now)
        {
            if(!Pending)return null;
            Output output=new Output{Text=string.Join("\n",_text.ToArray()),Interrupt=_interrupt,Remember=_remember};
            // Only interrupting outputs update the time used for the 260-unit spacing.
            if(_interrupt)_lastInteractive=now;
            _text.Clear();_interrupt=false;_inputSerial=0;return output;
        }
        /// <summary>
        /// Start, remember flag and spacing time are kept, but the next Add resets the first two
        /// because nothing is pending.
        /// </summary>
        internal void Clear(){_text.Clear();_interrupt=false;_inputSerial=0;}
    }
    /// <summary>
    /// _active holds each owner's current text on the current page, while _visited keeps page:owner
    /// pairs for the whole run across pages.
    /// </summary>
    internal sealed class GuideAnnouncementPolicy
    {
        private readonly HashSet<string> _visited=new HashSet<string>();
        private readonly Dictionary<string,string> _active=new Dictionary<string,string>();
        private string _page;
        /// <summary>
        /// Switching to a different page forgets the active texts, so the same text can be
        /// announced again there.
        /// </summary>
        internal void Enter(string page){if(_page!=page){_active.Clear();_page=page;}}
        /// <summary>
        /// Returns true when text should be spoken: it is not empty, the mode is not Off, and it
        /// differs from the owner's active text on this page. In once-per-run mode the page:owner
        /// pair must also be unseen. The text is recorded as active even when suppressed, so it
        /// still blocks exact repeats.
        /// </summary>
        internal bool Announce(string page,string owner,string text,GuideAnnouncement mode)
        {
            if(string.IsNullOrEmpty(text)||mode==GuideAnnouncement.Off)return false;
            Enter(page);
            string active;
            if(_active.TryGetValue(owner,out active)&&active==text)return false;
            _active[owner]=text;
            if(mode==GuideAnnouncement.OncePerRun&&_visited.Contains(page+":"+owner))return false;
            _visited.Add(page+":"+owner);
            return true;
        }
        /// <summary>
        /// After leaving, entering any page, even the previous one, starts with no active texts.
        /// </summary>
        internal void Leave()
        {
            _page=null;
            _active.Clear();
        }
        // The chosen guide mode must never change which run marks have been seen.
        internal void ChangedPreference(){_active.Clear();}
    }
}
