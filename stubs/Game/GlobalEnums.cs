/*
 * Stand-in for the game's GlobalEnums: the game and UI states the plug-in checks, and a few made-up
 * map zones that the sample bench table names.
 */
namespace GlobalEnums
{
    public enum GameState
    {
        MAIN_MENU,
        LOADING,
        PLAYING,
        PAUSED
    }

    public enum UIState
    {
        MAIN_MENU_HOME,
        LOADING,
        PLAYING,
        PAUSED
    }

    public enum MapZone
    {
        NONE,
        TOWN,
        CAVES,
        FOREST,
        RUINS,
        SHORE
    }
}
