/*
 * Runs the text menus, each a list of item strings chosen by menu name. OpenMenu sets the items
 * and resets the selection. Update moves the selection with wrap-around and passes the chosen
 * item's text to Choose, which either opens another menu or changes the game state, hosting a
 * session on the way to the lobby. OpenMenu must be called before Update or Draw, because both
 * read items.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ABB
{
    /// <summary>
    /// The named menus: up and down move, A chooses, B goes back to the menu above.
    /// </summary>
    class MenuState : State
    {
        public const string MainMenu = "MainMenu";
        public const string OnlineGameMenu = "OnlineGameMenu";

        SpriteFont font;
        string currentMenu;
        string[] items;
        int selection;

        public string CurrentMenu
        {
            get { return currentMenu; }
        }

        public int Selection
        {
            get { return selection; }
        }

        public override void Initialise(IServiceProvider serv)
        {
            base.Initialise(serv);
            font = contentManager.Load<SpriteFont>("Fonts/TempFont");
        }

        public void OpenMenu(string menuName)
        {
            switch (menuName)
            {
                case MainMenu:
                    items = new[] { "Wave Defense", "Online" };
                    break;
                case OnlineGameMenu:
                    items = new[] { "Host Capture the Hive", "Join Capture the Hive" };
                    break;
                default:
                    // An unknown name throws before any field changes, so the current menu stays
                    // as it was.
                    throw new ArgumentException("No menu named " + menuName);
            }
            currentMenu = menuName;
            // Each menu opens on its first item.
            selection = 0;
        }

        public override void Update(GameTime gameTime)
        {
            InputState input = InputState.instance;
            PlayerIndex user = Global.instance.MenuUser;

            // Only one action runs per frame: down beats up, up beats A, and A beats B.
            if (input.IsPadButtonHit(user, PadButtons.DPadDown))
            {
                selection = (selection + 1) % items.Length;
                SoundManager.instance.PlaySound("MenuMove");
            }
            else if (input.IsPadButtonHit(user, PadButtons.DPadUp))
            {
                // Adding items.Length keeps the left operand non-negative, because C#'s % keeps
                // the sign. With two items, moving up from 0 gives (0 + 2 - 1) % 2 = 1.
                selection = (selection + items.Length - 1) % items.Length;
                SoundManager.instance.PlaySound("MenuMove");
            }
            else if (input.IsPadButtonHit(user, PadButtons.A))
            {
                SoundManager.instance.PlaySound("MenuSelect");
                Choose(items[selection]);
            }
            else if (input.IsPadButtonHit(user, PadButtons.B) && currentMenu != MainMenu)
            {
                SoundManager.instance.PlaySound("MenuSelect");
                OpenMenu(MainMenu);
            }
        }

        void Choose(string item)
        {
            // Items are matched by their display text, so a label changed in OpenMenu must be
            // changed here too; text with no matching case does nothing.
            switch (item)
            {
                case "Wave Defense":
                    StateManager.instance.ChangeState(GameState.WaveDefense);
                    break;
                case "Online":
                    OpenMenu(OnlineGameMenu);
                    break;
                case "Host Capture the Hive":
                    // The session is created before the lobby opens, so LobbyState finds it in
                    // NetworkManager.instance.networkSession.
                    NetworkManager.instance.CreateSession(GameState.OnlineCTH);
                    StateManager.instance.ChangeState(GameState.Lobby);
                    break;
                case "Join Capture the Hive":
                    // Joining goes through its own state rather than straight to the lobby;
                    // NetworkManager.JoinSession opens the lobby once the join ends.
                    StateManager.instance.ChangeState(GameState.JoinOnlineCTH);
                    break;
            }
        }

        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            Global.instance.graphicsDevice.Clear(new Color(40, 30, 10));
            spriteBatch.Begin();
            for (int i = 0; i < items.Length; i++)
            {
                bool selected = i == selection;
                // Items are centred and spaced 60 pixels apart starting at y 320.
                spriteBatch.DrawOutlinedText(font, items[i], selected ? Color.White : Color.Gray,
                    selected ? Color.Red : Color.Black, 1.5f, 0, new Vector2(640, 320 + 60 * i), true);
            }
            spriteBatch.DrawOutlinedText(font, "Up/Down: move    A (Enter): choose    B (Escape): back", Color.LightGray,
                Color.Black, 1.0f, 0, new Vector2(640, 650), true);
            spriteBatch.End();
        }
    }
}
