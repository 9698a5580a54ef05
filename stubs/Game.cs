// Stand-in for the game's own classes that the plug-in patches or reads, not the game: plain
// behaviours. The patched methods keep the parameter names that the patches bind and stay out of
// line so that Harmony can patch them; their bodies do the least the start needs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Level
{
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;

    public Level levelCurrent;
    public Level levelMainMenu;
    public Level levelLobbyMenu;
    public Level levelShop;
    public Level levelLobby;
    public Level levelArena;

    public enum ChangeLevelType
    {
        Normal,
        MainMenu
    }

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLevel(string _levelName, int _levelsCompleted, bool _gameOver)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetProgress()
    {
    }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;

    public enum gameState
    {
        Load,
        Main,
        Lobby
    }

    public gameState currentState;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OutroStart()
    {
    }
}

public class LevelGenerator : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateDone()
    {
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;

    /// <summary>
    /// The current save's file name, such as "slot1.sav".
    /// </summary>
    public string saveFileCurrent;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveFileDelete(string saveFileName)
    {
    }
}

public class ValuableObject : MonoBehaviour
{
    public float dollarValueOriginal;
    public float dollarValueCurrent;
    public bool dollarValueSet;
    public bool discovered;

    public void Discover(ValuableDiscoverGraphic.State _state)
    {
    }
}

public class ValuableDiscoverGraphic : MonoBehaviour
{
    public enum State
    {
        Discover
    }
}

public class RoomVolume : MonoBehaviour
{
    public bool Truck;
}

public class RoomVolumeCheck : MonoBehaviour
{
    public List<RoomVolume> CurrentRooms = new List<RoomVolume>();
}

public class TruckDoor : MonoBehaviour
{
}

public class MainMenuOpen : MonoBehaviour
{
}

public static class SemiFunc
{
    /// <summary>
    /// Whether the game is a multiplayer one: the host or a test sets it.
    /// </summary>
    public static bool multiplayer;

    public static bool IsMultiplayer() => multiplayer;
}
