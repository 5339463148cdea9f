/*
 * Enumerations for the game summary component: favourite colour variants, an opened or closed
 * state, and error codes for updating the game and the state.
 */
namespace Launcher.components.GameSmallData
{
    public enum EColorType
    {
        Favorite,
        Favorite_Enter,
        Favorite_Selected
    }

    public enum EGameSmallData
    {
        FailUpdateGame,
        FailUpdateState
    }

    public enum EState
    {
        Opened,
        Closed
    }

    public enum EUpdateGame
    {
        Exception,
        GameWasNull
    }

    public enum EUpdateState
    {
        Exception,
    }
}
