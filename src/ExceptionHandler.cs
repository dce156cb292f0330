using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;

namespace ABB {
	/// <summary>
	/// Shown after a crash; it records whether any of the four controllers is pressing A so the
	/// caller can act on hasPressedA.
	/// </summary>
	public class ExceptionHandler
    {
        #region INITIALISATION

        private readonly Exception exception;
		Texture2D image;

        /// <summary>
        /// Only ever set to true here, never cleared by this class, so once any pad presses A it
        /// stays true.
        /// </summary>
        public bool hasPressedA;
		
		public ExceptionHandler(Exception exception)
        {
            this.exception = exception;
        }

		public void Initialize(ContentManager content)
        {
			image = content.Load<Texture2D>("Menus/Exception");
        }
        #endregion INITIALISATION

        #region UPDATE

        /// <summary>
		/// Updates the specified game time.
		/// </summary>
		/// <param name="gameTime">The game time.</param>
		public void Update(GameTime gameTime)
		{
			// Check if button A has been pressed on the first controller and record it if so
			GamePadState gamePadState = GamePad.GetState(PlayerIndex.One);
			// Each pad is polled for held state, not a fresh press, so the select sound can repeat
			// every frame while A stays down.
			GamePadButtons buttons = gamePadState.Buttons;
			if (buttons.A == ButtonState.Pressed)
			{
				hasPressedA = true;
				// Sound failures are swallowed so that a broken sound system cannot throw again
				// from the crash screen.
				try
				{
					SoundManager.instance.PlaySound("MenuSelect");

				}
				catch (Exception)
				{
				}
			}
			
			//Same again for the second controller
			GamePadState gamePadState2 = GamePad.GetState(PlayerIndex.Two);
			GamePadButtons buttons2 = gamePadState2.Buttons;
			if (buttons2.A == ButtonState.Pressed)
			{
				hasPressedA = true;
				try
				{
					SoundManager.instance.PlaySound("MenuSelect");

				}
				catch (Exception)
				{
				}
			}

			
			//Same again for the third controller
			GamePadState gamePadState3 = GamePad.GetState(PlayerIndex.Three);
			GamePadButtons buttons3 = gamePadState3.Buttons;
			if (buttons3.A == ButtonState.Pressed)
			{
				hasPressedA = true;
				try
				{
					SoundManager.instance.PlaySound("MenuSelect");

				}
				catch (Exception)
				{
				}
			}
			
			//Same again for the fourth controller
			GamePadState gamePadState4 = GamePad.GetState(PlayerIndex.Four);
			GamePadButtons buttons4 = gamePadState4.Buttons;
			if (buttons4.A == ButtonState.Pressed)
			{
				hasPressedA = true;
				try
				{
					SoundManager.instance.PlaySound("MenuSelect");

				}
				catch (Exception)
				{
				}
			}
		}
        #endregion			UPDATE

        #region DRAW

		/// <summary>
		/// Renders the exception screen
		/// </summary>
		/// <param name="gameTime"></param>
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
			// Cleared to black first so any area the image does not cover shows no leftover frame.
			Global.instance.graphicsDevice.Clear(Color.Black);

			spriteBatch.Begin();
			spriteBatch.Draw(image, Vector2.Zero, Color.White);
			spriteBatch.End();
        }
        #endregion DRAW
    }
}
