/*
 * Shows a full-screen upsell image and reacts to the menu user's pad each frame. A returns to the
 * post-game screen, X starts a purchase, and once trial mode ends with the guide closed the screen
 * moves on by itself.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;

namespace ABB
{
    class UpsellState : State
    {
        Texture2D upsellImage;

        public UpsellState()
        {
        }

        public override void Initialise(IServiceProvider serv)
        {
            base.Initialise(serv);

            upsellImage = contentManager.Load<Texture2D>("Menus/Upsell");
        }

        public override void UnloadState()
        {
            base.UnloadState();
        }

        public override void Update(GameTime gameTime)
        {
            float time = (float)gameTime.ElapsedGameTime.TotalSeconds;

            // A is ignored while the system guide is visible, so a press meant for that overlay
            // doesn't leave this screen.
            if (InputState.instance.IsPadButtonHit(Global.instance.MenuUser, PadButtons.A) && !Guide.IsVisible)
            {
                SoundManager.instance.PlaySound("MenuSelect");
                StateManager.instance.ChangeState(GameState.LocalPostGame);
            }
            else if (InputState.instance.IsPadButtonHit(Global.instance.MenuUser, PadButtons.X))
            {
                SoundManager.instance.PlaySound("MenuSelect");
                Global.instance.PurchaseGame();
            }

            // if the purchase has completed then we're no longer in trial mode, so continue to the postgame screen
            if (!Global.instance.IsInTrialMode && !Guide.IsVisible)
            {
                // Waiting for the guide to close keeps the switch from happening while the
                // purchase overlay is still on screen.
                StateManager.instance.ChangeState(GameState.LocalPostGame);
            }

            base.Update(gameTime);
        }

        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            spriteBatch.Begin();

            // Drawn at the origin with white tint, so the image appears unscaled and uncoloured.
            spriteBatch.Draw(upsellImage, new Vector2(0, 0), Color.White);

            spriteBatch.End();

            base.Draw(gameTime, spriteBatch);
        }
    }
}
