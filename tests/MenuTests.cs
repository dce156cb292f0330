/*
 * Drives the menu and crash screen with simulated key presses through Frames and checks the menu
 * or state StateManager reports afterwards. The main menu's first entry starts Wave Defense and
 * its second opens the online menu, whose second entry opens the Find Games list. Asking for a
 * level that does not exist must end in an exception handler and a dark red screen.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace ABB.Tests
{
    public class MenuTests
    {
        [Fact]
        public void KeysMoveAndChooseAndEscapeGoesBack()
        {
            using (Frames frames = new Frames())
            {
                MenuState menu = frames.State<MenuState>();
                Assert.Equal(MenuState.MainMenu, menu.CurrentMenu);

                // Selection counts from 0, so one Down moves to entry 1; Enter changes menu at
                // once.
                frames.Press(Keys.Down);
                Assert.Equal(1, menu.Selection);
                frames.Press(Keys.Enter);
                Assert.Equal(MenuState.OnlineGameMenu, menu.CurrentMenu);

                // The next Enter starts Wave Defense, so going back leaves the selection on the
                // first entry; starting a game needs one more frame.
                frames.Press(Keys.Escape);
                Assert.Equal(MenuState.MainMenu, menu.CurrentMenu);

                frames.Press(Keys.Enter);
                frames.Run(1);
                Assert.Equal(GameState.WaveDefense, StateManager.instance.CurrentGameState);
                frames.State<WaveDefenseGameState>();
            }
        }

        [Fact]
        public void JoinCaptureTheHiveOpensFindGames()
        {
            using (Frames frames = new Frames())
            {
                frames.Press(Keys.Down);
                frames.Press(Keys.Enter);
                frames.Press(Keys.Down);
                frames.Press(Keys.Enter);
                // Choosing to join switches to FindGamesState with no extra frame.
                Assert.IsType<FindGamesState>(StateManager.instance.CurrentState);
                Assert.Equal(GameState.JoinOnlineCTH, StateManager.instance.CurrentGameState);
            }
        }
    }

    public class CrashScreenTests
    {
        [Fact]
        public void FailingStateIsReplacedByTheCrashScreen()
        {
            using (Frames frames = new Frames())
            {
                // Pixel 0 of the menu is kept to show later that the screen changed.
                Color menuBackground = frames.Draw()[0];

                StateManager.instance.ChangeState(GameState.WaveDefense, "NoSuchLevel");
                // The failure surfaces on the next frame, when the state is built for the missing
                // level.
                frames.Run(1);

                Assert.NotNull(frames.game.ExceptionHandler);
                Color[] pixels = frames.Draw();
                // The crash screen has this fixed background colour.
                Assert.Equal(new Color(0x3a, 0x0d, 0x0d), pixels[0]);
                Assert.NotEqual(menuBackground, pixels[0]);
            }
        }
    }
}
