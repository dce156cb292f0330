using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;

/************************************************************/
/// State used when player has entered game online. Basically
/// this displays list of network games to join. This includes 
/// functionality to refresh game list, joining games and returning
/// to main online menu
/************************************************************/
namespace ABB {
    /// <summary>
    /// Lists sessions for one game mode, shows thirteen rows at a time, and joins asynchronously.
    /// </summary>
    class FindGamesState : State
    {
        InputState inputHandler;
        Texture2D bgImage;
        SpriteFont font;
        bool moveDown;
        bool prevMoveDown;
        bool moveUp;
        bool prevMoveUp;
        int rangeBegin;
        /// <summary>
        /// Overwritten with 13 by RefreshGameList, which SetGameType calls, so the list shows 13
        /// rows once a mode is set.
        /// </summary>
        int rangeEnd = 15;

        /// <summary>
        /// Index within the visible window, not within sessions; the session index is rangeBegin +
        /// currentSelection.
        /// </summary>
        int currentSelection;
		
		AvailableNetworkSessionCollection sessions;
        GameState currentGameType;
        string currentMessage = "";

        /// <summary>
        /// Starts at 5 so no message shows until SetMessageText resets it to 0; it then shows for
        /// five seconds.
        /// </summary>
        float messageTimer = 5.0f;

        GameState stateToJoin;

        /// <summary>
        /// Once a join has begun, all menu input is ignored until GameJoined clears this on
        /// failure.
        /// </summary>
        bool joiningSession;

        public FindGamesState()
        {
            inputHandler = InputState.instance;
        }

        public override void Initialise(IServiceProvider serv)
        {
            base.Initialise(serv);

            bgImage = contentManager.Load<Texture2D>("Menus/Find_Games");
			font = contentManager.Load<SpriteFont>("Fonts/LobbyFontSmall");
        }

		/// <summary>
		/// Sets the type of network game that is to be searched for
		/// </summary>
        public void SetGameType(GameState gameState)
        {
            currentGameType = gameState;
			RefreshGameList();
        }


		/// <summary>
		/// Refreshes the game list.
		/// </summary>
        public void RefreshGameList()
        {
            // Every refresh resets the window to the top, so the previous selection is lost.
            sessions = NetworkManager.instance.FindSessions(2, currentGameType);
            rangeBegin = 0;
            rangeEnd = 13;
            currentSelection = 0;
        }

		/// <summary>
		/// Gets the selected session.
		/// </summary>
		/// <returns></returns>
        public AvailableNetworkSession GetSelectedSession()
        {
            // Maps the row to a session by adding the window offset, e.g. row 12 with rangeBegin 3
            // gives sessions[15].
            if(sessions.Count > 0)
                return sessions[currentSelection+rangeBegin];
            else
                return null;
        }
		
		/// <summary>
		/// Sets the text that is displayed as a message to the user.
		/// </summary>
		/// <param name="text">The text.</param>
        public void SetMessageText(string text)
        {
            currentMessage = text;
            messageTimer = 0;
        }

