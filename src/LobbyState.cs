/*
 * Shows the lobby of the current network session and waits for the host to start. Update pumps the
 * session first and then reads the menu user's pad: the host's A checks CanStart and either starts
 * the game or sets the message, and B leaves the session and returns to the online menu. Draw
 * lists each gamer with its side, which is taken from the PlayerEntity that NetworkManager puts in
 * the gamer's Tag.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;

namespace ABB
{
    /// <summary>
    /// The gamers of the session and their sides. The host's A starts the game once each side
    /// has a player; B leaves the session.
    /// </summary>
    class LobbyState : State
    {
        SpriteFont font;
        string message = "";

        public override void Initialise(IServiceProvider serv)
        {
            base.Initialise(serv);
            font = contentManager.Load<SpriteFont>("Fonts/LobbyFontSmall");
        }

        /// <summary>True when both sides have a player.</summary>
        public static bool CanStart(NetworkSession session)
        {
            // Gamers whose Tag holds no PlayerEntity are skipped, so they neither count for a side
            // nor block the start.
            var sides = session.AllGamers.Select(g => g.Tag as PlayerEntity).Where(p => p != null).Select(p => p.EntitySide);
            return sides.Contains(Entity.Side.Red) && sides.Contains(Entity.Side.Blue);
        }

        public override void Update(GameTime gameTime)
        {
            NetworkSession session = NetworkManager.instance.networkSession;
            if (session == null)
            {
                return;
            }
            // session.Update raises the session's events, and NetworkManager's SessionEnded
            // handler can leave and dispose the session here. The check below stops input from
            // touching a disposed session.
            session.Update();
            if (session.IsDisposed)
            {
                return;
            }

            InputState input = InputState.instance;
            PlayerIndex user = Global.instance.MenuUser;
            // Only the host can start; a guest's A falls through to the B check and does nothing.
            // Because of the else, a host who presses A and B in the same frame only starts.
            if (session.IsHost && input.IsPadButtonHit(user, PadButtons.A))
            {
                SoundManager.instance.PlaySound("MenuSelect");
                if (CanStart(session))
                {
                    // StartGame raises GameStarted, on which NetworkManager switches every machine
                    // to OnlineCTH.
                    session.StartGame();
                }
                else
                {
                    // The message stays on screen, since nothing in this state clears it.
                    message = "Each side needs a player to start.";
                }
            }
            else if (input.IsPadButtonHit(user, PadButtons.B))
            {
                SoundManager.instance.PlaySound("MenuSelect");
                NetworkManager.instance.LeaveSession();
                StateManager.instance.ChangeState(GameState.Menu, MenuState.OnlineGameMenu);
            }
        }

        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            NetworkSession session = NetworkManager.instance.networkSession;
            Global.instance.graphicsDevice.Clear(new Color(30, 25, 10));
            spriteBatch.Begin();
            spriteBatch.DrawOutlinedText(font, "CAPTURE THE HIVE - LOBBY", Color.Gold, Color.Black, 2.0f, 0, new Vector2(640, 80), true);
            if (session != null)
            {
                int row = 0;
                foreach (NetworkGamer gamer in session.AllGamers)
                {
                    PlayerEntity player = gamer.Tag as PlayerEntity;
                    // A gamer without a PlayerEntity is shown as NEUTRAL, and its colour falls
                    // through to DodgerBlue, the same as a blue player.
                    Entity.Side side = player != null ? player.EntitySide : Entity.Side.Neutral;
                    string name = gamer.Gamertag + (gamer.IsHost ? "  (host)" : "") + (gamer.IsLocal ? "  (you)" : "");
                    Color colour = side == Entity.Side.Red ? Color.Red : Color.DodgerBlue;
                    // Rows are 40 pixels apart starting at y 160, so the eighth gamer is drawn at
                    // y 440, above the message at y 580.
                    spriteBatch.DrawOutlinedText(font, name, Color.White, colour, 1.2f, 0, new Vector2(300, 160 + 40 * row), false);
                    spriteBatch.DrawOutlinedText(font, side.ToString().ToUpper(), colour, Color.Black, 1.2f, 0, new Vector2(850, 160 + 40 * row), false);
                    row++;
                }
                string prompt = session.IsHost ? "A (Enter): start    B (Escape): leave" : "Waiting for the host to start    B (Escape): leave";
                spriteBatch.DrawOutlinedText(font, prompt, Color.LightGray, Color.Black, 1.0f, 0, new Vector2(640, 620), true);
            }
            // Drawn even when there is no session; an empty message draws no text.
            spriteBatch.DrawOutlinedText(font, message, Color.Red, Color.Black, 1.0f, 0, new Vector2(640, 580), true);
            spriteBatch.End();
        }
    }
}
