/*
 * Names shared by the states and managers: game screens, round phases, time limits, pad controls
 * and bullet kinds.
 */
namespace ABB
{
    enum GameState
    {
        Menu,
        WaveDefense,
        Upsell,
        LocalPostGame,
        OnlinePostGame,
        JoinOnlineCTH,
        JoinOnlineDeathmatch,
        JoinOnlineTeamDeathmatch,
        LocalCTH,
        OnlineCTH,
        Lobby
    }

    enum GameplayState
    {
        Countdown,
        Game,
        RoundOver
    }

    /// <summary>
    /// HUD.TimeLeft turns these into 150, 300 and 600 seconds.
    /// </summary>
    enum RoundTimeLimits
    {
        FreeForAll,
        FiveMins,
        TenMins
    }

    enum PadButtons
    {
        A,
        B,
        X,
        Y,
        Start,
        DPadUp,
        DPadDown,
        LeftStick,
        RightStick,
        LeftTrigger,
        RightTrigger
    }

    /// <summary>
    /// BulletManager's colours are indexed by these values.
    /// </summary>
    public enum BulletType
    {
        MGBullet,
        Rocket,
        PollenBeam,
        StickyGrenade,
        Shotgun
    }
}