		/// <summary>
		/// Handles primary user input for the state. Will allow the user to cycle through available
		///	network games using the dpad or analogue. Will allow the user to select a session using
		/// the a button.
		/// </summary>
		/// <param name="gameTime"></param>
		#region INPUT HANDLING
        public override void Update(GameTime gameTime)
        {
            // Stops counting at about five seconds so the timer cannot grow without limit while
            // idle.
            if (messageTimer < 5.0f) { messageTimer += (float)gameTime.ElapsedGameTime.TotalSeconds; }

			
            if (!joiningSession)
            {
                if (inputHandler.IsPadButtonHit(Global.instance.MenuUser, PadButtons.A))
                {
                    SoundManager.instance.PlaySound("MenuSelect");

                    try
                    {
                        AvailableNetworkSession session = GetSelectedSession();

                        if (session != null)
                        {
                            // Set before the join begins, since its callback may fail and clear
                            // it at once; the catch enables input again after a synchronous throw.
                            joiningSession = true;

                            SetMessageText("Joining Game...");
                            // The mode is read from the first session property after the join
                            // begins; if that read throws, the catch refreshes the list while the
                            // join is still in progress.
                            NetworkSession.BeginJoin(session, new AsyncCallback(GameJoined), null);
							stateToJoin = (GameState)(session.SessionProperties[0].Value);
                        }
					}
                    catch (Exception)
                    {
                        joiningSession = false;
                        RefreshGameList();
                        SetMessageText("Join Game Failed!");
                    }

                }

                if (inputHandler.IsPadButtonHit(Global.instance.MenuUser, PadButtons.B))
                {
                    // Each join mode returns to its own menu, and both deathmatch modes share one
                    // selector. Other modes change no state but still play the sound.
                    if (currentGameType == GameState.JoinOnlineCTH) { StateManager.instance.ChangeState(GameState.Menu, "OnlineGameMenu"); }
                    else if (currentGameType == GameState.JoinOnlineDeathmatch) { StateManager.instance.ChangeState(GameState.Menu, "OnlineDeathmatchSelector"); }
					else if (currentGameType == GameState.JoinOnlineTeamDeathmatch) { StateManager.instance.ChangeState(GameState.Menu, "OnlineDeathmatchSelector"); }
                    SoundManager.instance.PlaySound("MenuSelect");

                }

				// Will search for games again
                if (inputHandler.IsPadButtonHit(Global.instance.MenuUser, PadButtons.Y))
                {
                    SoundManager.instance.PlaySound("MenuSelect");
                    currentSelection = 0;
                    RefreshGameList();
                }
				
				// Incrementing or decrementing the current selection
                if (inputHandler.IsPadButtonHit(Global.instance.MenuUser, PadButtons.DPadDown) || inputHandler.GetAnalogueStick(Global.instance.MenuUser, PadButtons.LeftStick).Y <= -0.5) { moveDown = true; }
				// The stick counts past half deflection. Both checks run each frame, and down wins
				// when both are set.
				if (inputHandler.IsPadButtonHit(Global.instance.MenuUser, PadButtons.DPadUp) || inputHandler.GetAnalogueStick(Global.instance.MenuUser, PadButtons.LeftStick).Y >= 0.5) { moveUp = true; }
                // Acting only on the first frame of a move stops a held stick from scrolling every
                // frame.
                if (moveDown && !prevMoveDown)
                {
                    if (currentSelection < sessions.Count - 1)
                    {
                        SoundManager.instance.PlaySound("MenuMove");
						
                        // Row 12 is the last of the 13 visible rows; past it the window scrolls
                        // instead of the cursor.
                        if (currentSelection < 12)
                        {
                            currentSelection++;
                        }
                        else
                        {
                            // The window scrolls only while later sessions remain, e.g. 20
                            // sessions let rangeEnd reach 20.
                            if (rangeEnd < sessions.Count)
                            {
                                rangeBegin++;
                                rangeEnd++;
                            }
                        }
                    }
                }
                else if (moveUp && !prevMoveUp)
                {
                    // Unlike moving down, the sound plays even when already at the top of the
                    // list.
                    SoundManager.instance.PlaySound("MenuMove");
                    if (currentSelection > 0)
                    {
                        currentSelection--;
                    }
                    else
                    {
                        if (rangeBegin > 0)
                        {
                            rangeBegin--;
                            rangeEnd--;
                        }
                    }
                }
            }

            // These flags are cleared every frame, so moveDown and moveUp mean "requested this
            // frame".
            prevMoveDown = moveDown;
            prevMoveUp = moveUp;
            moveUp = false;
            moveDown = false;
			base.Update(gameTime);
        }
		#endregion INPUT HANDLING

        /// <summary>
		/// Compeltes the process of joining a game.
		/// </summary>
		/// <param name="result">The result.</param>
		#region JOINGAME
        void GameJoined(IAsyncResult result)
        {
            // This runs on the network callback thread, not the update loop. A failed join
            // re-enables input and shows an error.
            try
            {
                NetworkManager.instance.JoinSession(result);
            }
            catch
            {
                joiningSession = false;
                SetMessageText("Join Game Failed!");
            }
        }
		#endregion JOiNGAME
		
		/// <summary>
		/// Renders the primary image for the FindGamesState.
		/// </summary>
		/// <param name="gameTime"></param>
		/// <param name="spriteBatch"></param>
		#region DRAW
        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            //draw
            spriteBatch.Begin();
            spriteBatch.Draw(bgImage, new Vector2(0, 0), Color.White);

            int yPos = 0;

			// Will display the available network games, highlighting
			// the current selection
            if (sessions.Count > 0)
            {
                // The loop stops early when fewer sessions remain than the window holds.
                for (int i = rangeBegin; i < rangeEnd; i++)
                {
                    if (i > sessions.Count-1)
                        break;

                    // yPos is the row within the window, compared against the window-relative
                    // selection.
                    if (yPos == currentSelection)
                    {
                        spriteBatch.DrawOutlinedText(font, sessions[i].HostGamertag, Color.White, Color.Red, 1.0f, 0, new Vector2(134, 155 + (30 * yPos)), false);
                        // The player count is shown against a fixed maximum of 8.
                        spriteBatch.DrawOutlinedText(font, sessions[i].CurrentGamerCount + "/8", Color.White, Color.Red, 1.0f, 0, new Vector2(545, 155 + (30 * yPos)), false);
                    }
                    else
                    {
                        spriteBatch.DrawOutlinedText(font, sessions[i].HostGamertag, Color.White, Color.Black, 1.0f, 0, new Vector2(134, 155 + (30 * yPos)), false);
                        spriteBatch.DrawOutlinedText(font, sessions[i].CurrentGamerCount + "/8", Color.White, Color.Black, 1.0f, 0, new Vector2(545, 155 + (30 * yPos)), false);
                    }
                    yPos++;
                }
            }
			// incase of a lack of available games ot display, there is a error message.
            else
            {
                spriteBatch.DrawOutlinedText(font, "No Games Found", Color.White, Color.Black, 1.0f, 0, new Vector2(502, 360), true);
            }

			// Will display any message pertinent to searching for and joining games.
            if (currentMessage != "" && messageTimer < 5.0f)
            {
                // Centred vertically on y = 360 using half the measured text height.
                spriteBatch.DrawOutlinedText(font, currentMessage, Color.White, Color.Red, 1.0f, 0, new Vector2(941, 360 - font.MeasureString(currentMessage).Y / 2), false);
            }

            spriteBatch.End();
        }
		#endregion DRAW
	}
}
