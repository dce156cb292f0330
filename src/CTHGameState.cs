using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Side = ABB.Entity.Side;

namespace ABB
{
    /// <summary>
    /// Capture the Hive: each team takes pollen from the other's hive to its own; the round
    /// ends on the score limit or the time limit.
    /// </summary>
    abstract class CTHGameState : BaseGameState
    {
        protected List<Hive> hives = new List<Hive>();
        protected float hiveRadius = 100.0f;
        protected int redScore;
        protected int blueScore;
        protected RoundTimeLimits roundTimeLimit;
        protected int roundScoreLimit;

        public override void Initialise(IServiceProvider serv, string levelName)
        {
            base.Initialise(serv, levelName);

            hives.Add(new Hive(Side.Red, level.details.redHivePosition));
            hives.Add(new Hive(Side.Blue, level.details.blueHivePosition));

            roundRespawnSetting = 3.0f;
        }

        public abstract void EndRound();
    }

    /// <summary>
    /// A team's hive: pollen is taken from the other team's and brought to one's own.
    /// </summary>
    class Hive
    {
        float pulse;

        public Hive(Side side, Vector3 position)
        {
            HiveSide = side;
            HivePosition = position;
        }

        public Side HiveSide { get; private set; }

        public Vector3 HivePosition { get; private set; }

        public void Update(GameTime gameTime)
        {
            pulse += (float)gameTime.ElapsedGameTime.TotalSeconds;
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, Matrix view, Matrix projection)
        {
            float size = 60 + 6 * (float)Math.Sin(pulse * 3);
            Boxes.Add(HivePosition, new Vector3(size, size * 1.3f, size), HiveSide == Side.Red ? Color.Firebrick : Color.RoyalBlue);
            Boxes.Add(HivePosition + new Vector3(0, size * 0.65f + 10, 0), new Vector3(20), Color.Gold);
            Boxes.Draw(view, projection);
        }
    }
}
