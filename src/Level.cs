/*
 * Turns a named level from Content/Levels.xml into a LevelDetails, then into the live play area.
 * LevelManager loads the XML once, finds the level element by its name attribute and reads its
 * bounds, its coloured boxes, its spawn points and its hive positions. Level.Initialise copies
 * that data into its own lists and starts the ambient sound. Each frame, Update advances the cloud
 * turn. Draw queues the sky, the level boxes and eight clouds with Boxes and flushes the queue
 * twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace ABB
{
    /// <summary>
    /// One level as the data file describes it.
    /// </summary>
    class LevelDetails
    {
        public string name;
        public float maxHeight;
        public float maxWidth;
        /// <summary>
        /// boxes and boxColours are parallel lists: the colour at index i belongs to the box at
        /// index i, and Level.Draw relies on this.
        /// </summary>
        public List<BoundingBox> boxes = new List<BoundingBox>();
        public List<Color> boxColours = new List<Color>();
        public List<SpawnPoint> spawnPoints = new List<SpawnPoint>();
        public Vector3 redHivePosition;
        public Vector3 blueHivePosition;
    }

    class SpawnPoint
    {
        public Vector3 position;
        public Entity.Side side;
        public bool inUse;
        public Entity occupyingEntity;
    }

    /// <summary>
    /// Reads the levels from Content/Levels.xml.
    /// </summary>
    class LevelManager
    {
        public static LevelManager instance;

        XDocument levels;

        public LevelDetails GetLevelDetails(string name)
        {
            if (levels == null)
            {
                // Loaded on the first call and cached, so later calls reuse the same document.
                levels = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Content", "Levels.xml"));
            }
            // The first level element whose name attribute matches exactly is used, so any later
            // element with the same name is never read.
            XElement level = levels.Root.Elements("level").FirstOrDefault(l => (string)l.Attribute("name") == name);
            if (level == null)
            {
                throw new ArgumentException("There is no level named " + name);
            }

            LevelDetails details = new LevelDetails();
            details.name = name;
            // The explicit float conversion of an XAttribute throws when the attribute is absent,
            // so maxHeight and maxWidth are required.
            details.maxHeight = (float)level.Attribute("maxHeight");
            details.maxWidth = (float)level.Attribute("maxWidth");
            foreach (XElement box in level.Elements("box"))
            {
                details.boxes.Add(new BoundingBox(ReadVector(box, "min"), ReadVector(box, "max")));
                Vector3 colour = ReadVector(box, "colour");
                // A colour attribute such as "120 170 230" is read as a vector, and each component
                // is truncated to int.
                details.boxColours.Add(new Color((int)colour.X, (int)colour.Y, (int)colour.Z));
            }
            foreach (XElement spawn in level.Elements("spawn"))
            {
                // Enum.Parse throws when side is not an exact Entity.Side name; inUse and
                // occupyingEntity keep their default values.
                details.spawnPoints.Add(new SpawnPoint
                {
                    position = ReadVector(spawn, "position"),
                    side = Enum.Parse<Entity.Side>((string)spawn.Attribute("side")),
                });
            }
            foreach (XElement hive in level.Elements("hive"))
            {
                // Any side other than exactly "Red" counts as blue. With several hives of one
                // side, the last one read wins, and a side with no hive stays at Vector3.Zero.
                if ((string)hive.Attribute("side") == "Red")
                {
                    details.redHivePosition = ReadVector(hive, "position");
                }
                else
                {
                    details.blueHivePosition = ReadVector(hive, "position");
                }
            }
            return details;
        }

        static Vector3 ReadVector(XElement element, string attribute)
        {
            // Values are separated by single spaces. Fewer than three values throws at the
            // indexing below, and extra values are ignored, so "1 2 3" gives (1, 2, 3).
            float[] v = ((string)element.Attribute(attribute)).Split(' ').Select(float.Parse).ToArray();
            return new Vector3(v[0], v[1], v[2]);
        }
    }

    /// <summary>
    /// The play area: solid level boxes, bounds, spawn points, the sky and the ambient track.
    /// </summary>
    class Level
    {
        GraphicsDevice graphicsDevice;
        float skyRotation;

        public LevelDetails details;
        public float MaxHeight;
        public float MaxWidth;
        public SoundEffectInstance ambientTrack;
        public List<SpawnPoint> spawnPoints = new List<SpawnPoint>();
        public List<BoundingBox> levelBoxes = new List<BoundingBox>();

        public Level(GraphicsDevice graphicsDevice)
        {
            this.graphicsDevice = graphicsDevice;
        }

        public void Initialise(ContentManager content, LevelDetails details)
        {
            this.details = details;
            MaxHeight = details.maxHeight;
            MaxWidth = details.maxWidth;
            levelBoxes.AddRange(details.boxes);
            foreach (SpawnPoint point in details.spawnPoints)
            {
                // Fresh copies keep the runtime inUse and occupyingEntity values off the
                // LevelDetails, so the same details can seed another Level with unused spawn
                // points.
                spawnPoints.Add(new SpawnPoint { position = point.position, side = point.side });
            }
            ambientTrack = SoundManager.instance.PlaySound("Ambient", true);
        }

        /// <summary>Turns the clouds slowly.</summary>
        public void Update(GameTime gameTime)
        {
            // At 0.02 radians per second, the clouds complete a full circle in about 314 seconds.
            skyRotation += (float)gameTime.ElapsedGameTime.TotalSeconds * 0.02f;
        }

        public void Draw(GameTime gameTime, Matrix view, Matrix projection, Vector3 cameraPosition)
        {
            // The sky is a box around the camera drawn first without depth, so everything else
            // is drawn over it.
            graphicsDevice.DepthStencilState = DepthStencilState.None;
            Boxes.Add(cameraPosition, new Vector3(6000), new Color(120, 170, 230));
            // Flushing here draws the sky alone while depth is off; the level boxes queued after
            // it are drawn with depth testing restored.
            Boxes.Draw(view, projection);
            graphicsDevice.DepthStencilState = DepthStencilState.Default;

            for (int i = 0; i < levelBoxes.Count; i++)
            {
                BoundingBox box = levelBoxes[i];
                // Boxes.Add takes a centre and a size, so a box from (0,0,0) to (100,20,40)
                // becomes centre (50,10,20) and size (100,20,40).
                Boxes.Add((box.Min + box.Max) / 2, box.Max - box.Min, details.boxColours[i]);
            }
            Matrix turn = Matrix.CreateRotationY(skyRotation);
            // Eight clouds sit 45 degrees apart on a circle of radius 1.6 × MaxWidth, and all are
            // turned by skyRotation. Their heights cycle through MaxHeight + 300, + 340 and + 380
            // by i % 3, so cloud 4 sits at angle π and height MaxHeight + 340.
            for (int i = 0; i < 8; i++)
            {
                Vector3 cloud = Vector3.Transform(new Vector3(MaxWidth * 1.6f, MaxHeight + 300 + 40 * (i % 3), 0),
                    Matrix.CreateRotationY(MathHelper.TwoPi * i / 8) * turn);
                Boxes.Add(cloud, new Vector3(300, 40, 160), Color.White);
            }
            Boxes.Draw(view, projection);
        }
    }
}
