// Stand-in for the game's action studio: character, action and background lists plus the voice table (Assembly-CSharp).
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class GalleryActionStudioCtrl : MonoBehaviour
{
    /// <summary>One list of the studio (characters, actions or backgrounds) and its selected row.</summary>
    class SelectReference
    {
        int current_select_index_;
        public List<GalleryActionStudioListItemContent> m_Contents = new List<GalleryActionStudioListItemContent>();

        public int CurrentSelectIndex
        {
            get { return current_select_index_; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { current_select_index_ = value; }
        }
    }

    public partial class VoiceData
    {
        public int CharacterSpriteIndex;
    }

    public partial class CharacterData
    {
        public int IconNoteNo;
        public TextDataCtrl.GalleryTextID NameText;
    }

    static readonly List<VoiceData> VOICE_TABLE = new List<VoiceData>
    {
        new VoiceData { CharacterSpriteIndex = 10 },
        new VoiceData { CharacterSpriteIndex = 11 },
    };

    static readonly Dictionary<TitleId, List<CharacterData>> CHARACTER_TABLE = new Dictionary<TitleId, List<CharacterData>>
    {
        { TitleId.TITLE_GS1, new List<CharacterData>
            {
                new CharacterData { IconNoteNo = 10, NameText = TextDataCtrl.GalleryTextID.CHARACTER_0 },
                new CharacterData { IconNoteNo = 11, NameText = TextDataCtrl.GalleryTextID.CHARACTER_1 },
            } },
    };

    public bool m_IsExecuting;
    public bool m_IsExecShowList;
    public int m_CurrentContent;
    List<SelectReference> m_ListItem = new List<SelectReference>();

    void Awake()
    {
        string[][] rows =
        {
            new[] { "A young lawyer in a grey suit.", "A tired police inspector in a long coat." },
            new[] { "Points across the room.", "Slams both hands on the desk.", "Folds arms and thinks." },
            new[] { "The courtroom.", "A small office at night." },
        };
        for (int list = 0; list < rows.Length; list++)
        {
            SelectReference reference = new SelectReference();
            for (int i = 0; i < rows[list].Length; i++)
                reference.m_Contents.Add(new GalleryActionStudioListItemContent { Identifer = list * 100 + i, BodyMessage = rows[list][i] });
            m_ListItem.Add(reference);
        }
    }

    /// <summary>Focuses list content (0 characters, 1 actions, 2 backgrounds).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectItem(int content)
    {
        m_CurrentContent = content;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCharacterTable(int index)
    {
        m_ListItem[0].CurrentSelectIndex = index;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateActionTable(int index)
    {
        m_ListItem[1].CurrentSelectIndex = index;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBackgroundTable(int index)
    {
        m_ListItem[2].CurrentSelectIndex = index;
    }

    /// <summary>The guide change effect: one frame.</summary>
    public IEnumerator PlayChangeGuideAsync()
    {
        yield return null;
    }
}
