using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace ABB
{
    /// <summary>
    /// The game: 1280x720, signs in the local players, then each frame updates the input and the
    /// current state and draws it. An exception from a state is logged and the crash screen is
    /// shown in its place until A is pressed, which quits.
    /// </summary>
    class ABBGame : Game
    {
        readonly GraphicsDeviceManager graphics;
        readonly int noOfLocalPlayers;
        SpriteBatch spriteBatch;
        ExceptionHandler exceptionHandler;

        public ABBGame(int noOfLocalPlayers)
        {
            this.noOfLocalPlayers = Math.Clamp(noOfLocalPlayers, 1, 4);
            graphics = new GraphicsDeviceManager(this);
            graphics.PreferredBackBufferWidth = 1280;
            graphics.PreferredBackBufferHeight = 720;
            Content.RootDirectory = "Content";
        }

        public ExceptionHandler ExceptionHandler
        {
            get { return exceptionHandler; }
        }

        protected override void Initialize()
        {
            base.Initialize();
            Start(noOfLocalPlayers);
        }

        /// <summary>Signs the local players in and starts every shared object afresh, at the main
        /// menu.</summary>
        internal void Start(int players)
        {
            if (StateManager.instance != null && StateManager.instance.CurrentState != null)
            {
                StateManager.instance.CurrentState.UnloadState();
            }
            exceptionHandler = null;

            Guide.ShowSignIn(players, false);

            Global.instance = new Global(GraphicsDevice, players);
            InputState.instance = new InputState();
            SoundManager.instance = new SoundManager();
            LevelManager.instance = new LevelManager();
            ParticleManager.instance = new ParticleManager();
            NetworkManager.instance = new NetworkManager();
            StateManager.instance = new StateManager(Services);
            StateManager.instance.ChangeState(GameState.Menu);
        }

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);
        }

        protected override void Update(GameTime gameTime)
        {
            UpdateFrame(gameTime, Keyboard.GetState());
            base.Update(gameTime);
        }

        /// <summary>One frame of input and state, with the keyboard as it is now.</summary>
        internal void UpdateFrame(GameTime gameTime, KeyboardState keyboard)
        {
            if (exceptionHandler != null)
            {
                InputState.instance.Update(keyboard);
                exceptionHandler.Update(gameTime);
                if (exceptionHandler.hasPressedA || InputState.instance.IsPadButtonHit(PlayerIndex.One, PadButtons.A))
                {
                    Exit();
                }
                return;
            }

            try
            {
                InputState.instance.Update(keyboard);
                StateManager.instance.Update(gameTime);
            }
            catch (Exception e)
            {
                ShowException(e);
            }
        }

        protected override void Draw(GameTime gameTime)
        {
            DrawFrame(gameTime);
            base.Draw(gameTime);
        }

        /// <summary>Draws the current state, or the crash screen once a state has failed.</summary>
        internal void DrawFrame(GameTime gameTime)
        {
            GraphicsDevice.Viewport = Global.instance.defaultViewport;
            GraphicsDevice.Clear(Color.Black);

            if (exceptionHandler == null)
            {
                try
                {
                    StateManager.instance.Draw(gameTime, spriteBatch);
                }
                catch (Exception e)
                {
                    ShowException(e);
                }
            }
            if (exceptionHandler != null)
            {
                GraphicsDevice.Viewport = Global.instance.defaultViewport;
                exceptionHandler.Draw(gameTime, spriteBatch);
            }
        }

        void ShowException(Exception e)
        {
            Console.Error.WriteLine(e);
            // A state that failed mid-draw may have left the sprite batch begun.
            spriteBatch = new SpriteBatch(GraphicsDevice);
            exceptionHandler = new ExceptionHandler(e);
            exceptionHandler.Initialize(Content);
        }
    }
}
