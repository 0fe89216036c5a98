// Stand-in for the game's bloodstain phases in the luminol minigame (Assembly-CSharp).

public enum BloodstainState { Rest, Appear, Acquired, Finish }
