// Stand-in for the game's gallery music player (Assembly-CSharp).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class GalleryOrchestraCtrl : MonoBehaviour
{
    public enum PlayMode { ALL, REPEAT_ONE, SHUFFLE }

    public partial class SongData
    {
        public TextDataCtrl.GalleryTextID NameText;
    }

    /// <summary>Songs per album (series).</summary>
    static readonly Dictionary<TitleId, List<SongData>> ALBUM_TABLE = new Dictionary<TitleId, List<SongData>>
    {
        { TitleId.TITLE_GS1, new List<SongData> { new SongData { NameText = TextDataCtrl.GalleryTextID.SONG_GS1_0 }, new SongData { NameText = TextDataCtrl.GalleryTextID.SONG_GS1_1 } } },
        { TitleId.TITLE_GS2, new List<SongData> { new SongData { NameText = TextDataCtrl.GalleryTextID.SONG_GS2_0 } } },
        { TitleId.TITLE_GS3, new List<SongData> { new SongData { NameText = TextDataCtrl.GalleryTextID.SONG_GS3_0 } } },
    };

    bool is_init_;
    public bool m_IsExecuting;
    public int m_CurrentSelectIndex;
    public TitleId m_CurrentSelectTitle;
    public Text m_BgmSettingText;
    public Text[] m_SongText;
    public Text m_ModeText;
    public PlayMode m_PlayMode;
    public bool m_IsBgmSetting;

    public bool IsInit
    {
        get { return is_init_; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set { is_init_ = value; }
    }

    void Awake()
    {
        m_BgmSettingText = NewText("bgm_setting", "Menu music: default");
        m_SongText = new[] { NewText("song", "") };
        m_ModeText = NewText("mode", "Play all songs");
    }

    Text NewText(string name, string value)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(transform, false);
        Text text = child.AddComponent<Text>();
        text.text = value;
        return text;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectSong(int index)
    {
        m_CurrentSelectIndex = index;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePage(TitleId title)
    {
        m_CurrentSelectTitle = title;
        m_CurrentSelectIndex = 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayMode(PlayMode mode)
    {
        m_PlayMode = mode;
        m_ModeText.text = mode == PlayMode.ALL ? "Play all songs" : mode == PlayMode.REPEAT_ONE ? "Repeat one song" : "Shuffle songs";
    }

    /// <summary>Shows the selected song as the one now playing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInformationSongText()
    {
        m_SongText[0].text = TextDataCtrl.GetText(ALBUM_TABLE[m_CurrentSelectTitle][m_CurrentSelectIndex].NameText, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleSettingBgmModeIfNeeded()
    {
        m_IsBgmSetting = !m_IsBgmSetting;
        m_BgmSettingText.text = m_IsBgmSetting ? "Menu music: this song" : "Menu music: default";
    }
}
