/*
 * Keeps the single current screen and switches it on request. ChangeState, from any thread, only
 * records the wanted state and name under a lock. Update applies that request before running the
 * frame: it unloads the old screen, builds and initialises the one for the new game state, and
 * clears the pause. During an online game Update also toggles a pause with the menu user's Start,
 * and Draw adds a paused banner over the screen.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;

namespace ABB
{
    /// <summary>
    /// Owns the current screen. A change asked for during a frame, or from a network callback
    /// thread, is applied at the start of the next Update: the old state is unloaded and the new
    /// one initialised.
    /// </summary>
    class StateManager
    {
        /// <summary>
        /// The level used when a game state is asked for without a name.
        /// </summary>
        public const string DefaultLevel = "Meadow";

        public static StateManager instance;

        readonly IServiceProvider services;
        /// <summary>
        /// Guards changePending, nextGameState and nextName, which ChangeState may write from a
        /// network thread while Update reads them.
        /// </summary>
        readonly object changeLock = new object();
        State currentState;
        GameState currentGameState;
        bool changePending;
        GameState nextGameState;
        string nextName;
        bool paused;
        SpriteFont font;

        public StateManager(IServiceProvider services)
        {
            this.services = services;
        }

        public GameState CurrentGameState
        {
            get { return currentGameState; }
        }

        public State CurrentState
        {
            get { return currentState; }
        }

        public void ChangeState(GameState gameState)
        {
            ChangeState(gameState, null);
        }

        /// <summary>
        /// name is the menu to open for GameState.Menu and the level to play for a game state.
        /// </summary>
        public void ChangeState(GameState gameState, string name)
        {
            lock (changeLock)
            {
                // A later request overwrites one not yet applied. For example, Menu and then Lobby
                // in the same frame opens only Lobby.
                changePending = true;
                nextGameState = gameState;
                nextName = name;
            }
        }

        void ApplyChange()
        {
            GameState gameState;
            string name;
            // The request is copied out under the lock, so the slower unload and build run without
            // holding it; a request made meanwhile waits for the next Update.
            lock (changeLock)
            {
                if (!changePending)
                {
                    return;
                }
                changePending = false;
                gameState = nextGameState;
                name = nextName;
            }

            if (currentState != null)
            {
                State old = currentState;
                // Cleared before unloading. If building the new screen throws, Draw then finds
                // null and draws nothing, rather than drawing the unloaded screen.
                currentState = null;
                old.UnloadState();
            }
            // A pause never outlives the screen it was made on.
            paused = false;
            currentGameState = gameState;

            switch (gameState)
            {
                case GameState.Menu:
                    MenuState menu = new MenuState();
                    menu.Initialise(services);
                    // A null name opens the main menu.
                    menu.OpenMenu(name ?? MenuState.MainMenu);
                    currentState = menu;
                    break;
                case GameState.WaveDefense:
                    // Every local player starts the mode afresh on the red team, against blue
                    // fighters.
                    foreach (SignedInGamer gamer in Gamer.SignedInGamers)
                    {
                        // PostGameState later reads these tags to show each gamer's score.
                        gamer.Tag = new PlayerEntity(gamer.PlayerIndex, Entity.Side.Red);
                    }
                    WaveDefenseGameState waveDefense = new WaveDefenseGameState();
                    waveDefense.Initialise(services, name ?? DefaultLevel);
                    currentState = waveDefense;
                    break;
                case GameState.OnlineCTH:
                    OnlineCTHGameState onlineCTH = new OnlineCTHGameState();
                    onlineCTH.Initialise(services, name ?? DefaultLevel);
                    currentState = onlineCTH;
                    break;
                case GameState.Upsell:
                    currentState = new UpsellState();
                    currentState.Initialise(services);
                    break;
                case GameState.LocalPostGame:
                case GameState.OnlinePostGame:
                    // One screen class serves both post-game states; the flag tells it whether
                    // leaving it must also leave the network session.
                    currentState = new PostGameState(gameState == GameState.OnlinePostGame);
                    currentState.Initialise(services);
                    break;
                case GameState.Lobby:
                    currentState = new LobbyState();
                    currentState.Initialise(services);
                    break;
                case GameState.JoinOnlineCTH:
                case GameState.JoinOnlineDeathmatch:
                case GameState.JoinOnlineTeamDeathmatch:
                    FindGamesState findGames = new FindGamesState();
                    findGames.Initialise(services);
                    // The same find screen serves all three join modes and is told by the game
                    // state which kind to look for.
                    findGames.SetGameType(gameState);
                    currentState = findGames;
                    break;
                default:
                    // An unhandled game state fails here, at the Update after the request, and not
                    // in ChangeState.
                    throw new ArgumentException("No screen is made for " + gameState);
            }
        }

        public void Update(GameTime gameTime)
        {
            // Applied first, so a request made during the last frame or from a network callback
            // takes effect before this frame's update.
            ApplyChange();

            // Start pauses this machine's online game: the state then only keeps the session,
            // scores and timers running.
            OnlineCTHGameState online = currentState as OnlineCTHGameState;
            if (online != null)
            {
                // Start is read only while an online capture game is current; the pause affects
                // this machine alone.
                if (InputState.instance.IsPadButtonHit(Global.instance.MenuUser, PadButtons.Start))
                {
                    paused = !paused;
                }
                if (paused)
                {
                    online.UpdatePaused(gameTime);
                    return;
                }
            }
            // A ChangeState must have been made before the first Update, so that a state exists
            // here.
            currentState.Update(gameTime);
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            if (currentState == null)
            {
                return;
            }
            currentState.Draw(gameTime, spriteBatch);

            if (paused)
            {
                // The font is loaded the first time the banner is drawn, through a ContentManager
                // of its own.
                if (font == null)
                {
                    font = new ContentManager(services, "Content").Load<SpriteFont>("Fonts/TempFont");
                }
                // The banner is placed against the default viewport, whatever viewport the
                // screen's Draw left set.
                Global.instance.graphicsDevice.Viewport = Global.instance.defaultViewport;
                spriteBatch.Begin();
                spriteBatch.DrawOutlinedText(font, "PAUSED - press Start", Color.White, Color.Black, 2.0f, 0,
                    new Vector2(640, 360), true);
                spriteBatch.End();
            }
        }
    }
}
