/*
 * Gives SpriteBatch one call for outlined text: the outline colour is drawn eight times, each copy
 * shifted one pixel toward a neighbouring position, and then the text is drawn on top.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ABB
{
    static class SpriteBatchExtensions
    {
        /// <summary>
        /// Draws text over a one-pixel outline in eight directions; centred puts the middle of
        /// the text on position.
        /// </summary>
        public static void DrawOutlinedText(this SpriteBatch spriteBatch, SpriteFont font, string text, Color textColour,
            Color outlineColour, float scale, float rotation, Vector2 position, bool centred)
        {
            // Half the unscaled measured size. DrawString scales around the origin, so the middle
            // of the text stays on position at any scale.
            Vector2 origin = centred ? font.MeasureString(text) / 2 : Vector2.Zero;
            for (int x = -1; x <= 1; x++)
            {
                for (int y = -1; y <= 1; y++)
                {
                    // Skips the (0,0) offset, because that copy is the text itself, drawn last so
                    // it covers the outline.
                    if (x != 0 || y != 0)
                    {
                        spriteBatch.DrawString(font, text, position + new Vector2(x, y), outlineColour, rotation, origin, scale, SpriteEffects.None, 0);
                    }
                }
            }
            spriteBatch.DrawString(font, text, position, textColour, rotation, origin, scale, SpriteEffects.None, 0);
        }
    }
}
