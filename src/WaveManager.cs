using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace ABB
{
    /// <summary>
    /// The waves of Wave Defense: each puts its fighters into Global.enemyEntities, where
    /// DoRespawns places them; a wave is complete once all are shot down.
    /// </summary>
    class WaveManager
    {
        /// <summary>Fighters in each wave, in order.</summary>
        static readonly int[] waveSizes = { 2, 4, 6 };

        public int currentWaveNo;
        public bool waveComplete;
        public bool allWavesComplete;
        int wavesStarted;

        /// <summary>Starts with a break before the first wave.</summary>
        public void Initialise(ContentManager content)
        {
            currentWaveNo = 0;
            wavesStarted = 0;
            waveComplete = true;
            allWavesComplete = false;
            Global.instance.enemyEntities.Clear();
        }

        public void StartNextWave()
        {
            currentWaveNo = wavesStarted++;
            waveComplete = false;
            for (int i = 0; i < waveSizes[currentWaveNo]; i++)
            {
                Global.instance.enemyEntities.Add(new FighterAI());
            }
        }

        /// <summary>Removes the fighters shot down; the wave ends when none is left.</summary>
        public void Update(GameTime gameTime)
        {
            Global.instance.enemyEntities.RemoveAll(ai => ai.needRespawn && ai.Health <= 0);
            if (Global.instance.enemyEntities.Count == 0)
            {
                waveComplete = true;
                allWavesComplete = wavesStarted == waveSizes.Length;
            }
        }
    }
}
