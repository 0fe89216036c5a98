/*
 * Gives spoken and audio feedback for the luminol spray minigame. LuminolHooks patches the game's
 * methods with Harmony so that setup, cursor updates, stains appearing, reveal and viewing
 * animations, and exits each call LuminolHandler through UiRuntime.Safe. The handler binds to one
 * minigame in Ready and reads its private fields by reflection. It queues work through
 * Presentation.ReadUi, and each queued callback checks the owner and generation, so work queued
 * before Close is dropped. Read builds the announcements: scene half, point under the cursor,
 * reveal, reaction and edge. Navigate jumps the cursor to a stain's centre and checks that the
 * game's hit test agrees.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
namespace Soltaza.Accessibility.Ui{internal sealed class LuminolHandler:IDisposable{static readonly FieldInfo State=UiResources.Field(typeof(luminolMiniGame),"state"),Cursor=UiResources.Field(typeof(luminolMiniGame),"cursor_position_"),Size=UiResources.Field(typeof(luminolMiniGame),"body_size"),Icon=UiResources.Field(typeof(luminolMiniGame),"icon_"),Body=UiResources.Field(typeof(luminolMiniGame),"body_"),Rows=UiResources.Field(typeof(luminolMiniGame),"expl_ck_data_"),Blood=UiResources.Field(typeof(luminolMiniGame),"active_blood_"),Acquired=UiResources.Field(typeof(luminolMiniGame),"acquired_index_");
/// <summary>
/// _generation rises on every Close so stale Request callbacks can tell they are out of date. _side
/// starts at -1 so the first Read always counts as a side change. _announcedRevealBlood stops a
/// reveal from being spoken twice. _edgeRequestTime limits how often a held edge triggers a new
/// request.
/// </summary>
readonly UiRuntime _runtime;readonly ControlGlyphs _glyphs;luminolBloodstain _reactionBlood,_revealBlood,_announcedRevealBlood;bool _viewPending;int _side=-1;luminolMiniGame _owner;Vector3 _lastPosition;Vector2 _size;float _guideX;int _lastEdge;bool _hasPosition;bool _navigating;bool _disposed;bool _guideBlockedDown;int _generation;double _edgeRequestTime;readonly CursorFeedbackAudio _audio=new CursorFeedbackAudio();
readonly InvestigationFeedback _feedback=new InvestigationFeedback();
internal LuminolHandler(UiRuntime runtime){_runtime=runtime;_glyphs=new ControlGlyphs(runtime.Messages);}
/// <summary>
/// Reads the private state field of _owner, so callers must already have a non-null owner.
/// </summary>
luminolState CurrentState{get{return (luminolState)State.GetValue(_owner);}}
/// <summary>
/// True only when this handler's owner is the live singleton, not ended, visible with its body
/// active, and the app is focused. No assistance block, story autoplay, option, save or record
/// menu, or blocking story box may be active, and the background must not be sliding. Viewing uses
/// this check alone because it does not need the key guide.
/// </summary>
bool OwnedForeground(){if(_disposed||_owner==null||_owner!=luminolMiniGame.instance||_owner.is_end||!NativeFields.Visible(_owner)||!((Transform)Body.GetValue(_owner)).gameObject.activeInHierarchy||!Application.isFocused||advCtrl.instance==null||!advCtrl.instance.active)return false;
if(_runtime.Assistance!=null&&_runtime.Assistance.BlocksInput)return false;
if(autoPlayCtrl.instance!=null&&autoPlayCtrl.instance.isStoryMode())return false;
if(optionCtrl.instance!=null&&optionCtrl.instance.is_open||SaveLoadUICtrl.instance!=null&&SaveLoadUICtrl.instance.is_open||recordListCtrl.instance!=null&&recordListCtrl.instance.is_open||_runtime.StoryUi!=null&&_runtime.StoryUi.BoxBlocks())return false;
return bgCtrl.instance!=null&&!bgCtrl.instance.is_slider;}
/// <summary>
/// Adds that no fade is running and that the key guide is shown and not mid open or close.
/// </summary>
bool Foreground(){return OwnedForeground()&&fadeCtrl.instance!=null&&fadeCtrl.instance.status==fadeCtrl.Status.NONE&&keyGuideCtrl.instance!=null&&keyGuideCtrl.instance.active&&!keyGuideCtrl.instance.CheckOpen()&&!keyGuideCtrl.instance.CheckClose();}
/// <summary>
/// A zero or negative body size rejects. In Result phase the Y guide must show and the acquired
/// stain must be Finish. In Decide phase the cursor icon must be active and a direction guide
/// shown.
/// </summary>
internal bool CanRead(){if(!Foreground())return false;Vector2 size=(Vector2)Size.GetValue(_owner);if(size.x<=0f||size.y<=0f)return false;
keyGuideBase.Type guide=keyGuideCtrl.instance.current_guide;if(CurrentState==luminolState.Result)return guide==keyGuideBase.Type.Y&&HitBlood((int)Acquired.GetValue(_owner))!=null&&HitBlood((int)Acquired.GetValue(_owner)).state_==BloodstainState.Finish;return CurrentState==luminolState.Decide&&((RectTransform)Icon.GetValue(_owner)).gameObject.activeInHierarchy&&(guide==keyGuideBase.Type.Direction||guide==keyGuideBase.Type.Direction2||guide==keyGuideBase.Type.DirectionEx);}
/// <summary>
/// Limits cursor audio, edges and navigation to the Decide phase.
/// </summary>
internal bool CanInspect(){return CanRead()&&CurrentState==luminolState.Decide;}
/// <summary>
/// Key of the form "luminol:&lt;bg_no&gt;:&lt;bg_pos_x&gt;", or null when nothing can be read.
/// </summary>
internal string Page{get{return CanRead()?"luminol:"+bgCtrl.instance.bg_no+":"+bgCtrl.instance.bg_pos_x:null;}}
/// <summary>
/// Close runs first, so a re-init drops the previous owner's pending reads and remembered stains.
/// </summary>
internal void Ready(luminolMiniGame owner){Close();if(_disposed||owner==null)return;_owner=owner;
_runtime.Trace("luminol_ready","background="+bgCtrl.instance.bg_no);Request();}
/// <summary>
/// Reports edge 0 to the feedback tracker, so the next blocked direction counts as new.
/// </summary>
internal void InputPressed(){_feedback.Edge(0,_runtime.Speech.Clock);_lastEdge=0;}
/// <summary>
/// Runs after each game cursor update. It is skipped while Navigate moves the cursor itself, so the
/// jump does not queue a read mid-check.
/// </summary>
internal void Committed(luminolMiniGame owner){if(_owner!=owner||owner==null||_navigating||_disposed)return;
// Set when the cursor sits right of the guide cutoff, has the same y as before and down is held.
// EdgeDirections then treats it as blocked downward by the key guide area.
Vector3 position=(Vector3)Cursor.GetValue(owner);padCtrl pad=padCtrl.instance;_guideBlockedDown=_hasPosition&&position.x>_guideX&&position.y==_lastPosition.y&&pad!=null&&(pad.GetKey(KeyType.Down,2,true)||pad.axis_pos_L.y<0f);
int edge=CurrentState==luminolState.Decide?EdgeDirections(position):0;_audio.BlockMovement(edge);
bool moved=!_hasPosition||position.x!=_lastPosition.x||position.y!=_lastPosition.y;_lastPosition=position;_hasPosition=true;
double now=_runtime.Speech.Clock;
// A request is made when the cursor moved or the edge set changed. A held edge also re-requests
// after 600 Speech.Clock units, or if the clock went back: with an edge held from 1000, nothing at
// 1400, a request at 1600.
if(moved||_lastEdge!=edge||(edge!=0&&(now<_edgeRequestTime||now-_edgeRequestTime>=600))){if(edge!=0)_edgeRequestTime=now;Request();}_lastEdge=edge;}
/// <summary>
/// Clearing _hasPosition makes the next Committed count as a move.
/// </summary>
internal void Changed(luminolMiniGame owner){if(_owner!=owner||owner==null)return;_hasPosition=false;Request();}
/// <summary>
/// sprayed comes from the BloodSpraying prefix. Only stains in the active list count, and the
/// reaction is kept only if the stain is still Rest after AppearBlood.
/// </summary>
internal void BloodChanged(luminolBloodstain blood,bool sprayed){if(_owner==null||blood==null||!sprayed)return;
if(!((List<luminolBloodstain>)Blood.GetValue(_owner)).Contains(blood))return;
_reactionBlood=blood.state_==BloodstainState.Rest?blood:null;Request();}
/// <summary>
/// Ignores stains already announced or not yet Finish, and drops any pending reaction so the reveal
/// replaces it.
/// </summary>
internal void Revealed(luminolMiniGame owner){if(_owner!=owner||owner==null)return;luminolBloodstain blood=HitBlood((int)Acquired.GetValue(owner));
if(blood==null||blood==_announcedRevealBlood||blood.state_!=BloodstainState.Finish)return;
_reactionBlood=null;_revealBlood=blood;Request();}
/// <summary>
/// Sets _viewPending so the next queued callback speaks the viewing message instead of a normal
/// Read.
/// </summary>
internal void Viewing(luminolMiniGame owner){if(_owner!=owner||owner==null)return;_audio.Reset();_reactionBlood=_revealBlood=null;_viewPending=true;
_runtime.Trace("luminol_view_requested","phase="+CurrentState);Request();}
internal void GuideReady(keyGuideBase guide){if(_owner!=null&&guide==keyGuideCtrl.instance)Request();}
/// <summary>
/// Owner and generation are captured so the callback does nothing if Close or Ready ran in between.
/// When nothing is readable, the audio resets and a pending reaction is dropped.
/// </summary>
void Request(){int generation=_generation;luminolMiniGame owner=_owner;if(owner==null||_runtime.Presentation==null)return;_runtime.Presentation.ReadUi(owner,delegate{if(_owner!=owner||generation!=_generation)return;
if(_viewPending){_viewPending=false;if(OwnedForeground()&&CurrentState==luminolState.Acquired){_runtime.Trace("luminol_viewing","phase="+CurrentState);
_runtime.Presentation.Ui(owner,_runtime.Messages.Get("luminol.viewing"),null);}return;}
if(CanRead()){Read();return;}_audio.Reset();_reactionBlood=null;});}
/// <summary>
/// An index is valid only below the length of all three lists, since they may differ. Negative
/// indexes, including a miss from CheckHit, give null.
/// </summary>
luminolBloodstain HitBlood(int hit){List<luminolBloodstain> blood=(List<luminolBloodstain>)Blood.GetValue(_owner);List<luminolTable> rows=(List<luminolTable>)Rows.GetValue(_owner);return hit<0||hit>=blood.Count||hit>=rows.Count||hit>=_owner.converted_point_.Count?null:blood[hit];}
/// <summary>
/// Result phase reports the acquired stain, while other phases use the game's hit test at the
/// cursor.
/// </summary>
int Hit(){return CurrentState==luminolState.Result?(int)Acquired.GetValue(_owner):LuminolHooks.Hit(_owner);}
/// <summary>
/// The stain's four-corner centre maps to a 3x3 grid. With size 1920x1080 and centre (1500,200), x
/// gives column 2 and y gives row 0, so the cell is "tr". Min(2,…) keeps a ratio of exactly 1 in
/// the last cell.
/// </summary>
string PointText(int hit){luminolBloodstain blood=HitBlood(hit);if(blood==null)return _runtime.Messages.Get("luminol.outside");
GSPoint4 point=_owner.converted_point_[hit];Vector2 size=(Vector2)Size.GetValue(_owner);
float x=(point.x0+point.x1+point.x2+point.x3)/4f,y=(point.y0+point.y1+point.y2+point.y3)/4f;
string[] cells={"tl","tc","tr","ml","mc","mr","bl","bc","br"};
int column=Mathf.Min(2,(int)(Mathf.Clamp01(x/size.x)*3)),row=Mathf.Min(2,(int)(Mathf.Clamp01(y/size.y)*3));
string position=string.Format(_runtime.Messages.Get("luminol.point"),_runtime.Messages.Get("investigation.position."+cells[row*3+column]));
string state=blood.state_==BloodstainState.Rest?"luminol.unrevealed":blood.state_==BloodstainState.Acquired?"luminol.investigated":"luminol.revealed";
return NativeFields.Join(new[]{position,_runtime.Messages.Get(state)});}
/// <summary>
/// If the Y guide's first icon is visible, the message names its bound key through the glyph
/// reader. Otherwise the generic message is used.
/// </summary>
string RevealText(){keyGuideCtrl guides=keyGuideCtrl.instance;if(guides!=null&&guides.current_guide==keyGuideBase.Type.Y){IList list=(IList)NativeFields.Get(guides,"guide_list_");
if(list.Count>0){keyGuideBase.GuideIcon guide=(keyGuideBase.GuideIcon)list[0];if(guide.active&&guide.sprite_!=null&&guide.sprite_.active&&guide.sprite_.enabled&&guide.sprite_.color.a>0f){string binding;
return string.Format(_runtime.Messages.Get("luminol.reveal-ready-key"),_glyphs.Read(guide.sprite_,out binding));}}}
return _runtime.Messages.Get("luminol.reveal-ready");}
/// <summary>
/// Returns a bitmask of 1 left, 2 right, 4 up and 8 down, setting a bit only while that direction
/// is held and the cursor is within 0.01 of the wall. The key guide area (x past _guideX, y above
/// 900) also acts as a wall. This uses _size cached by Read, so it returns 0 before the first Read.
/// </summary>
int EdgeDirections(Vector3 position){Vector2 size=_size;padCtrl pad=padCtrl.instance;if(pad==null||size.x<=0f||size.y<=0f)return 0;
float cutoff=_guideX;int result=0;
if(pad.GetKey(KeyType.Left,2,true)||pad.axis_pos_L.x<0f){if(position.x<=.01f)result|=1;}
if(pad.GetKey(KeyType.Right,2,true)||pad.axis_pos_L.x>0f){if(position.x>=size.x-.01f||(position.y>900f&&position.x>=cutoff-.01f))result|=2;}
if(pad.GetKey(KeyType.Up,2,true)||pad.axis_pos_L.y>0f){if(position.y<=.01f)result|=4;}
if(pad.GetKey(KeyType.Down,2,true)||pad.axis_pos_L.y<0f){if(position.y>=size.y-.01f||(position.x>cutoff&&(position.y>=899.99f||_guideBlockedDown)))result|=8;}
return result;}
/// <summary>
/// Caches size and the guide cutoff, 1920 minus guide width and spacing, for EdgeDirections and
/// Committed.
/// </summary>
void Read(){_size=(Vector2)Size.GetValue(_owner);
_guideX=1920f-keyGuideCtrl.instance.GetGuideWidth()-keyGuideCtrl.instance.guide_space;
// Sliding backgrounds split into side 0 or 1 by bg_pos_x, and other scenes use side 2. A side
// change clears feedback so the point is spoken again and the scene half is named.
bool doubleBackground=GSMain_TanteiPart.IsBGSlide(bgCtrl.instance.bg_no)&&keyGuideCtrl.instance.current_guide!=keyGuideBase.Type.DirectionEx;
int side=doubleBackground?(bgCtrl.instance.bg_pos_x>0?1:0):2;List<string> announcements=new List<string>();
if(_side!=side){_side=side;_feedback.Clear();_audio.Reset();if(doubleBackground)announcements.Add(_runtime.Messages.Get(side==0?"luminol.left-scene":"luminol.right-scene"));}
int hit=Hit();luminolBloodstain blood=HitBlood(hit);int edge=CanInspect()?EdgeDirections((Vector3)Cursor.GetValue(_owner)):0;
if(CanInspect())_audio.Commit(_owner,(Vector3)Cursor.GetValue(_owner),blood==null?null:side+":"+hit,edge);else _audio.Reset();
// Focus reports a change when the side:hit key or the stain state changes, with -1 meaning no
// stain.
int state=blood==null?-1:(int)blood.state_;bool changed=_feedback.Focus(side+":"+hit,state);
// A pending reveal on the focused, finished stain takes the place of the point text.
if(_revealBlood!=null&&_revealBlood==blood&&CurrentState==luminolState.Result&&blood.state_==BloodstainState.Finish){_revealBlood=null;_announcedRevealBlood=blood;announcements.Add(RevealText());_runtime.Trace("luminol_revealed","hit="+hit+" state="+state);}
else if(changed)announcements.Add(PointText(hit));
// The reaction is spoken only if the cursor is still on that Rest stain. It is cleared either way.
if(_reactionBlood!=null){if(_reactionBlood==blood&&blood.state_==BloodstainState.Rest){announcements.Add(_runtime.Messages.Get("luminol.reaction"));_runtime.Trace("luminol_reaction","hit="+hit);}_reactionBlood=null;}
if(CanInspect()&&_feedback.Edge(edge,_runtime.Speech.Clock)){CursorFeedbackAudio.Edge();announcements.Add(_runtime.Messages.Get("investigation.edge"));}
if(announcements.Count>0){_runtime.Trace("luminol_focus", "side="+side+" hit="+hit+" state="+state+" phase="+CurrentState); _runtime.Presentation.Ui(_owner,NativeFields.Join(announcements.ToArray()),null);}}
/// <summary>
/// Clearing feedback makes Focus report a change, so the current point is spoken again.
/// </summary>
internal void Repeat(){if(CanRead()){_feedback.Clear();Request();}}
/// <summary>
/// count uses the same bounds as HitBlood.
/// </summary>
internal void Navigate(int direction){if(!CanInspect())return;int count=Math.Min(_owner.converted_point_.Count,Math.Min(((List<luminolTable>)Rows.GetValue(_owner)).Count,((List<luminolBloodstain>)Blood.GetValue(_owner)).Count));
if(count==0){_runtime.Speech.Say(_runtime.Messages.Get("luminol.no-points"),false);return;}
// With no current hit, a negative direction goes to the last point and any other to the first.
// Otherwise the index wraps: count 3, start 0, direction -1 gives 2.
int start=Hit(),target=start<0?(direction<0?count-1:0):(start+direction+count)%count;Vector3 original=(Vector3)Cursor.GetValue(_owner);
GSPoint4 point=_owner.converted_point_[target];Vector3 destination=new Vector3((point.x0+point.x1+point.x2+point.x3)/4f,(point.y0+point.y1+point.y2+point.y3)/4f,original.z);
Vector2 size=(Vector2)Size.GetValue(_owner);
float guideCutoff=1920f-keyGuideCtrl.instance.GetGuideWidth()-keyGuideCtrl.instance.guide_space;
// Points outside the body or inside the key guide area cannot take the cursor.
if(destination.x<0f||destination.y<0f||destination.x>size.x||destination.y>size.y||(destination.x>guideCutoff&&destination.y>900f)){_runtime.Speech.Say(_runtime.Messages.Get("luminol.point-unavailable"),false);return;}
_navigating=true;
// The game's own update runs, then CheckHit must land on the target, or the cursor is restored.
// The finally block clears _navigating even if reflection throws.
try{Cursor.SetValue(_owner,destination);LuminolHooks.UpdateCursor(_owner);if(LuminolHooks.Hit(_owner)!=target){Cursor.SetValue(_owner,original);LuminolHooks.UpdateCursor(_owner);_runtime.Speech.Say(_runtime.Messages.Get("luminol.point-unavailable"),false);return;}}
finally{_navigating=false;}_runtime.Trace("luminol_navigation","hit="+target);_feedback.Clear();Request();}
/// <summary>
/// Raising _generation makes every queued Request callback return without acting.
/// </summary>
internal void Close(){_audio.Reset();if(_owner!=null&&_runtime.Presentation!=null)_runtime.Presentation.ClearUi(_owner);_reactionBlood=_revealBlood=_announcedRevealBlood=null;_viewPending=false;_generation++;_owner=null;_side=-1;_hasPosition=false;_lastEdge=0;_guideBlockedDown=false;_size=default(Vector2);_feedback.Clear();}
/// <summary>
/// After this, Ready ignores new owners and OwnedForeground stays false.
/// </summary>
public void Dispose(){Close();_disposed=true;}}
/// <summary>
/// Flags include static and non-public so the private hook methods below can be found.
/// </summary>
internal static class LuminolHooks{const BindingFlags Flags=BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic;
static readonly MethodInfo HitMethod=Method(typeof(luminolMiniGame),"CheckHit"),CursorMethod=Method(typeof(luminolMiniGame),"UpdateCursorPosition");
/// <summary>
/// Matches the exact parameter types, so no args selects the parameterless overload. A missing
/// method throws at install.
/// </summary>
static MethodInfo Method(Type type,string name,params Type[] args){MethodInfo method=type.GetMethod(name,Flags,null,args,null);if(method==null)throw new MissingMethodException(type.FullName,name);return method;}
static HarmonyLib.HarmonyMethod H(string name){return new HarmonyLib.HarmonyMethod(typeof(LuminolHooks).GetMethod(name,Flags));}
/// <summary>
/// Init is wrapped by Close and Ready. EndMiniGame, MessageSystem.Reset(bool) and advCtrl.end close
/// the handler.
/// </summary>
internal static void Install(HarmonyLib.Harmony h){
h.Patch(Method(typeof(luminolMiniGame),"Init"),prefix:H("Close"),postfix:H("Ready"));
h.Patch(Method(typeof(luminolMiniGame),"UpdateCursorPosition"),postfix:H("Committed"));
foreach(string name in new[]{"SetExplCkData","AcquiredCoroutine"})h.Patch(Method(typeof(luminolMiniGame),name),postfix:H("Changed"));
// The prefix stores the stain's earlier state in __state, which Harmony passes to the postfix.
h.Patch(Method(typeof(luminolBloodstain),"AppearBlood"),prefix:H("BloodSpraying"),postfix:H("BloodChanged"));
h.Patch(Method(typeof(luminolMiniGame),"BloodAnimEnd"),postfix:H("Revealed"));
h.Patch(Method(typeof(luminolMiniGame),"AcquiredAnimCoroutine"),postfix:H("Viewing"));
h.Patch(Method(typeof(luminolMiniGame),"EndMiniGame"),prefix:H("Close"));
h.Patch(Method(typeof(MessageSystem),"Reset",typeof(bool)),prefix:H("Close"));
h.Patch(Method(typeof(advCtrl),"end"),prefix:H("Close"));}
/// <summary>
/// Runs the action only when the runtime has a luminol handler, labelled by source for
/// UiRuntime.Safe.
/// </summary>
static void Safe(string source,Action<LuminolHandler> action){UiRuntime.Safe(source,delegate(UiRuntime r){if(r.Luminol!=null)action(r.Luminol);});}
static void Ready(luminolMiniGame __instance){Safe("luminol-ready",p=>p.Ready(__instance));}
static void Committed(luminolMiniGame __instance){Safe("luminol-commit",p=>p.Committed(__instance));}
static void Changed(luminolMiniGame __instance){Safe("luminol-state",p=>p.Changed(__instance));}
/// <summary>
/// True when the stain was Rest with a discovery count above zero before AppearBlood ran.
/// </summary>
static void BloodSpraying(luminolBloodstain __instance,out bool __state){__state=__instance.state_==BloodstainState.Rest&&__instance.discovery_count_>0;}
static void BloodChanged(luminolBloodstain __instance,bool __state){Safe("luminol-blood",p=>p.BloodChanged(__instance,__state));}
static void Revealed(luminolMiniGame __instance){Safe("luminol-revealed",p=>p.Revealed(__instance));}
static void Viewing(luminolMiniGame __instance){Safe("luminol-viewing",p=>p.Viewing(__instance));}
static void Close(){Safe("luminol-close",p=>p.Close());}
internal static int Hit(luminolMiniGame owner){return (int)HitMethod.Invoke(owner,null);}internal static void UpdateCursor(luminolMiniGame owner){CursorMethod.Invoke(owner,null);}}}
