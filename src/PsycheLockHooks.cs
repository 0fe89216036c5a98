/*
 * Announces psyche-lock events and answers remaining-lock queries by hooking the game's GSPsylock
 * routines through Harmony. PsycheLockHooks.Install rewrites three routines so that certain field
 * stores or banner plays call a static hook. It also adds prefixes to the init, mode and reset
 * routines so that pending notices are dropped. Each hook passes through Safe to the runtime's
 * PsycheLockHandler, which checks the counters read by PsycheLockNative, queues a notice and
 * schedules a read callback. The first callback that runs drains every queued notice into one
 * newline-joined UI message, and Reset bumps a generation counter so that callbacks scheduled
 * earlier do nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Xml;
using HarmonyLib;
using UnityEngine;
namespace Soltaza.Accessibility.Ui
{
    /// <summary>
    /// Reads the lock display counters by reflection from the static psy field of GSPsylock. The
    /// fields are resolved once, and construction fails if any is missing or is not a short, so
    /// later reads can cast without checks.
    /// </summary>
    internal sealed class PsycheLockNative
    {
        private const BindingFlags Flags=BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static;
        private readonly FieldInfo _state,_remaining,_level;
        internal PsycheLockNative()
        {
            _state=typeof(GSPsylock).GetField("psy",Flags);
            if(_state==null) throw new MissingFieldException("GSPsylock","psy");
            _remaining=_state.FieldType.GetField("rest",Flags);
            _level=_state.FieldType.GetField("level",Flags);
            if(_remaining==null||_level==null||_remaining.FieldType!=typeof(short)||_level.FieldType!=typeof(short))
                throw new MissingFieldException("GSPsylock.PsylockDispController","rest/level");
        }
        /// <summary>
        /// Each read fetches the current psy value again, so a replaced object is seen, and the
        /// short widens to int.
        /// </summary>
        internal int Remaining{get{return(short)_remaining.GetValue(_state.GetValue(null));}}
        internal int Level{get{return(short)_level.GetValue(_state.GetValue(null));}}
    }

    /// <summary>
    /// Turns psyche-lock events into UI text. Notices are batched in _pending for the advCtrl that
    /// was current when they were queued, and _generation lets Reset cancel callbacks already
    /// handed to the presentation layer.
    /// </summary>
    internal sealed class PsycheLockHandler:IDisposable
    {
        private readonly UiRuntime _runtime;
        private readonly PsycheLockNative _native=new PsycheLockNative();
        private readonly List<Notice> _pending=new List<Notice>();
        /// <summary>
        /// Keys have the form title:animation. Matching ignores case, and Queue builds the lookup
        /// key the same way from the numeric title and the playing animation name.
        /// </summary>
        private readonly Dictionary<string,string> _banners=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        private sealed class Notice{internal string Text;internal AnimationObject Banner;}
        private advCtrl _owner;
        private int _generation;
        private bool _disposed;
        internal PsycheLockHandler(UiRuntime runtime)
        {
            _runtime=runtime;
            foreach(XmlElement b in UiResources.EmbeddedXml("Soltaza.Accessibility.PsycheLockText.xml").SelectNodes("/psycheLocks/banner"))
                _banners.Add(b.GetAttribute("title")+":"+b.GetAttribute("animation"),b.InnerText);
            // Add already throws on a duplicate key, so this count check catches banners added to
            // or removed from the resource and stops construction.
            if(_banners.Count!=18) throw new InvalidOperationException("Psyche-lock banner inventory changed.");
        }
        internal void Appeared()
        {
            int count=_native.Remaining;
            // A newly shown set must show between 1 and 5 locks; any other count throws instead of
            // announcing a wrong number.
            if(count<1||count>5) throw new InvalidOperationException("Invalid visible lock count.");
            Queue("appeared",string.Format(_runtime.Messages.Get("psyche-lock.discovered"),count),null);
        }
        internal void Broken()
        {
            int remaining=_native.Remaining;
            // After a break, the counter must be between 0 and 4.
            if(remaining<0||remaining>4) throw new InvalidOperationException("Invalid remaining lock count after break.");
            Queue("broken",_runtime.Messages.Get("psyche-lock.broken"),null);
        }
        internal void Banner(AnimationObject animation)
        {
            if(animation==null)return;int title=(int)GSStatic.global_work_.title;
            // Only objects with ObjectFOA 56 in title 1, or 86 in title 2, are queued. Their text
            // stays null because it is resolved later from the animation that is actually playing.
            if(title==1&&animation.ObjectFOA==56||title==2&&animation.ObjectFOA==86)Queue("unlocked-banner",null,animation);
        }
        private void Queue(string kind,string text,AnimationObject banner)
        {
            // Nothing is queued after disposal, in title TITLE_GS1, or when there is no active
            // advCtrl.
            if(_disposed||GSStatic.global_work_.title==TitleId.TITLE_GS1||advCtrl.instance==null)return;
            advCtrl owner=advCtrl.instance;
            // A different advCtrl instance makes the old pending notices and UI irrelevant, so
            // Reset clears them and cancels earlier callbacks.
            if(_owner!=null&&_owner!=owner)Reset();
            // The generation and the title:scenario:Room context are captured now and compared
            // when the callback runs.
            _owner=owner;int generation=_generation;string context=Context();
            _pending.Add(new Notice{Text=text,Banner=banner});
            _runtime.Trace("psyche_lock","stage="+kind+" context="+context+" rest="+_native.Remaining);
            _runtime.Presentation.ReadUi(owner,delegate{
                // Callbacks left over from before a Reset, or from another owner, exit without
                // touching the queue.
                if(_generation!=generation||_owner!=owner)return;
                // The queue is copied and cleared before the checks below, so notices are
                // discarded, not retried, if context, foreground or focus changed. When several
                // notices are queued, the first callback handles all of them and later ones find
                // an empty list.
                List<Notice> notices=new List<Notice>(_pending);_pending.Clear();
                if(_disposed||owner!=advCtrl.instance||context!=Context()||!_runtime.Presentation.Foreground()||!Application.isFocused)return;
                List<string> parts=new List<string>();
                foreach(Notice notice in notices)
                {
                    if(notice.Banner==null)
                    {if(!string.IsNullOrEmpty(notice.Text))parts.Add(notice.Text);continue;}
                    AnimationObject banner=notice.Banner;
                    // A banner that was hidden or stopped playing before the callback is skipped
                    // silently.
                    if(!banner.gameObject.activeInHierarchy||!banner.IsPlaying)continue;
                    string key=((int)GSStatic.global_work_.title).ToString(CultureInfo.InvariantCulture)+":"+banner.PlayingAnimationName;
                    string text;
                    // An animation name missing from the reviewed inventory throws rather than
                    // producing no text.
                    if(!_banners.TryGetValue(key,out text))throw new InvalidOperationException("Unreviewed psyche-lock banner: "+banner.PlayingAnimationName);
                    parts.Add(text);
                }
                // For example, a discovery notice followed by a banner becomes two lines of one UI
                // message.
                if(parts.Count>0)_runtime.Presentation.Ui(owner,string.Join("\n",parts.ToArray()),null);
            });
        }
        private static string Context(){return GSStatic.global_work_.title+":"+GSStatic.global_work_.scenario+":"+GSStatic.global_work_.Room;}
        /// <summary>
        /// Returns the formatted remaining count, or null when disposed, outside a challenge, or
        /// when the counters are out of range. When trace is set, each outcome is logged together
        /// with the routine state.
        /// </summary>
        internal string RemainingText(bool trace=false)
        {
            if(_disposed)return null; GlobalWork g=GSStatic.global_work_;
            bool current=CanQuery((int)g.title,g.r.no_0,g.r.no_1,g.r.no_2);
            // The status-screen check runs only when the current routine is not itself a challenge
            // phase.
            bool status=!current&&IsStatusChallenge();
            if(!current&&!status){if(trace)TraceQuery("outside-challenge",g,null,null);return null;}
            int level=_native.Level,remaining=_native.Remaining;
            // The display counts as valid only when level is 1 to 6 and remaining is 0 to 5.
            if(level<1||level>6||remaining<0||remaining>5){if(trace)TraceQuery("invalid-display-state",g,level,remaining);return null;}
            if(trace)TraceQuery(current?"current":"status-return",g,level,remaining);
            return string.Format(_runtime.Messages.Get("psyche-lock.remaining"),remaining);
        }
        /// <summary>
        /// Returns true in title 1 or 2 when the routine is at part 8 and the saved return routine
        /// is at part 5. It then also needs either the saved routine to pass CanQuery, or its mode
        /// to be 9 with menu flag 3 or status page bit 0x10 set.
        /// </summary>
        internal bool IsStatusChallenge()
        {
            GlobalWork g=GSStatic.global_work_;
            if(_disposed||g==null||((int)g.title!=1&&(int)g.title!=2)||g.r.no_0!=8||g.r_bk.no_0!=5)return false;
            if(CanQuery((int)g.title,g.r_bk.no_0,g.r_bk.no_1,g.r_bk.no_2))return true;
            return g.r_bk.no_1==9&&(g.psy_menu_active_flag==3||(GSStatic.status_work_!=null&&(GSStatic.status_work_.page_status&0x10)!=0));
        }
        private void TraceQuery(string stage,GlobalWork g,int? level,int? remaining)
        {_runtime.Trace("psyche_lock_query","stage="+stage+" title="+(int)g.title+" routine="+g.r.no_0+":"+g.r.no_1+":"+g.r.no_2+" return="+g.r_bk.no_0+":"+g.r_bk.no_1+":"+g.r_bk.no_2+" menu="+g.psy_menu_active_flag+" page="+(GSStatic.status_work_==null?"unavailable":GSStatic.status_work_.page_status.ToString(CultureInfo.InvariantCulture))+" level="+(level.HasValue?level.Value.ToString(CultureInfo.InvariantCulture):"unread")+" rest="+(remaining.HasValue?remaining.Value.ToString(CultureInfo.InvariantCulture):"unread"));}
        /// <summary>
        /// Title 1 or 2, part 5, mode 11 and phase 2 to 7 are required; for example, phase 8 or
        /// mode 10 returns false.
        /// </summary>
        internal static bool CanQuery(int title,int part,int mode,int phase){return(title==1||title==2)&&part==5&&mode==11&&phase>=2&&phase<=7;}
        /// <summary>
        /// Clears the owner's UI, then increments _generation so that every callback captured
        /// earlier exits at its first check.
        /// </summary>
        internal void Reset()
        {if(_owner!=null&&_runtime.Presentation!=null)_runtime.Presentation.ClearUi(_owner);_generation++;_owner=null;_pending.Clear();}
        /// <summary>
        /// After Dispose, Queue and RemainingText return early and the banner map is empty.
        /// </summary>
        public void Dispose(){Reset();_disposed=true;_banners.Clear();}
    }

    /// <summary>
    /// Installs the Harmony patches and holds the static hook targets they call.
    /// </summary>
    internal static class PsycheLockHooks
    {
        private const BindingFlags Flags=BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static;
        /// <summary>
        /// Matches on exact parameter types, so passing no types selects the parameterless
        /// overload. A missing method throws, naming the type and method.
        /// </summary>
        private static MethodInfo M(Type type,string name,params Type[] args)
        {
            MethodInfo r=type.GetMethod(name,Flags,null,args,null);
            if(r==null) throw new MissingMethodException(type.FullName,name);
            return r;
        }
        /// <summary>
        /// The hook is found by name alone, so hook names in this class must not be overloaded.
        /// </summary>
        private static HarmonyMethod H(string name){return new HarmonyMethod(typeof(PsycheLockHooks).GetMethod(name,Flags));}
        internal static void Install(Harmony harmony)
        {
            harmony.Patch(M(typeof(GSPsylock),"psylock_move_lock_appear"),transpiler:H("AppearanceCommit"));
            harmony.Patch(M(typeof(GSPsylock),"psylock_move_lock_unlock"),transpiler:H("BreakCommits"));
            harmony.Patch(M(typeof(GSPsylock),"psylock_move_unlock_message"),transpiler:H("BannerCommits"));
            // Display init, MessageSystem.Reset and advCtrl.end share one prefix that drops
            // pending notices.
            harmony.Patch(M(typeof(GSPsylock),"PsylockDisp_init",typeof(int)),prefix:H("Reset"));
            harmony.Patch(M(typeof(GSPsylock),"Set_Psylock_Mode",typeof(int),typeof(int)),prefix:H("Mode"));
            harmony.Patch(M(typeof(MessageSystem),"Reset",typeof(bool)),prefix:H("Reset"));
            harmony.Patch(M(typeof(advCtrl),"end"),prefix:H("Reset"));
        }
        /// <summary>
        /// Runs each hook through UiRuntime.Safe under a source label and skips it when the runtime
        /// has no handler.
        /// </summary>
        private static void Safe(string source,Action<PsycheLockHandler> action)
        {UiRuntime.Safe(source,r=>{if(r.PsycheLocks!=null)action(r.PsycheLocks);});}
        private static void Reset(){Safe("psyche-lock-reset",p=>p.Reset());}
        /// <summary>
        /// Harmony binds __0 to the patched method's first argument, and only the value 11 triggers
        /// a reset.
        /// </summary>
        private static void Mode(int __0){if(__0==11)Reset();}
        private static void Appeared(){Safe("psyche-lock-appeared",p=>p.Appeared());}
        private static void Broken(){Safe("psyche-lock-broken",p=>p.Broken());}
        private static void Banner(AnimationObject animation){Safe("psyche-lock-banner",p=>p.Banner(animation));}
        /// <summary>
        /// Inserts a call to Appeared directly after the store to r_no_0, so the hook runs once
        /// that store has executed.
        /// </summary>
        private static IEnumerable<CodeInstruction> AppearanceCommit(IEnumerable<CodeInstruction> input)
        {
            int count=0;
            foreach(CodeInstruction instruction in input)
            {
                yield return instruction;
                FieldInfo field=instruction.operand as FieldInfo;
                if(instruction.opcode==OpCodes.Stfld&&field!=null&&field.Name=="r_no_0")
                {
                    count++;yield return new CodeInstruction(OpCodes.Call,M(typeof(PsycheLockHooks),"Appeared"));
                }
            }
            // Harmony enumerates this output, so the throw happens after the last instruction and
            // fails the patch unless exactly one such store was found.
            if(count!=1)throw new InvalidOperationException("Psyche-lock appearance commit changed: "+count);
        }
        /// <summary>
        /// After each PlayObject call, Dup copies the returned object so that Banner consumes the
        /// copy and the original code still receives its value.
        /// </summary>
        private static IEnumerable<CodeInstruction> BannerCommits(IEnumerable<CodeInstruction> input)
        {
            MethodInfo play=M(typeof(AnimationSystem),"PlayObject",typeof(int),typeof(int),typeof(int));int count=0;
            foreach(CodeInstruction instruction in input)
            {
                yield return instruction;
                if(!instruction.Calls(play))continue;
                count++;yield return new CodeInstruction(OpCodes.Dup);
                yield return new CodeInstruction(OpCodes.Call,M(typeof(PsycheLockHooks),"Banner",typeof(AnimationObject)));
            }
            // Exactly five PlayObject calls are expected, and any other count fails the patch.
            if(count!=5)throw new InvalidOperationException("Psyche-lock unlock-banner calls changed: "+count);
        }
        /// <summary>
        /// Each store to rest is followed by a call to Broken, so the hook runs after the new value
        /// is written. Exactly two such stores are required.
        /// </summary>
        private static IEnumerable<CodeInstruction> BreakCommits(IEnumerable<CodeInstruction> input)
        {
            int count=0;
            foreach(CodeInstruction instruction in input)
            {
                yield return instruction;
                FieldInfo field=instruction.operand as FieldInfo;
                if(instruction.opcode==OpCodes.Stfld&&field!=null&&field.Name=="rest")
                {
                    count++;yield return new CodeInstruction(OpCodes.Call,M(typeof(PsycheLockHooks),"Broken"));
                }
            }
            if(count!=2)throw new InvalidOperationException("Psyche-lock break commits changed: "+count);
        }
    }
}
