/*
 * Turns a fingerprint mini-game into speech and audio cues by reading the game's private fields
 * through reflection: the finger polygon under the cursor, dusting progress, and the person shown
 * in the comparison. Start and Enter/Exit set the session and phase. InputReady, GuideReady and
 * the Committed callbacks call Request, which defers Read to the presentation layer. A generation
 * counter, advanced by every Close, makes queued reads and dust stamps from an earlier session do
 * nothing. In the dust phase, Loaded calibrates draw orientation and builds a FingerprintCoverage,
 * then BeginDust and EndDust compare render-texture alpha with it to drive a powder cue and cursor
 * jumps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace Soltaza.Accessibility.Ui {
    internal sealed class FingerprintHandler:IDisposable {
        /// <summary>
        /// Static per-configuration info array, indexed by game_id. Its element type supplies the
        /// row table that BuildPoints walks.
        /// </summary>
        private static readonly FieldInfo Infos=
            UiResources.StaticField(typeof(FingerMiniGame),"finger_info");
        private static readonly Type InfoType=Infos.FieldType.GetElementType();
        private static readonly FieldInfo Rows=UiResources.Field(InfoType,"ptbl");
        /// <summary>
        /// Row element type. Each row carries the inspect polygon, the hit byte used by Eligible,
        /// and the index into CheckInfos used by EndBlow.
        /// </summary>
        private static readonly Type RowType=Rows.FieldType.GetElementType();
        private static readonly FieldInfo Inspect=UiResources.Field(RowType,"finger_inspect");
        private static readonly FieldInfo HitFlag=UiResources.Field(RowType,"hit");
        private static readonly FieldInfo CheckInfoIndex=UiResources.Field(RowType,"init_finger");
        /// <summary>
        /// Per-configuration offset and scale arrays, indexed by game_id, that BuildPoints hands to
        /// ConvertPoint to place polygons in cursor space.
        /// </summary>
        private static readonly FieldInfo Offsets=
            UiResources.Field(typeof(FingerMiniGame),"select_finger_offset_");
        private static readonly FieldInfo Scales=
            UiResources.Field(typeof(FingerMiniGame),"select_finger_scale_");
        private static readonly FieldInfo Index=UiResources.Field(typeof(FingerMiniGame),"finger_index_");
        /// <summary>
        /// Mask bytes and their dimensions are the reference that FingerprintCoverage is built from
        /// in Loaded.
        /// </summary>
        private static readonly FieldInfo Mask=UiResources.Field(typeof(FingerMiniGame),"mask_data_");
        private static readonly FieldInfo MaskWidth=
            UiResources.Field(typeof(FingerMiniGame),"mask_width_");
        private static readonly FieldInfo MaskHeight=
            UiResources.Field(typeof(FingerMiniGame),"mask_height_");
        /// <summary>
        /// Render texture the game draws powder into. Its alpha channel is read back to update
        /// coverage.
        /// </summary>
        private static readonly FieldInfo Render=
            UiResources.Field(typeof(FingerMiniGame),"render_texture_");
        private static readonly FieldInfo Material=
            UiResources.Field(typeof(FingerMiniGame),"render_material_");
        /// <summary>
        /// Powder sprites. The largest width and height among them define the brush box.
        /// </summary>
        private static readonly FieldInfo Brushes=
            UiResources.Field(typeof(FingerMiniGame),"powder_sprites_");
        /// <summary>
        /// Static check table. EndBlow multiplies min_cnt of the first ptbl entry by 15 to get the
        /// score target.
        /// </summary>
        private static readonly FieldInfo CheckInfos=
            UiResources.StaticField(typeof(FingerMiniGame),"chk_inf_finger");
        private static readonly FieldInfo Score=UiResources.Field(typeof(FingerMiniGame),"score_");
        private static readonly FieldInfo Match=UiResources.Field(typeof(FingerMiniGame),"comp_hit_");
        private static readonly FieldInfo PersonIndex=
            UiResources.Field(typeof(FingerMiniGame),"comp_cursor_");
        private static readonly FieldInfo Texts=UiResources.Field(typeof(FingerMiniGame),"info_texts_");
        /// <summary>
        /// Roots whose activeInHierarchy CanRead requires for the dust and compare phases.
        /// </summary>
        private static readonly FieldInfo MainRoot=
            UiResources.Field(typeof(FingerMiniGame),"main_root_");
        private static readonly FieldInfo CompareRoot=
            UiResources.Field(typeof(FingerMiniGame),"comp_main_root_");
        private static readonly FieldInfo CursorLimit=
            UiResources.Field(typeof(MiniGameCursor),"cursor_limit_");
        /// <summary>
        /// Non-public instance method on the game, invoked without arguments and cast to bool to
        /// decide whether the print is cleared.
        /// </summary>
        private static readonly MethodInfo CheckClear=
            typeof(FingerMiniGame).GetMethod("CheckClear",BindingFlags.Instance|BindingFlags.NonPublic);
        private readonly CursorFeedbackAudio _audio=new CursorFeedbackAudio();
        private readonly UiRuntime _runtime;
        private FingerMiniGame _owner;
        private FingerprintPhase _phase;
        private FingerprintCoverage _coverage;
        /// <summary>
        /// Advanced by every Close. Deferred reads and dust stamps keep the value they were made
        /// with and are dropped once it differs.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Nesting count of open tutorials. Reads and edge measurement stay off while it is
        /// nonzero.
        /// </summary>
        private int _tutorial;
        /// <summary>
        /// Edge bitmask from the last cursor commit, compared to spot changes in edge pressure.
        /// </summary>
        private int _lastEdge;
        private bool _ready;
        private bool _blowing;
        private bool _sceneRead;
        /// <summary>
        /// Makes the next readable Read speak its phase text even if nothing changed. It is cleared
        /// only after a readable Read.
        /// </summary>
        private bool _force;
        private bool _disposed;
        private bool _hasPosition;
        /// <summary>
        /// True only while SetCursor writes the cursor position, so the commit callbacks that write
        /// triggers are ignored.
        /// </summary>
        private bool _navigating;
        /// <summary>
        /// Set when a dust readback throws. BeginDust and PowderTarget refuse to work until Loaded
        /// clears it.
        /// </summary>
        private bool _captureFailed;
        private Vector3 _lastPosition;
        private double _edgeRequest;
        /// <summary>
        /// One-shot message spoken ahead of whatever the next Read produces.
        /// </summary>
        private string _notice;
        private Array _rows;
        private GSPoint4[] _points;
        private Texture2D _readback;
        private AudioSource _dustAudio;
        private GameObject _audioObject;
        private int _brushWidth;
        private int _brushHeight;
        private readonly InvestigationFeedback _feedback=new InvestigationFeedback();
        private int _lastPerson=-1;
        internal FingerprintHandler(UiRuntime runtime){ _runtime=runtime; }
        internal int Generation=>_generation;
        /// <summary>
        /// Lets a deferred callback confirm that the handler is not disposed, the owner is the
        /// same, and no Close has run since the generation was captured.
        /// </summary>
        internal bool Owns(FingerMiniGame owner,int generation) {
            return !_disposed&&_owner==owner&&owner!=null&&generation==_generation;
        }
        /// <summary>
        /// True only when this handler's game is the current running, enabled and visible instance
        /// and the application has focus. advCtrl.instance must exist and be active, and
        /// bgCtrl.instance must exist and not be in slider mode. No assistance input block, option,
        /// save/load or record-list screen, story box, or story-mode auto play may be in front.
        /// </summary>
        private bool OwnedForeground() {
            return !_disposed&&_owner!=null&&_owner==FingerMiniGame.instance&&_owner.is_running&&
                _owner.enabled&&NativeFields.Visible(_owner)&&Application.isFocused&&
                advCtrl.instance!=null&&advCtrl.instance.active&&
                (_runtime.Assistance==null||!_runtime.Assistance.BlocksInput)&&
                (optionCtrl.instance==null||!optionCtrl.instance.is_open)&&
                (SaveLoadUICtrl.instance==null||!SaveLoadUICtrl.instance.is_open)&&
                (recordListCtrl.instance==null||!recordListCtrl.instance.is_open)&&
                (_runtime.StoryUi==null||!_runtime.StoryUi.BoxBlocks())&&
                bgCtrl.instance!=null&&!bgCtrl.instance.is_slider&&
                (autoPlayCtrl.instance==null||!autoPlayCtrl.instance.isStoryMode());
        }
        /// <summary>
        /// Adds readiness on top of OwnedForeground: input ready, no tutorial or blow, no fade, and
        /// a key guide that is active and neither opening nor closing. The current guide must then
        /// match the phase: fingerprint1 for Select, fingerprint2 with the main root shown for
        /// Dust, fingerprint3 or fingerprint4 with the compare root shown for Compare. Any other
        /// phase never reads.
        /// </summary>
        internal bool CanRead(){
            if(!OwnedForeground()||!_ready||_tutorial!=0||_blowing||MiniGameCursor.instance==null||
                fadeCtrl.instance==null||fadeCtrl.instance.status!=fadeCtrl.Status.NONE||
                keyGuideCtrl.instance==null||!keyGuideCtrl.instance.active||
                keyGuideCtrl.instance.CheckOpen()||keyGuideCtrl.instance.CheckClose()) {
                return false;
            }
            keyGuideBase.Type guide=keyGuideCtrl.instance.current_guide;
            if(_phase==FingerprintPhase.Select) return guide==keyGuideBase.Type.fingerprint1;
            if(_phase==FingerprintPhase.Dust) {
                return guide==keyGuideBase.Type.fingerprint2&&
                    ((GameObject)MainRoot.GetValue(_owner)).activeInHierarchy;
            }
            return _phase==FingerprintPhase.Compare&&((GameObject)CompareRoot.GetValue(_owner)).activeInHierarchy&&
                (guide==keyGuideBase.Type.fingerprint3||guide==keyGuideBase.Type.fingerprint4);
        }
        /// <summary>
        /// Depends only on the phase. HeldCursorCommitted checks CanNavigate separately before
        /// jumping.
        /// </summary>
        internal bool CanHoldPowderNavigation=>_phase==FingerprintPhase.Dust;
        internal bool CanNavigate(){
            return CanRead()&&(_phase==FingerprintPhase.Select||_phase==FingerprintPhase.Dust);
        }
        /// <summary>
        /// Help text follows the phase. Any readable phase other than Select or Dust, which means
        /// Compare, gets the repeat help.
        /// </summary>
        internal string Help=>CanRead()?_runtime.Messages.Get(_phase==FingerprintPhase.Select?
            "fingerprint.help-select":_phase==FingerprintPhase.Dust?"fingerprint.help-dust":
            "fingerprint.help-repeat"):null;
        internal bool HasDirectionalCursor=>CanNavigate();
        /// <summary>
        /// Combines game_id and phase, so the page identity changes whenever either one does. It is
        /// null when not readable.
        /// </summary>
        internal string Page=>CanRead()?"fingerprint:"+
            _owner.game_id+":"+_phase:null;

        /// <summary>
        /// Close runs first, so state, UI and queued reads from any previous game are discarded and
        /// the generation advances before the new owner is taken. The configuration is only traced.
        /// </summary>
        internal void Start(FingerMiniGame owner,ushort configuration) {
            Close();
            if(_disposed||owner==null) return;
            _owner=owner;
            _runtime.Trace("fingerprint_start","configuration="+configuration);
        }
        /// <summary>
        /// Resets per-phase state and forces the first read to speak. Select rebuilds polygons for
        /// the current game_id, and Compare forgets the last person so the first one is always
        /// read. Nothing is spoken until InputReady sets _ready again.
        /// </summary>
        internal void Enter(FingerprintPhase phase) {
            _audio.Reset();
            StopDust();
            _phase=phase;
            _ready=false;
            _hasPosition=false;
            _lastEdge=0;
            _feedback.Clear();
            _force=true;
            if(phase==FingerprintPhase.Select) BuildPoints();
            if(phase==FingerprintPhase.Compare) _lastPerson=-1;
        }
        /// <summary>
        /// An exit for a phase that is not current is ignored, so a late exit for an old phase
        /// cannot clear a newer one.
        /// </summary>
        internal void Exit(FingerprintPhase phase) {
            if(_phase==phase) {
                _audio.Reset();
                StopDust();
                _phase=FingerprintPhase.None;
                _ready=false;
            }
        }
        /// <summary>
        /// Tutorials nest. Each begin clears readiness, so after the count returns to zero a fresh
        /// InputReady is needed before anything is read.
        /// </summary>
        internal void BeginTutorial(){ _audio.Reset(); _tutorial++; _ready=false; StopDust(); }
        internal void EndTutorial(){ if(_tutorial>0) _tutorial--; _force=true; }
        /// <summary>
        /// Ignored during tutorials and the Scan phase. Only the first call after readiness was
        /// cleared forces speech and requests a read.
        /// </summary>
        internal void InputReady() {
            if(_owner==null||_tutorial!=0||_phase==FingerprintPhase.Scan) return;
            if(!_ready) { _ready=true; _force=true; Request(); }
        }
        internal void GuideReady(keyGuideBase guide){ if(_owner!=null&&guide==keyGuideCtrl.instance) Request(); }
        /// <summary>
        /// Throws when game_id is outside the info table. Each row's four inspect corners become
        /// one GSPoint4, converted with this configuration's offset and scale. Eligible and
        /// Navigate use the same index into both _points and _rows.
        /// </summary>
        private void BuildPoints() {
            Array infos=(Array)Infos.GetValue(null);
            if(_owner.game_id<0||_owner.game_id>=infos.Length) {
                throw new InvalidOperationException("Invalid fingerprint configuration.");
            }
            _rows=(Array)Rows.GetValue(infos.GetValue(_owner.game_id));
            Vector2 offset=((Vector2[])Offsets.GetValue(_owner))[_owner.game_id];
            Vector2 scale=((Vector2[])Scales.GetValue(_owner))[_owner.game_id];
            List<GSPoint4> points=new List<GSPoint4>();
            foreach(object row in _rows) {
                INSPECT_DATA data=(INSPECT_DATA)Inspect.GetValue(row);
                GSPoint4 point=new GSPoint4(data.x0,data.y0,data.x1,data.y1,data.x2,data.y2,data.x3,data.y3);
                points.AddRange(MiniGameGSPoint4Hit.ConvertPoint(new[]{point},offset,scale));
            }
            _points=points.ToArray();
        }
        /// <summary>
        /// Every polygon qualifies except in configuration 0. There a row qualifies only if its hit
        /// byte is 1 when the scenario flag is set, or 0 when it is not.
        /// </summary>
        private bool Eligible(int index) {
            if(_owner.game_id!=0) return true;
            int expected=GSFlag.Check(0,scenario.SCE4_FLAG_ST_G_FINGER_MES2)?1:0;
            return (byte)HitFlag.GetValue(_rows.GetValue(index))==expected;
        }
        /// <summary>
        /// Tests a 4 by 4 rectangle at the cursor position, truncated to short, against each
        /// polygon in order. It returns the first overlapping index, so an earlier row wins where
        /// polygons overlap, and -1 when none overlap.
        /// </summary>
        private int Hit() {
            Vector3 position=MiniGameCursor.instance.cursor_position;
            GSRect cursor=new GSRect((short)position.x,(short)position.y,4,4);
            for(int i=0;i<_points.Length;i++) {
                if(GSUtility.ObjHitCheck2(cursor,_points[i])) return i;
            }
            return -1;
        }
        /// <summary>
        /// Bitmask of directions pushed while the cursor sits on the limit: 1 left, 2 right, 4 up,
        /// 8 down, with 0.01 slack. Pressure comes from the held button or the sign of the left
        /// stick. A nonzero exception point adds a second right bound below exception.y and a
        /// second bottom bound right of exception.x. Example: x equal to limit.x with left held, y
        /// away from both vertical bounds, gives 1.
        /// </summary>
        private int Edge(Vector3 position) {
            if(MiniGameCursor.instance==null||padCtrl.instance==null) return 0;
            Rect limit=(Rect)CursorLimit.GetValue(MiniGameCursor.instance);
            Vector2 exception=MiniGameCursor.instance.cursor_exception_limit;
            padCtrl pad=padCtrl.instance;
            int result=0;
            if(pad.GetKey(KeyType.BUTTON_LEFT,2)||pad.axis_pos_L.x<0)
                if(position.x<=limit.x+.01f) result|=1;
            if(pad.GetKey(KeyType.BUTTON_RIGHT,2)||pad.axis_pos_L.x>0)
                if(position.x>=limit.width-.01f||(exception!=Vector2.zero&&position.y>exception.y&&
                    position.x>=exception.x-.01f)) result|=2;
            if(pad.GetKey(KeyType.BUTTON_UP,2)||pad.axis_pos_L.y>0)
                if(position.y<=limit.y+.01f) result|=4;
            if(pad.GetKey(KeyType.BUTTON_DOWN,2)||pad.axis_pos_L.y<0)
                if(position.y>=limit.height-.01f||(exception!=Vector2.zero&&position.x>exception.x&&
                    position.y>=exception.y-.01f)) result|=8;
            return result;
        }

        /// <summary>
        /// Acts only in the dust phase, when exactly one bracket key is held with no shift, alt or
        /// control and that key is not story-bound. Left bracket searches backwards and right
        /// bracket forwards. With no target, the covered message is spoken only on the frame the
        /// key goes down, not on every held frame.
        /// </summary>
        internal void HeldCursorCommitted(MiniGameCursor cursor){
            if(cursor!=MiniGameCursor.instance||_navigating||!CanHoldPowderNavigation) return;
            bool previous=Input.GetKey(KeyCode.LeftBracket), next=Input.GetKey(KeyCode.RightBracket);
            if(previous==next||!CanNavigate()||Input.GetKey(KeyCode.RightShift)||
                Input.GetKey(KeyCode.LeftShift)||Input.GetKey(KeyCode.RightAlt)||
                Input.GetKey(KeyCode.LeftAlt)||Input.GetKey(KeyCode.RightControl)||
                Input.GetKey(KeyCode.LeftControl)) return;
            KeyCode key=previous?KeyCode.LeftBracket:KeyCode.RightBracket;
            if(StoryInputHandler.IsBound(key)) return;
            if(PowderTarget(previous?-1:1,out int x,out int y)) { SetCursor(x,y); return; }
            if(Input.GetKeyDown(key)) _runtime.Presentation.Ui(_owner,_runtime.Messages.Get("fingerprint.covered"));
        }
        /// <summary>
        /// Throws unless Loaded built coverage and no readback has failed. A zero exception point
        /// is passed as float.MaxValue, so it adds no extra bound.
        /// </summary>
        private bool PowderTarget(int direction,out int x,out int y){
            if(_coverage==null||_captureFailed) throw new InvalidOperationException("Native powder readback unavailable.");
            MiniGameCursor cursor=MiniGameCursor.instance;
            Rect limit=(Rect)CursorLimit.GetValue(cursor);
            Vector2 exception=cursor.cursor_exception_limit;
            return _coverage.NextStamp(cursor.cursor_position.x,cursor.cursor_position.y,
                limit.x,limit.y,limit.width,limit.height,
                exception==Vector2.zero?float.MaxValue:exception.x,
                exception==Vector2.zero?float.MaxValue:exception.y,direction,out x,out y);
        }
        /// <summary>
        /// Ignores writes made by SetCursor and phases other than Select and Dust. Edge pressure is
        /// measured only once input is ready with no tutorial or blow, and it is passed to the
        /// movement audio on every commit.
        /// </summary>
        internal void CursorCommitted(MiniGameCursor cursor) {
            if(_owner==null||cursor!=MiniGameCursor.instance||_navigating||
                (_phase!=FingerprintPhase.Select&&_phase!=FingerprintPhase.Dust)) return;
            Vector3 position=cursor.cursor_position;
            int edge=_ready&&_tutorial==0&&!_blowing?Edge(position):0;
            _audio.BlockMovement(edge);
            // The first commit after a reset always counts as movement.
            bool moved=!_hasPosition||position.x!=_lastPosition.x||position.y!=_lastPosition.y;
            _lastPosition=position;
            _hasPosition=true;
            double now=_runtime.Speech.Clock;
            // Requests a read on movement, on a change of edge mask, or while held against an edge
            // once 600 clock units have passed since the last edge request. A clock that went
            // backwards also re-requests. Example: pushing on an edge at clock 1000 requests, at
            // 1300 does not, at 1600 does.
            if(moved||edge!=_lastEdge||
                (edge!=0&& (now<_edgeRequest||now-_edgeRequest>=600))) {
                if(edge!=0) _edgeRequest=now;
                Request();
            }
            _lastEdge=edge;
        }
        internal void PersonCommitted(){ if(_owner!=null&&_phase==FingerprintPhase.Compare) Request(); }
        /// <summary>
        /// Captures owner and generation now, so the deferred read is skipped if Close or Start
        /// runs first. Read exceptions are reported through ReadFailure instead of escaping the
        /// callback.
        /// </summary>
        private void Request() {
            FingerMiniGame owner=_owner;
            int generation=_generation;
            if(owner==null||_runtime.Presentation==null) return;
            _runtime.Presentation.ReadUi(owner,delegate {
                if(!Owns(owner,generation)) return;
                try { Read(); } catch(Exception exception) { _runtime.ReadFailure("fingerprint-read",exception,"read_failed"); }
            });
        }
        private void Read() {
            // Out of the foreground, audio and the dust cue stop and any pending notice is dropped
            // rather than kept.
            if(!OwnedForeground()) { _audio.Reset(); _notice=null; StopDust(); return; }
            List<string> messages=new List<string>();
            // The notice is spoken even when CanRead is false, for example right after EndBlow or
            // ResultShown.
            if(_notice!=null) { messages.Add(_notice); _notice=null; }
            if(CanRead()) {
                int edge=_phase==FingerprintPhase.Select||_phase==FingerprintPhase.Dust?
                    Edge(MiniGameCursor.instance.cursor_position):0;
                if(_phase==FingerprintPhase.Select) {
                    // The scene description for this game_id is read once per session. Close
                    // clears the flag.
                    if(!_sceneRead) {
                        messages.Add(_runtime.Messages.Get("fingerprint.scene-"+_owner.game_id));
                        _sceneRead=true;
                    }
                    int index=Hit();
                    _audio.Commit(_owner,MiniGameCursor.instance.cursor_position,index<0?null:index.ToString(),edge);
                    // Finger numbers are spoken one-based. A cursor in polygon 2 speaks finger 3,
                    // and -1 speaks the outside message.
                    string finger=index<0?_runtime.Messages.Get("fingerprint.outside"):
                        string.Format(_runtime.Messages.Get("fingerprint.finger"),index+1);
                    if(_feedback.Focus("finger:"+index,0)||_force) messages.Add(finger);
                } else if(_phase==FingerprintPhase.Compare) {
                    // Texts are gathered only when the game's person cursor changed or the read
                    // was forced. Empty fields are skipped, and the method throws if every field
                    // is empty.
                    int person=(int)PersonIndex.GetValue(_owner);
                    if(person!=_lastPerson||_force) {
                        Text[] texts=(Text[])Texts.GetValue(_owner);
                        List<string> visible=new List<string>();
                        foreach(Text text in texts) if(text!=null&&!string.IsNullOrEmpty(text.text)) visible.Add(text.text);
                        if(visible.Count==0) throw new InvalidOperationException("Native fingerprint person text unavailable.");
                        messages.Add(string.Join("\n",visible.ToArray()));
                        _lastPerson=person;
                    }
                } else if(_phase==FingerprintPhase.Dust) {
                    _audio.Commit(_owner,MiniGameCursor.instance.cursor_position,null,edge);
                    if(_force) messages.Add(_runtime.Messages.Get("fingerprint.dusting"));
                }
                if(_phase==FingerprintPhase.Select||_phase==FingerprintPhase.Dust) {
                    // Edge announcements go through _feedback with the speech clock, and the edge
                    // cue plays together with the spoken message.
                    if(_feedback.Edge(edge,_runtime.Speech.Clock)) { CursorFeedbackAudio.Edge();
                        messages.Add(_runtime.Messages.Get("investigation.edge")); }
                }
                // Cleared only on this readable path, so a forced read that was blocked still
                // speaks fully later.
                _force=false;
            }
            // All gathered lines are joined with newlines into one UI utterance. If nothing was
            // gathered, nothing is sent.
            if(messages.Count!=0) _runtime.Presentation.Ui(_owner,string.Join("\n",messages.ToArray()));
        }
        internal void Repeat(){ if(CanRead()){ _force=true; Request(); } }
        /// <summary>
        /// In Select, steps through polygons with wrap-around, skipping ineligible ones, and
        /// centres the cursor on the mean of the four corners. Off any finger, forward starts from
        /// -1 and lands on 0, while backward starts from 0 and lands on the last. Example: with 5
        /// polygons, current 4 and direction 1, (4+1+5)%5=0. If every polygon is skipped, the
        /// no-fingers message is spoken. In Dust, the cursor jumps to the next uncovered powder
        /// target or the covered message is spoken.
        /// </summary>
        internal void Navigate(int direction) {
            if(!CanNavigate()) return;
            MiniGameCursor cursor=MiniGameCursor.instance;
            int x,y;
            if(_phase==FingerprintPhase.Select){int current=Hit(),next=current<0?(direction>0?-1:0):current;
                for(int attempt=0;attempt<_points.Length;attempt++) {
                    next=(next+direction+_points.Length)%_points.Length;
                    if(!Eligible(next)) continue;
                    GSPoint4 point=_points[next];
                    float viewX=(point.x0+point.x1+point.x2+point.x3)*.25f;
                    float viewY=(point.y0+point.y1+point.y2+point.y3)*.25f;
                    SetCursor(viewX,viewY);
                    // The centre must hit the chosen polygon in Hit. If an earlier overlapping
                    // polygon claims that point instead, this throws rather than announcing the
                    // wrong finger.
                    if(Hit()!=next) throw new InvalidOperationException("Native fingerprint navigation did not reach its selected polygon.");
                    _feedback.Clear(); _force=true; Request(); return;
                }
                _runtime.Presentation.Ui(_owner,_runtime.Messages.Get("fingerprint.no-fingers")); return;
            }
            if(!PowderTarget(direction,out x,out y)) _runtime.Presentation.Ui(_owner,_runtime.Messages.Get("fingerprint.covered"));
            else { SetCursor(x,y); _runtime.Trace("fingerprint_powder_navigation","x="+x+" y="+y); }
        }
        /// <summary>
        /// The finally block clears _navigating even if the write throws. Afterwards the position
        /// the cursor now reports is recorded, so the commit that follows is not counted as a fresh
        /// move.
        /// </summary>
        private void SetCursor(float x,float y){ _navigating=true; try{MiniGameCursor.instance.cursor_position=new Vector3(x,y,0);}finally{_navigating=false;} _lastPosition=MiniGameCursor.instance.cursor_position; _hasPosition=true; }

        /// <summary>
        /// Rebuilds coverage for the current render texture and mask and throws if either is
        /// missing. The brush box is the largest sprite width and height, rounded up, or 0 by 0
        /// with no sprites. The traced sweep is a quarter of the brush, at least 1 in each
        /// direction.
        /// </summary>
        internal void Loaded() {
            _coverage=null;
            _captureFailed=false;
            RenderTexture nativeTarget=(RenderTexture)Render.GetValue(_owner);
            byte[] mask=(byte[])Mask.GetValue(_owner);
            if(nativeTarget==null||mask==null) throw new InvalidOperationException("Native fingerprint render or mask unavailable.");
            bool flipX,flipY;
            Calibrate(nativeTarget,(Material)Material.GetValue(_owner),out flipX,out flipY);
            _coverage=new FingerprintCoverage(mask,(int)MaskWidth.GetValue(_owner),(int)MaskHeight.GetValue(_owner),
                nativeTarget.width,nativeTarget.height,systemCtrl.instance.ScreenWidth,
                systemCtrl.instance.ScreenHeight,flipX,flipY);
            _brushWidth=_brushHeight=0;
            Sprite[] brushes=(Sprite[])Brushes.GetValue(_owner);
            for(int i=0;i<brushes.Length;i++) {
                _brushWidth=Math.Max(_brushWidth,Mathf.CeilToInt(brushes[i].rect.width));
                _brushHeight=Math.Max(_brushHeight,Mathf.CeilToInt(brushes[i].rect.height));
            }
            _coverage.ConfigureBrush(_brushWidth,_brushHeight);
            _runtime.Trace("fingerprint_loaded","flipX="+flipX+" flipY="+flipY+" target="+nativeTarget.width+
                "x"+nativeTarget.height+" mask="+MaskWidth.GetValue(_owner)+"x"+MaskHeight.GetValue(_owner)+
                " calibration=native-order sweep="+Math.Max(1,_brushWidth/4)+"x"+Math.Max(1,_brushHeight/4));
        }
        /// <summary>
        /// Draws a white 4 by 4 quad at (8,12) through the game's material into a cleared scratch
        /// target under a top-left pixel matrix. It then samples the four spots where that quad
        /// lands if x or y is mirrored. Exactly one spot must be fully opaque (16 pixels); a
        /// partial hit, two hits, or none all throw. Bit 0 of the winner means flipX and bit 1
        /// means flipY. Example: on 256 by 256, a hit at (244,12) is candidate 1, giving flipX true
        /// and flipY false.
        /// </summary>
        private void Calibrate(RenderTexture nativeTarget,Material material,out bool flipX,out bool flipY) {
            RenderTexture previous=RenderTexture.active;
            int width=nativeTarget.width,height=nativeTarget.height;
            RenderTexture target=new RenderTexture(width,height,0);
            Texture2D sample=new Texture2D(4,4);
            try {
                Graphics.SetRenderTarget(target);
                // Clearing to transparent ensures any nonzero alpha found later came from the
                // calibration draw.
                GL.Clear(false,true,Color.clear);
                Graphics.SetRenderTarget(null);
                GL.PushMatrix();
                try {
                    GL.LoadPixelMatrix(0,width,height,0);
                    Graphics.SetRenderTarget(target);
                    Graphics.DrawTexture(new Rect(8,12,4,4),Texture2D.whiteTexture,new Rect(0,0,1,1),0,0,0,0,
                        Color.white,material);
                    Graphics.SetRenderTarget(null);
                } finally { GL.PopMatrix(); }
                Graphics.SetRenderTarget(target);
                int found=-1;
                for(int candidate=0;candidate<4;candidate++) {
                    int x=(candidate&1)==0?8:width-12;
                    int y=(candidate&2)==0?12:height-16;
                    sample.ReadPixels(new Rect(x,y,4,4),0,0,false);
                    Color32[] colors=sample.GetPixels32();
                    int count=0;
                    foreach(Color32 color in colors) if(color.a!=0) count++;
                    if(count==0) continue;
                    if(count!=16||found>=0) throw new InvalidOperationException("Unsupported native fingerprint draw/readback transform.");
                    found=candidate;
                }
                if(found<0) throw new InvalidOperationException("Fingerprint draw/readback calibration produced no pixels.");
                flipX=(found&1)!=0;flipY=(found&2)!=0;
            } finally {
                // Restores the previously active target and releases the scratch resources whether
                // calibration succeeded or threw.
                Graphics.SetRenderTarget(previous);
                UnityEngine.Object.Destroy(sample);
                target.Release();
                UnityEngine.Object.Destroy(target);
            }
        }
        /// <summary>
        /// Clamps a brush-sized box centred on the point to the coverage bounds, then mirrors it
        /// into mask space when calibration found a flip. Example: a 32 by 32 brush at (10,50),
        /// unflipped, gives left 0, top 34, right 26, bottom 66, so a 26 by 32 stamp at (0,34). If
        /// the area holds nothing incomplete, the cue stops and null is returned.
        /// </summary>
        internal FingerprintStamp BeginDust(int x,int y) {
            if(!OwnedForeground()||_coverage==null||_captureFailed) return null;
            int left=Math.Max(0,x-_brushWidth/2),top=Math.Max(0,y-_brushHeight/2);
            int right=Math.Min(_coverage.Width,x+_brushWidth/2),bottom=Math.Min(_coverage.Height,y+_brushHeight/2);
            if(right<=left||bottom<=top) return null;
            int maskX=_coverage.FlipX?_coverage.Width-right:left,maskY=_coverage.FlipY?_coverage.Height-bottom:top;
            if(!_coverage.HasIncomplete(maskX,maskY,right-left,bottom-top)) { StopDust(); return null; }
            // The stamp keeps the generation so EndDust ignores it after a Close.
            return new FingerprintStamp { Generation=_generation,X=maskX,Y=maskY,Width=right-left,Height=bottom-top };
        }
        /// <summary>
        /// Reuses one readback texture while the requested size stays the same and recreates it
        /// otherwise. The active render target is restored afterwards. Pixels come back row by row,
        /// so the pixel at (x,y) is at index y*width+x.
        /// </summary>
        private Color32[] ReadPixels(RenderTexture target,int x,int y,int width,int height) {
            if(_readback==null||_readback.width!=width||_readback.height!=height) {
                if(_readback!=null) UnityEngine.Object.Destroy(_readback);
                _readback=new Texture2D(width,height);
            }
            RenderTexture previous=RenderTexture.active;
            try {
                Graphics.SetRenderTarget(target);
                _readback.ReadPixels(new Rect(x,y,width,height),0,0,false);
                return _readback.GetPixels32();
            } finally { Graphics.SetRenderTarget(previous); }
        }
        /// <summary>
        /// Reads the stamp's rectangle from the live render texture and commits each pixel's alpha
        /// to coverage. The cue keeps playing while any commit reports a change and stops
        /// otherwise. A readback failure marks capture as failed, stops the cue and rethrows.
        /// </summary>
        internal void EndDust(FingerprintStamp stamp) {
            if(stamp==null||_owner==null||stamp.Generation!=_generation||!OwnedForeground()) return;
            bool changed=false;
            try {
                Color32[] colors=ReadPixels((RenderTexture)Render.GetValue(_owner),stamp.X,stamp.Y,stamp.Width,stamp.Height);
                for(int yy=0;yy<stamp.Height;yy++) for(int xx=0;xx<stamp.Width;xx++)
                    changed|=_coverage.Commit(stamp.X+xx,stamp.Y+yy,colors[yy*stamp.Width+xx].a);
            } catch { _captureFailed=true; StopDust(); throw; }
            if(changed) PlayDust(); else StopDust();
        }
        /// <summary>
        /// Creates a non-spatial, non-looping source under the game's object on first use. Volume
        /// is recomputed on every call from the sound-effect option, and playback starts only when
        /// the clip is not already playing, so a stream of stamps does not retrigger it.
        /// </summary>
        private void PlayDust() {
            if(soundCtrl.instance==null) return;
            if(_dustAudio==null) {
                _audioObject=new GameObject("SoltazaFingerprintPowderCue");
                _audioObject.transform.SetParent(_owner.transform,false);
                _dustAudio=_audioObject.AddComponent<AudioSource>();
                _dustAudio.playOnAwake=false;
                _dustAudio.loop=false;
                _dustAudio.spatialBlend=0;
                _dustAudio.clip=FingerprintHooks.Clip(420);
            }
            _dustAudio.volume=soundCtrl.instance.option_set_se_rate*SoundDefine.GetVolume(_dustAudio.clip);
            if(!_dustAudio.isPlaying) _dustAudio.Play();
        }
        internal void StopDust() {
            if(_dustAudio!=null&&_dustAudio.isPlaying) _dustAudio.Stop();
        }
        internal void BeginBlow() { _blowing=true; StopDust(); }
        /// <summary>
        /// In the foreground, plays a sound effect for a demonstration or when CheckClear reports
        /// true.
        /// </summary>
        internal void BlowEvaluated(bool demonstration) {
            if(OwnedForeground()&&(demonstration||(bool)CheckClear.Invoke(_owner,null))&&soundCtrl.instance!=null) soundCtrl.instance.PlaySE(139,true);
        }
        /// <summary>
        /// Always clears the blowing flag. When completed, the whole render texture is committed to
        /// coverage so the blow's changes are reflected. For a real attempt still in the
        /// foreground, a clear queues the revealed notice; otherwise the notice reports score as a
        /// percentage of the current finger row's target.
        /// </summary>
        internal void EndBlow(bool demonstration,bool completed) {
            _blowing=false;
            if(!completed||_owner==null) return;
            if(_coverage!=null) {
                RenderTexture target=(RenderTexture)Render.GetValue(_owner);
                Color32[] colors=ReadPixels(target,0,0,target.width,target.height);
                for(int y=0;y<target.height;y++) for(int x=0;x<target.width;x++)
                    _coverage.Commit(x,y,colors[y*target.width+x].a);
            }
            if(demonstration||!OwnedForeground()) return;
            if((bool)CheckClear.Invoke(_owner,null)) _notice=_runtime.Messages.Get("fingerprint.revealed");
            else {
                int index=(int)Index.GetValue(_owner);
                int checkIndex=(byte)CheckInfoIndex.GetValue(_rows.GetValue(index));
                // The target is min_cnt of the first ptbl entry times 15, truncated. Example: a
                // min_cnt of 4 gives 60.
                int target=(int)(((MG_CHECK_INFO[])CheckInfos.GetValue(null))[checkIndex].ptbl[0].min_cnt*15f);
                _notice=string.Format(_runtime.Messages.Get("fingerprint.progress"),
                    FingerprintCoverage.Percentage((int)Score.GetValue(_owner),target,false));
            }
            Request();
        }
        internal void ResultShown() {
            // The match flag chooses the notice, and the request speaks it at the start of the
            // next read.
            if(_owner!=null) { _notice=_runtime.Messages.Get((bool)Match.GetValue(_owner)?"fingerprint.match":"fingerprint.no-match"); Request(); }
        }
        /// <summary>
        /// The object cast skips Unity's overloaded equality, so the UI is still cleared for an
        /// owner whose native object is already destroyed. Advancing _generation invalidates queued
        /// reads and outstanding stamps. Every flag, counter and cache returns to its initial
        /// value, including the tutorial count.
        /// </summary>
        internal void Close() {
            _audio.Reset();
            if((object)_owner!=null&&_runtime.Presentation!=null) _runtime.Presentation.ClearUi(_owner);
            StopDust();
            if(_audioObject!=null) UnityEngine.Object.Destroy(_audioObject);
            if(_readback!=null) UnityEngine.Object.Destroy(_readback);
            _audioObject=null;_dustAudio=null;_readback=null;_coverage=null;
            _owner=null;_rows=null;_points=null;_generation++;_phase=FingerprintPhase.None;
            _ready=_blowing=_sceneRead=_force=_hasPosition=_captureFailed=false;
            _tutorial=_lastEdge=0;_lastPerson=-1;_notice=null;_feedback.Clear();
        }
        /// <summary>
        /// Disposed is set after Close, so Owns and OwnedForeground return false from then on.
        /// </summary>
        public void Dispose(){Close();_disposed=true;}
    }
}
