/*
 * Harmony patches on the vase puzzle mini-game pass native events to a handler that reads aloud
 * the selected piece, its orientation and the outcome of each attempt. Each hook goes through
 * UiRuntime.Safe to the runtime's VasePuzzle handler. The handler sets pending selection, rotation
 * and result flags, then asks Presentation.ReadUi to call Read later. Read takes and clears those
 * flags, checks that the game is in the foreground, and speaks one joined message. Close bumps a
 * generation counter, so reads still queued for an ended or replaced session do nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Soltaza.Accessibility.Ui {
internal sealed class VasePuzzleHandler : IDisposable {
 static readonly FieldInfo Pieces=UiResources.Field(typeof(VasePuzzleMiniGame),"pieces_status_"),Cursor=UiResources.Field(typeof(VasePuzzleMiniGame),"icon_cursor_"),
  Step=UiResources.Field(typeof(VasePuzzleMiniGame),"puzzle_step_"),Restart=UiResources.Field(typeof(VasePuzzleMiniGame),"restert_step_"),Proc=UiResources.Field(typeof(VasePuzzleMiniGame),"proc_id_"),
  LocalStep=UiResources.Field(typeof(VasePuzzleMiniGame),"local_proc_step_"),Answers=UiResources.Field(typeof(VasePuzzleUtil),"puzzle_correct_data"),
  AnswerPiece=UiResources.Field(Answers.FieldType.GetElementType(),"pieces_index"),AnswerAngle=UiResources.Field(Answers.FieldType.GetElementType(),"angle_id");
 /// <summary>
 /// _observedIndex and _observedAngle hold the last committed piece and angle, which lets
 /// ModelCommitted tell a cursor move from a rotation. _eventFrame limits flag resets to the first
 /// event of a frame.
 /// </summary>
 readonly UiRuntime _runtime; VasePuzzleMiniGame _owner; int _generation,_observedIndex=-1,_observedAngle=-1,_eventFrame=-1;
 bool _intro,_selection,_rotation,_forceSelection,_disposed; string _result;
 internal VasePuzzleHandler(UiRuntime runtime){_runtime=runtime;}
 int Phase=>Convert.ToInt32(Proc.GetValue(_owner),CultureInfo.InvariantCulture);
 bool Foreground(){
  // Returns false while any options, save/load or record overlay, story box, story-mode auto-play
  // or assistance blocks input. Otherwise it returns true only when no fade is running.
  if(_disposed||_owner==null||_owner!=VasePuzzleMiniGame.instance||!_owner.enabled||!NativeFields.Visible(_owner)||!Application.isFocused||advCtrl.instance==null||!advCtrl.instance.active||_runtime.Assistance?.BlocksInput==true||(optionCtrl.instance!=null&&optionCtrl.instance.is_open)||(SaveLoadUICtrl.instance!=null&&SaveLoadUICtrl.instance.is_open)||(recordListCtrl.instance!=null&&recordListCtrl.instance.is_open)||_runtime.StoryUi?.BoxBlocks()==true||(autoPlayCtrl.instance!=null&&autoPlayCtrl.instance.isStoryMode())||fadeCtrl.instance==null)return false;return fadeCtrl.instance.status==fadeCtrl.Status.NONE;
 }
 /// <summary>
 /// Also requires phase 3, local step 1, and the piece key guide as the current guide, neither
 /// opening nor closing.
 /// </summary>
 internal bool CanRead()=>Foreground()&&Phase==3&&(int)LocalStep.GetValue(_owner)==1&&keyGuideCtrl.instance!=null&&keyGuideCtrl.instance.active&&keyGuideCtrl.instance.current_guide==keyGuideBase.Type.TN_PIESE&&!keyGuideCtrl.instance.CheckOpen()&&!keyGuideCtrl.instance.CheckClose();
 /// <summary>
 /// Null unless readable. The key embeds the restart step, so puzzles with different restart steps
 /// get different keys.
 /// </summary>
 internal string Page=>CanRead()?"vase-puzzle:"+Restart.GetValue(_owner):null;
 /// <summary>
 /// Close runs first, which bumps the generation and drops earlier reads. _intro makes the first
 /// read describe the scene. PrepareSounds throws if a cue clip is missing.
 /// </summary>
 internal void Start(VasePuzzleMiniGame owner){Close();if(_disposed||owner==null)return;_owner=owner;_intro=true;VasePuzzleHooks.PrepareSounds();_runtime.Trace("vase_puzzle_start","restart="+Restart.GetValue(owner));}
 internal void StateChanged(VasePuzzleMiniGame owner){
  if(_owner!=owner||owner==null)return;int value=Phase;
  // Phases 0 and 8 end the session. Any other phase except 3 drops pending flags and clears spoken
  // UI.
  if(value==0||value==8)Close();
  else if(value!=3){_selection=_rotation=_forceSelection=false;_result=null;_runtime.Presentation.ClearUi(owner);}
  // Completion needs the step counter to reach the row count and every row to be used. For
  // example, 4 rows with step 4 and all used completes. An empty array never completes.
  if(value==7){PiecesStatus[] rows=(PiecesStatus[])Pieces.GetValue(owner);bool complete=rows!=null&&rows.Length>0&&(int)Step.GetValue(owner)>=rows.Length;if(complete)foreach(var row in rows)if(!row.used){complete=false;break;}if(complete){_result="vase-puzzle.complete";Request();}}
 }
 internal void ModelCommitted(PiecesStatus[] rows,int index){
  // Ignores arrays other than the live pieces_status_, out-of-range indexes and pieces already
  // used.
  if(_owner==null||_disposed||Phase!=3||index<0||rows==null||rows!=Pieces.GetValue(_owner)||index>=rows.Length||rows[index].used)return;
  // A different index counts as a selection. The same index with a changed angle counts as a
  // rotation. From observed (2,0), a commit of (2,1) is a rotation, while (3,1) is a selection
  // only.
  bool selected=_observedIndex!=index,rotate=!selected&&_observedAngle!=rows[index].angle_id;_observedIndex=index;_observedAngle=rows[index].angle_id;
  // Flags are OR'd, so several commits in one frame combine into a single read.
  if(!selected&&!rotate)return;BeginEvent();_selection|=selected;_rotation|=rotate;Request();
 }
 /// <summary>
 /// Flashing turned on forces the full piece line.
 /// </summary>
 internal void ReadyShown(bool enabled){if(!enabled||_owner==null||_disposed||Phase!=3)return;BeginEvent();_forceSelection=true;Request();}
 internal void GuideReady(keyGuideBase guide){if(_owner!=null&&guide==keyGuideCtrl.instance&&keyGuideCtrl.instance.current_guide==keyGuideBase.Type.TN_PIESE){BeginEvent();Request();}}
 internal void Attempted(VasePuzzleMiniGame owner){if(_owner!=owner||!Foreground())return;if(Phase==4)_result="vase-puzzle.success";else if(Phase==5)_result="vase-puzzle.failure";else return;Request();}
 /// <summary>
 /// Only the first event of a frame clears the flags. Later events in that frame add to them.
 /// </summary>
 void BeginEvent(){if(_eventFrame!=Time.frameCount){_selection=_rotation=_forceSelection=false;_eventFrame=Time.frameCount;}}
 /// <summary>
 /// The callback checks the captured owner and generation, so it does nothing if Close ran or
 /// another puzzle started meanwhile. Exceptions go to ReadFailure instead of propagating.
 /// </summary>
 void Request(){var owner=_owner;int generation=_generation;if(owner==null||_runtime.Presentation==null)return;_runtime.Presentation.ReadUi(owner,()=>{if(_owner!=owner||generation!=_generation)return;try{Read();}catch(Exception ex){_runtime.ReadFailure("vase-puzzle-read",ex,"read_failed");}});}
 /// <summary>
 /// Angle ids 0 to 3 become degrees by multiplying by 90, so 2 gives 180.
 /// </summary>
 string AngleText(int angle){if(angle<0||angle>3)throw new InvalidOperationException("Invalid native vase orientation.");return string.Format(_runtime.Messages.Get("vase-puzzle.angle"),angle*90);}
 /// <summary>
 /// The answer row is restart step plus puzzle step: restart 3 and step 1 read answers[4]. With
 /// includeAngle false, only the piece must match.
 /// </summary>
 bool Matches(int index,int angle,bool includeAngle){if(VasePuzzleUtil.instance==null)throw new InvalidOperationException("Native vase answers unavailable.");Array answers=(Array)Answers.GetValue(VasePuzzleUtil.instance);int step=(int)Restart.GetValue(_owner)+(int)Step.GetValue(_owner);if(answers==null||step<0||step>=answers.Length)throw new InvalidOperationException("Native vase step unavailable.");object answer=answers.GetValue(step);return(int)AnswerPiece.GetValue(answer)==index&&(!includeAngle||(int)AnswerAngle.GetValue(answer)==angle);}
 /// <summary>
 /// Pending state is cleared before the foreground check, so events raised while blocked are
 /// dropped, not replayed.
 /// </summary>
 void Read(){string result=_result;_result=null;bool selection=_selection,rotation=_rotation,force=_forceSelection;_selection=_rotation=_forceSelection=false;if(!Foreground())return;var lines=new List<string>();if(result!=null)lines.Add(_runtime.Messages.Get(result));
  // The first readable pass adds the scene intro and forces the full piece line.
  if(CanRead()){var rows=(PiecesStatus[])Pieces.GetValue(_owner);int index=(int)Cursor.GetValue(_owner);if(rows==null||index<0||index>=rows.Length||rows[index].used)throw new InvalidOperationException("Native vase selection unavailable.");int angle=rows[index].angle_id;if(_intro){lines.Add(_runtime.Messages.Get(rows.Length==1?"vase-puzzle.scene-single":"vase-puzzle.scene"));_intro=false;force=true;}
   // Pieces are spoken 1-based, so cursor 0 is piece 1. A rotation alone speaks just the angle.
   if(selection|force)lines.Add(string.Format(_runtime.Messages.Get("vase-puzzle.piece"),index+1,AngleText(angle)));else if(rotation)lines.Add(AngleText(angle));
   // A selected piece that is right for this step plays the rotate cue. A rotation that matches
   // both piece and angle plays the correct cue.
   if(soundCtrl.instance!=null){if(selection&&Matches(index,angle,false))soundCtrl.instance.PlaySE(VasePuzzleHooks.RotateSE,true);if(rotation&&Matches(index,angle,true))soundCtrl.instance.PlaySE(VasePuzzleHooks.CorrectSE,true);}
   if(selection|rotation|force)_runtime.Trace("vase_puzzle_focus","piece="+index+" angle="+angle+" step="+Step.GetValue(_owner)+" selection="+selection+" rotation="+rotation);}
  if(lines.Count>0)_runtime.Presentation.Ui(_owner,NativeFields.Join(lines.ToArray()));
 }
 internal void Repeat(){if(!CanRead())return;_forceSelection=true;Request();}
 /// <summary>
 /// ReferenceEquals avoids Unity's overloaded null check, so UI tied to a destroyed owner is still
 /// cleared.
 /// </summary>
 internal void Close(){if(!ReferenceEquals(_owner,null)&&_runtime.Presentation!=null)_runtime.Presentation.ClearUi(_owner);_generation++;_owner=null;_observedIndex=_observedAngle=_eventFrame=-1;_intro=_selection=_rotation=_forceSelection=false;_result=null;}
 /// <summary>
 /// _disposed is set after Close, and Start and Foreground then reject further use.
 /// </summary>
 public void Dispose(){Close();_disposed=true;}
}

internal static class VasePuzzleHooks{
 const BindingFlags Flags=BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static;
 internal const int RotateSE=365,CorrectSE=419;
 static readonly MethodInfo Clip=Method(typeof(soundCtrl),"GetClipSE",typeof(int));
 /// <summary>
 /// A missing target throws MissingMethodException during static initialisation, before any patch
 /// is applied.
 /// </summary>
 static MethodInfo Method(Type type,string name,params Type[] args)=>type.GetMethod(name,Flags,null,args,null)??throw new MissingMethodException(type.FullName,name);
 static HarmonyMethod H(string name)=>new HarmonyMethod(typeof(VasePuzzleHooks).GetMethod(name,Flags));
 /// <summary>
 /// Checks that both cue clips load, so Read can play them later.
 /// </summary>
 internal static void PrepareSounds(){
  if(soundCtrl.instance==null)throw new InvalidOperationException("Native audio unavailable.");
  foreach(int id in new[]{RotateSE,CorrectSE})
   if(Clip.Invoke(soundCtrl.instance,new object[]{id})==null)throw new InvalidOperationException("Native puzzle cue unavailable: "+id);
 }
 internal static void Install(Harmony h){
  // Close runs as prefix and Started as postfix, so the old session ends before the new one
  // begins.
  h.Patch(Method(typeof(VasePuzzleMiniGame),"startVasePuzzle",typeof(bool)),H(nameof(Close)),H(nameof(Started)));
  // The private nested Proc type is needed to resolve the state-change overload.
  Type proc=typeof(VasePuzzleMiniGame).GetNestedType("Proc",BindingFlags.NonPublic)??throw new MissingMemberException("VasePuzzleMiniGame.Proc");
  h.Patch(Method(typeof(VasePuzzleMiniGame),"_chengeStaete",proc),postfix:H(nameof(StateChanged)));
  h.Patch(Method(typeof(VasePuzzleModelCtrl),"setPiecesStatus",typeof(PiecesStatus[]),typeof(int)),postfix:H(nameof(ModelCommitted)));
  h.Patch(Method(typeof(VasePuzzleModelCtrl),"setFlashing",typeof(bool)),postfix:H(nameof(ReadyShown)));
  h.Patch(Method(typeof(VasePuzzleMiniGame),"_assemble_vase"),postfix:H(nameof(Attempted)));
  // Wraps the piece guide's opening coroutine so GuideReady fires after it finishes.
  h.Patch(Method(typeof(keyGuideBoard),"CoroutineOpen",typeof(keyGuideBase.Type)),postfix:H(nameof(GuideCoroutine)));
  h.Patch(Method(typeof(keyGuideBoard),"ReLoadGuid"),postfix:H(nameof(GuideReady)));
  // These three teardown methods run Close as a prefix.
  h.Patch(Method(typeof(VasePuzzleMiniGame),"DeleteEndBackGround"),H(nameof(Close)));
  h.Patch(Method(typeof(MessageSystem),"Reset",typeof(bool)),H(nameof(Close)));
  h.Patch(Method(typeof(advCtrl),"end"),H(nameof(Close)));
 }
 /// <summary>
 /// Does nothing when the runtime has no vase handler.
 /// </summary>
 static void Safe(string source,Action<VasePuzzleHandler> action)=>UiRuntime.Safe(source,r=>{if(r.VasePuzzle!=null)action(r.VasePuzzle);});
 static void Started(VasePuzzleMiniGame __instance)=>Safe("vase-start",p=>p.Start(__instance));
 static void StateChanged(VasePuzzleMiniGame __instance)=>Safe("vase-state",p=>p.StateChanged(__instance));
 /// <summary>
 /// __0 and __1 are Harmony's positional names for the pieces array and index arguments.
 /// </summary>
 static void ModelCommitted(PiecesStatus[] __0,int __1)=>Safe("vase-focus",p=>p.ModelCommitted(__0,__1));
 static void ReadyShown(bool __0)=>Safe("vase-ready",p=>p.ReadyShown(__0));
 static void Attempted(VasePuzzleMiniGame __instance)=>Safe("vase-attempt",p=>p.Attempted(__instance));
 static void GuideReady(keyGuideBase __instance)=>Safe("vase-guide",p=>p.GuideReady(__instance));
 static void GuideCoroutine(keyGuideBase __instance,keyGuideBase.Type __0,ref IEnumerator __result){if(__0==keyGuideBase.Type.TN_PIESE&&__result!=null)__result=AfterGuide(__result,__instance);}
 /// <summary>
 /// finally disposes the native enumerator even if the wrapper is abandoned. GuideReady runs only
 /// after the coroutine finishes normally.
 /// </summary>
 static IEnumerator AfterGuide(IEnumerator native,keyGuideBase owner){try{while(native.MoveNext())yield return native.Current;}finally{(native as IDisposable)?.Dispose();}GuideReady(owner);}
 static void Close()=>Safe("vase-close",p=>p.Close());
}
}
