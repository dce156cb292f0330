/*
 * Queues coloured boxes as triangles in one shared static list and draws them all with a single
 * vertex-coloured BasicEffect call. Each Add turns the unit cube's eight corners into 36 vertices,
 * six faces of two triangles each; Draw sends the whole list and then clears it, so each Draw
 * shows only the boxes added since the last one.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ABB
{
    /// <summary>
    /// Placeholder art: every 3D thing is drawn as coloured boxes. Add queues a unit cube moved by
    /// world; Draw renders the queue in one call and empties it.
    /// </summary>
    static class Boxes
    {
        /// <summary>
        /// Corners of a unit cube centred on the origin; the face table refers to them by index.
        /// </summary>
        static readonly Vector3[] corners =
        {
            new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, -0.5f, -0.5f), new Vector3(0.5f, 0.5f, -0.5f), new Vector3(-0.5f, 0.5f, -0.5f),
            new Vector3(-0.5f, -0.5f, 0.5f), new Vector3(0.5f, -0.5f, 0.5f), new Vector3(0.5f, 0.5f, 0.5f), new Vector3(-0.5f, 0.5f, 0.5f),
        };

        // Each face's four corners, with a shade so that the faces of a box can be told apart.
        static readonly int[][] faces =
        {
            new[] { 3, 2, 6, 7 }, new[] { 4, 5, 1, 0 }, new[] { 7, 6, 5, 4 },
            new[] { 0, 1, 2, 3 }, new[] { 1, 5, 6, 2 }, new[] { 4, 0, 3, 7 },
        };
        /// <summary>
        /// In face order, so the top face is brightest at 1.0 and the bottom darkest at 0.45.
        /// </summary>
        static readonly float[] shades = { 1.0f, 0.45f, 0.8f, 0.7f, 0.6f, 0.9f };

        static readonly List<VertexPositionColor> vertices = new List<VertexPositionColor>();
        static BasicEffect effect;

        public static void Add(Matrix world, Color colour)
        {
            Vector3[] placed = new Vector3[8];
            Vector3.Transform(corners, ref world, placed);
            for (int f = 0; f < faces.Length; f++)
            {
                Color shaded = new Color(colour.ToVector3() * shades[f]);
                int[] c = faces[f];
                // Splits the face's quad into the triangles c0, c1, c2 and c0, c2, c3.
                foreach (int i in new[] { c[0], c[1], c[2], c[0], c[2], c[3] })
                {
                    vertices.Add(new VertexPositionColor(placed[i], shaded));
                }
            }
        }

        public static void Add(Vector3 centre, Vector3 size, Color colour)
        {
            // Scale comes before translation, so size is the full edge length: centre (0,10,0)
            // with size (2,4,2) maps corner (-0.5,-0.5,-0.5) to (-1,8,-1).
            Add(Matrix.CreateScale(size) * Matrix.CreateTranslation(centre), colour);
        }

        public static void Draw(Matrix view, Matrix projection)
        {
            if (vertices.Count == 0)
            {
                return;
            }
            GraphicsDevice device = Global.instance.graphicsDevice;
            if (effect == null)
            {
                // Made on the first draw that has boxes, since the device comes from Global.
                effect = new BasicEffect(device) { VertexColorEnabled = true };
            }
            effect.World = Matrix.Identity;
            effect.View = view;
            effect.Projection = projection;
            device.BlendState = BlendState.Opaque;
            // With no culling, the winding order of the face table does not matter.
            device.RasterizerState = RasterizerState.CullNone;
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                device.DrawUserPrimitives(PrimitiveType.TriangleList, vertices.ToArray(), 0, vertices.Count / 3);
            }
            vertices.Clear();
        }
    }
}
