/*
 * Keeps this frame's and last frame's state for each of the four pads, with the keyboard folded
 * into pad one, and answers queries from them. Update must run once a frame before any query: it
 * shifts current into previous and reads new states, so a button counts as hit only on the frame
 * it changes. Before the first Update both arrays hold default states, with all buttons up.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace ABB
{
    /// <summary>
    /// The four pads, read once a frame. The keyboard stands in for pad one: Enter/Space = A,
    /// Escape = B, X = X, Y = Y, P = Start, arrows = D-pad and right stick, WASD = left stick,
    /// Q = left trigger, E = right trigger.
    /// </summary>
    class InputState
    {
        public static InputState instance;

        readonly GamePadState[] current = new GamePadState[4];
        readonly GamePadState[] previous = new GamePadState[4];

        public void Update(KeyboardState keyboard)
        {
            for (int i = 0; i < 4; i++)
            {
                previous[i] = current[i];
                current[i] = GamePad.GetState((PlayerIndex)i);
            }
            // Merged after the shift, so previous[0] already holds last frame's keys and a key
            // press is edge-detected like a button.
            current[0] = AddKeyboard(current[0], keyboard);
        }

        static GamePadState AddKeyboard(GamePadState pad, KeyboardState keys)
        {
            // Pad one's buttons are rebuilt from scratch, so only the nine listed pad buttons
            // carry over, with the keys added on top.
            Buttons buttons = 0;
            foreach (Buttons button in new[] { Buttons.A, Buttons.B, Buttons.X, Buttons.Y, Buttons.Start,
                Buttons.DPadUp, Buttons.DPadDown, Buttons.DPadLeft, Buttons.DPadRight })
            {
                if (pad.IsButtonDown(button))
                {
                    buttons |= button;
                }
            }
            if (keys.IsKeyDown(Keys.Enter) || keys.IsKeyDown(Keys.Space)) buttons |= Buttons.A;
            if (keys.IsKeyDown(Keys.Escape)) buttons |= Buttons.B;
            if (keys.IsKeyDown(Keys.X)) buttons |= Buttons.X;
            if (keys.IsKeyDown(Keys.Y)) buttons |= Buttons.Y;
            if (keys.IsKeyDown(Keys.P)) buttons |= Buttons.Start;
            if (keys.IsKeyDown(Keys.Up)) buttons |= Buttons.DPadUp;
            if (keys.IsKeyDown(Keys.Down)) buttons |= Buttons.DPadDown;
            if (keys.IsKeyDown(Keys.Left)) buttons |= Buttons.DPadLeft;
            if (keys.IsKeyDown(Keys.Right)) buttons |= Buttons.DPadRight;

            Vector2 left = Axes(keys, Keys.A, Keys.D, Keys.S, Keys.W);
            // The arrow keys drive both the D-pad buttons and the right stick.
            Vector2 right = Axes(keys, Keys.Left, Keys.Right, Keys.Down, Keys.Up);
            // A key-driven stick replaces the pad stick only while the keys give a non-zero value;
            // Q and E press a trigger fully, and the pad's own D-pad state passes through.
            return new GamePadState(
                new GamePadThumbSticks(left != Vector2.Zero ? left : pad.ThumbSticks.Left,
                    right != Vector2.Zero ? right : pad.ThumbSticks.Right),
                new GamePadTriggers(keys.IsKeyDown(Keys.Q) ? 1.0f : pad.Triggers.Left,
                    keys.IsKeyDown(Keys.E) ? 1.0f : pad.Triggers.Right),
                new GamePadButtons(buttons),
                pad.DPad);
        }

        /// <summary>
        /// Each axis is -1, 0 or 1, opposite keys cancel, and nothing is normalised: D and W
        /// together give (1, 1), length about 1.41.
        /// </summary>
        static Vector2 Axes(KeyboardState keys, Keys negativeX, Keys positiveX, Keys negativeY, Keys positiveY)
        {
            return new Vector2((keys.IsKeyDown(positiveX) ? 1 : 0) - (keys.IsKeyDown(negativeX) ? 1 : 0),
                (keys.IsKeyDown(positiveY) ? 1 : 0) - (keys.IsKeyDown(negativeY) ? 1 : 0));
        }

        static Buttons ToButton(PadButtons button)
        {
            switch (button)
            {
                case PadButtons.A: return Buttons.A;
                case PadButtons.B: return Buttons.B;
                case PadButtons.X: return Buttons.X;
                case PadButtons.Y: return Buttons.Y;
                case PadButtons.Start: return Buttons.Start;
                case PadButtons.DPadUp: return Buttons.DPadUp;
                case PadButtons.DPadDown: return Buttons.DPadDown;
                case PadButtons.LeftTrigger: return Buttons.LeftTrigger;
                case PadButtons.RightTrigger: return Buttons.RightTrigger;
                case PadButtons.LeftStick: return Buttons.LeftStick;
                // RightStick and any unlisted value land here.
                default: return Buttons.RightStick;
            }
        }

        /// <summary>True on the frame the button goes down.</summary>
        public bool IsPadButtonHit(PlayerIndex player, PadButtons button)
        {
            Buttons b = ToButton(button);
            // A held button reports true once, on its first frame down.
            return current[(int)player].IsButtonDown(b) && previous[(int)player].IsButtonUp(b);
        }

        public Vector2 GetAnalogueStick(PlayerIndex player, PadButtons stick)
        {
            GamePadThumbSticks sticks = current[(int)player].ThumbSticks;
            // Any value other than LeftStick reads the right stick, and the trigger query treats
            // anything other than LeftTrigger the same way.
            return stick == PadButtons.LeftStick ? sticks.Left : sticks.Right;
        }

        public float GetAnalogueTriggers(PlayerIndex player, PadButtons trigger)
        {
            GamePadTriggers triggers = current[(int)player].Triggers;
            return trigger == PadButtons.LeftTrigger ? triggers.Left : triggers.Right;
        }
    }
}
