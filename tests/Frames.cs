using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ABB.Tests
{
    /// <summary>
    /// Runs the program's own game under the test's control: frames of a sixtieth of a second,
    /// with the keyboard the test holds.
    /// </summary>
    sealed class Frames : IDisposable
    {
        static ABBGame shared;

        static Frames()
        {
            // The tests' System Link sessions keep to ports of their own.
            Environment.SetEnvironmentVariable("ABB_SYSTEM_LINK", "localhost:31100-31119");
        }

        public readonly ABBGame game;
        GameTime time = new GameTime(TimeSpan.Zero, TimeSpan.Zero);

        public Frames(int players = 1)
        {
            // One game serves the whole run, started afresh for each test: a process holds one
            // window and one sound system.
            if (shared == null)
            {
                shared = new ABBGame(players);
                shared.RunOneFrame();
            }
            game = shared;
            game.Start(players);
            Run(1);
        }

        public void Run(int count, params Keys[] held)
        {
            for (int i = 0; i < count; i++)
            {
                time = new GameTime(time.TotalGameTime + TimeSpan.FromSeconds(1.0 / 60), TimeSpan.FromSeconds(1.0 / 60));
                game.UpdateFrame(time, new KeyboardState(held));
            }
        }

        public void RunSeconds(double seconds, params Keys[] held)
        {
            Run((int)Math.Ceiling(seconds * 60), held);
        }

        /// <summary>Presses and releases one key over two frames.</summary>
        public void Press(Keys key)
        {
            Run(1, key);
            Run(1);
        }

        public T State<T>() where T : State
        {
            return Assert.IsType<T>(StateManager.instance.CurrentState);
        }

        /// <summary>Draws one frame into a target and returns its pixels.</summary>
        public Color[] Draw()
        {
            GraphicsDevice device = game.GraphicsDevice;
            using (RenderTarget2D target = new RenderTarget2D(device, 1280, 720, false, SurfaceFormat.Color, DepthFormat.Depth24))
            {
                device.SetRenderTarget(target);
                game.DrawFrame(time);
                device.SetRenderTarget(null);
                Color[] pixels = new Color[1280 * 720];
                target.GetData(pixels);
                return pixels;
            }
        }

        public void Dispose()
        {
            NetworkManager.instance.LeaveSession();
        }
    }
}
