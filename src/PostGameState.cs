/*
 * Shows the results of the last game from the shared post-game data and waits for the menu user's
 * A press. That press plays the select sound, leaves the network session if the screen was opened
 * for an online game, and asks the state manager for the menu. The switch itself happens at the
 * start of the next update.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;

namespace ABB
{
    /// <summary>
    /// The results of the last game, from Global.postGameData; A returns to the main menu,
    /// leaving the online session first.
    /// </summary>
    class PostGameState : State
    {
        /// <summary>
        /// Set by StateManager according to which post-game state was asked for; only this decides
        /// whether A also leaves the network session.
        /// </summary>
        readonly bool online;
        SpriteFont font;

        public PostGameState(bool online)
        {
            this.online = online;
        }

        public override void Initialise(IServiceProvider serv)
        {
            base.Initialise(serv);
            font = contentManager.Load<SpriteFont>("Fonts/TempFont");
        }

        public override void Update(GameTime gameTime)
        {
            if (InputState.instance.IsPadButtonHit(Global.instance.MenuUser, PadButtons.A))
            {
                SoundManager.instance.PlaySound("MenuSelect");
                if (online)
                {
                    NetworkManager.instance.LeaveSession();
                }
                // This only records the request; the screen is unloaded when StateManager applies
                // the change at its next Update.
                StateManager.instance.ChangeState(GameState.Menu);
            }
        }

        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            PostGameData data = Global.instance.postGameData;
            Global.instance.graphicsDevice.Clear(new Color(20, 30, 40));
            spriteBatch.Begin();
            spriteBatch.DrawOutlinedText(font, "RESULTS - " + data.gameMode, Color.Gold, Color.Black, 1.8f, 0, new Vector2(640, 100), true);

            // Rows go down the screen from here. With a winner line the gamer rows start at 230,
            // otherwise at 170, and each row adds 40: with a winner and three gamers they sit at
            // 230, 270 and 310.
            float y = 170;
            if (data.winningSide != null)
            {
                // Neutral counts as a draw; any other side prints its enum name in capitals, so
                // Side.Red gives "RED WINS".
                string winner = data.winningSide == Entity.Side.Neutral ? "DRAW" : data.winningSide.ToString().ToUpper() + " WINS";
                spriteBatch.DrawOutlinedText(font, winner + "   RED " + data.redScore + " - " + data.blueScore + " BLUE", Color.White, Color.Black, 1.3f, 0, new Vector2(640, y), true);
                y += 60;
            }
            foreach (Gamer gamer in data.gamerList)
            {
                // A gamer whose Tag is not a PlayerEntity, or is null, is listed with a score of
                // 0.
                PlayerEntity player = gamer.Tag as PlayerEntity;
                spriteBatch.DrawOutlinedText(font, gamer.Gamertag, Color.White, Color.Black, 1.2f, 0, new Vector2(400, y), false);
                spriteBatch.DrawOutlinedText(font, (player != null ? player.Score : 0).ToString(), Color.White, Color.Black, 1.2f, 0, new Vector2(820, y), false);
                y += 40;
            }
            spriteBatch.DrawOutlinedText(font, "A (Enter): main menu", Color.LightGray, Color.Black, 1.0f, 0, new Vector2(640, 650), true);
            spriteBatch.End();
        }
    }
}
