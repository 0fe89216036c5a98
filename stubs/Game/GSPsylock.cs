// Stand-in for the game's psyche-lock display (Assembly-CSharp): lock count, appearance, breaks and the unlock banner.
using System.Runtime.CompilerServices;
using UnityEngine;

public static partial class GSPsylock
{
    public class PsylockDispController
    {
        /// <summary>Locks still closed.</summary>
        public short rest;
        /// <summary>Locks in this challenge (1..5).</summary>
        public short level;
        /// <summary>Appearance step: 0 hidden, 1 shown.</summary>
        public int r_no_0;
    }

    public static PsylockDispController psy = new PsylockDispController();
    static int mode_;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PsylockDisp_init(int level)
    {
        psy = new PsylockDispController();
        psy.level = (short)level;
        psy.rest = (short)level;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Set_Psylock_Mode(int mode, int arg)
    {
        mode_ = mode;
    }

    /// <summary>The chains appear: the one store to r_no_0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void psylock_move_lock_appear()
    {
        if (psy.r_no_0 != 0) return;
        psy.r_no_0 = 1;
    }

    /// <summary>One lock breaks: two stores to rest (one more left, or the last one).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void psylock_move_lock_unlock()
    {
        if (psy.rest <= 0) return;
        if (psy.rest > 1)
        {
            psy.rest = (short)(psy.rest - 1);
        }
        else
        {
            psy.rest = 0;
        }
    }

    /// <summary>
    /// The unlock message: five objects (the banner in the current language, then four chain pieces).
    /// The banner is object 56 in title 2 and object 86 in title 3.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void psylock_move_unlock_message()
    {
        AnimationSystem anim = AnimationSystem.Instance;
        int banner = GSStatic.global_work_.title == TitleId.TITLE_GS3 ? 86 : 56;
        anim.PlayObject(banner, 1, 100 + (int)GSStatic.global_work_.language);
        anim.PlayObject(banner + 1, 2, 0);
        anim.PlayObject(banner + 1, 2, 1);
        anim.PlayObject(banner + 1, 2, 2);
        anim.PlayObject(banner + 1, 2, 3);
    }
}
