/*
 * Draws one player's overlay with a sprite batch, placing text by the device's current viewport so
 * the layout follows whatever viewport is set. The state pushes settings through SetSettings, and
 * each frame the round time and team scores through Update; Draw then reads those along with the
 * player's own fields. DrawWD adds the wave counter and banner on top of Draw, while DrawRoundOver
 * stands alone.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace ABB
{
    /// <summary>
    /// What each player sees over the game: health, own score, the target, the wave (Wave
    /// Defense) or the team scores, time left and pollen (Capture the Hive), and the round over
    /// banner.
    /// </summary>
    class HUD
    {
        SpriteFont font;
        /// <summary>
        /// One white pixel, stretched to a rectangle and tinted, draws the health bar.
        /// </summary>
        Texture2D pixel;

        bool showScore;
        bool teamGame;
        RoundTimeLimits timeLimit;

        /// <summary>
        /// Seconds since the round began, as last passed to Update.
        /// </summary>
        float roundTimer;
        int redScore;
        int blueScore;
        float messageTimer;

        public void Initialise(ContentManager content)
        {
            font = content.Load<SpriteFont>("Fonts/TempFont");
            pixel = new Texture2D(Global.instance.graphicsDevice, 1, 1);
            pixel.SetData(new[] { Color.White });
        }

        public void SetSettings(bool showScore)
        {
            // No team panel, and the FreeForAll time limit.
            SetSettings(showScore, false, RoundTimeLimits.FreeForAll);
        }

        public void SetSettings(bool showScore, bool teamGame, RoundTimeLimits timeLimit)
        {
            this.showScore = showScore;
            this.teamGame = teamGame;
            this.timeLimit = timeLimit;
        }

        /// <summary>Shows the next wave's banner for three seconds.</summary>
        public void ShowNextMessage()
        {
            messageTimer = 3.0f;
        }

        public void Update(float roundTimer, int redScore, int blueScore)
        {
            this.roundTimer = roundTimer;
            this.redScore = redScore;
            this.blueScore = blueScore;
        }

        /// <summary>Seconds left of the round: 150, 300 or 600 in all.</summary>
        public float TimeLeft
        {
            get
            {
                // Any limit other than five or ten minutes counts as 150 seconds; with FiveMins
                // and roundTimer at 290.4, 9.6 seconds are left, and the result never goes below
                // zero.
                float limit = timeLimit == RoundTimeLimits.TenMins ? 600 : timeLimit == RoundTimeLimits.FiveMins ? 300 : 150;
                return Math.Max(0, limit - roundTimer);
            }
        }

        public void DrawWD(GameTime gameTime, SpriteBatch spriteBatch, PlayerEntity player, int waveNo)
        {
            Draw(gameTime, spriteBatch, player);
            Viewport view = Global.instance.graphicsDevice.Viewport;
            // Measuring the text right-aligns it 20 pixels from the viewport's right edge.
            spriteBatch.DrawOutlinedText(font, "WAVE " + waveNo, Color.White, Color.Black, 1.0f, 0, new Vector2(view.Width - 20 - font.MeasureString("WAVE " + waveNo).X, 20), false);
            if (messageTimer > 0)
            {
                // Each call takes only a share of the frame time: with two local players and a
                // 1/60 s frame, each call takes 1/120 s, so two calls a frame use up the three
                // seconds in three seconds.
                messageTimer -= (float)gameTime.ElapsedGameTime.TotalSeconds / Global.instance.noOfLocalPlayers;
                spriteBatch.DrawOutlinedText(font, "WAVE " + waveNo + " INCOMING!", Color.Gold, Color.Black, 1.5f, 0, new Vector2(view.Width / 2, view.Height / 3), true);
            }
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, PlayerEntity player)
        {
            Viewport view = Global.instance.graphicsDevice.Viewport;

            // Health bar, top left.
            spriteBatch.Draw(pixel, new Rectangle(20, 20, 200, 16), Color.Black * 0.6f);
            // Two pixels per health point, so 100 health fills the 200-pixel background; at 30 or
            // less the bar turns red.
            spriteBatch.Draw(pixel, new Rectangle(20, 20, (int)(2 * player.Health), 16), player.Health > 30 ? Color.LimeGreen : Color.Red);
            spriteBatch.DrawOutlinedText(font, "HEALTH", Color.White, Color.Black, 0.7f, 0, new Vector2(230, 16), false);

            if (showScore)
            {
                spriteBatch.DrawOutlinedText(font, "SCORE " + player.Score, Color.White, Color.Black, 1.0f, 0, new Vector2(20, 44), false);
            }

            if (teamGame)
            {
                // Rounded up, so 0:00 shows only when no time is left: 61.2 seconds becomes 62,
                // shown as 1:02.
                int seconds = (int)Math.Ceiling(TimeLeft);
                spriteBatch.DrawOutlinedText(font, "RED " + redScore + "  -  " + blueScore + " BLUE", Color.White, Color.Black, 1.0f, 0, new Vector2(view.Width / 2, 28), true);
                spriteBatch.DrawOutlinedText(font, (seconds / 60) + ":" + (seconds % 60).ToString("00"), Color.White, Color.Black, 1.0f, 0, new Vector2(view.Width / 2, 58), true);
                // Both pollen hints are shown only while the team panel is on.
                if (player.isCarryingPollen)
                {
                    spriteBatch.DrawOutlinedText(font, "CARRYING POLLEN: take it to your hive", Color.Gold, Color.Black, 0.8f, 0, new Vector2(view.Width / 2, view.Height - 60), true);
                }
                if (player.isInRangeOfHive)
                {
                    spriteBatch.DrawOutlinedText(font, "AT A HIVE: press X", Color.Gold, Color.Black, 0.8f, 0, new Vector2(view.Width / 2, view.Height - 30), true);
                }
            }

            // Cross hair, and a mark on the rocket's target.
            spriteBatch.DrawOutlinedText(font, "+", Color.White, Color.Black, 1.0f, 0, new Vector2(view.Width / 2, view.Height / 2), true);
            // Drawn as fixed text below the timer, not at the target's place on screen.
            if (player.CurrentTarget != null)
            {
                spriteBatch.DrawOutlinedText(font, "TARGET LOCKED", Color.OrangeRed, Color.Black, 0.7f, 0, new Vector2(view.Width / 2, 90), true);
            }

            // Drawn above the cross hair while the player waits to respawn.
            if (player.needRespawn)
            {
                spriteBatch.DrawOutlinedText(font, "SHOT DOWN - respawning", Color.Red, Color.Black, 1.2f, 0, new Vector2(view.Width / 2, view.Height / 2 - 40), true);
            }
        }

        public void DrawRoundOver(GameTime gameTime, SpriteBatch spriteBatch, PlayerEntity player)
        {
            Viewport view = Global.instance.graphicsDevice.Viewport;
            spriteBatch.DrawOutlinedText(font, "ROUND OVER", Color.Gold, Color.Black, 2.0f, 0, new Vector2(view.Width / 2, view.Height / 3), true);
            spriteBatch.DrawOutlinedText(font, "SCORE " + player.Score, Color.White, Color.Black, 1.2f, 0, new Vector2(view.Width / 2, view.Height / 3 + 60), true);
            // Team scores are added only when SetSettings turned the team panel on.
            if (teamGame)
            {
                spriteBatch.DrawOutlinedText(font, "RED " + redScore + "  -  " + blueScore + " BLUE", Color.White, Color.Black, 1.2f, 0, new Vector2(view.Width / 2, view.Height / 3 + 100), true);
            }
        }
    }
}
