// Stand-in for the game's luminol minigame phases (Assembly-CSharp).

public enum luminolState { Decide, Spray, Result, Acquired, End }
