/*
 * Keeps short-lived particles and draws them as boxes. A ParticleSystem holds one look (colour,
 * size, life and capacity) and a list of particles that age and move. A ParticleEmitter feeds a
 * system with motionless particles spaced along a moving path. ParticleManager owns four systems
 * and adds bursts in random directions; each frame it ages every system, queues their boxes and
 * flushes them with a single Boxes.Draw.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace ABB
{
    /// <summary>
    /// Particles of one look: each lives for a fixed time, drifting with its velocity, and is
    /// drawn as a small box.
    /// </summary>
    class ParticleSystem
    {
        /// <summary>
        /// Particle is a struct, so reading from the list gives a copy, and Update must write each
        /// changed particle back by index.
        /// </summary>
        struct Particle
        {
            public Vector3 position;
            public Vector3 velocity;
            public float age;
        }

        readonly List<Particle> particles = new List<Particle>();
        readonly Color colour;
        readonly float size;
        readonly float life;
        readonly int capacity;

        public ParticleSystem(Color colour, float size, float life, int capacity)
        {
            this.colour = colour;
            this.size = size;
            this.life = life;
            this.capacity = capacity;
        }

        public void AddParticle(Vector3 position, Vector3 velocity)
        {
            // At capacity, new particles are dropped rather than replacing older ones.
            if (particles.Count < capacity)
            {
                particles.Add(new Particle { position = position, velocity = velocity });
            }
        }

        public void Update(float time)
        {
            // Walking backwards lets RemoveAt run without skipping the particle after the removed
            // one.
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                Particle p = particles[i];
                p.age += time;
                p.position += p.velocity * time;
                // A particle lives while age < life. With a life of 0.6 and 0.1-second steps, it
                // is removed on the sixth update.
                if (p.age >= life)
                {
                    particles.RemoveAt(i);
                }
                else
                {
                    particles[i] = p;
                }
            }
        }

        /// <summary>Queues the particles, each shrinking as it ages.</summary>
        public void Draw()
        {
            foreach (Particle p in particles)
            {
                // Size falls linearly with age, so a particle halfway through its life is drawn at
                // half size.
                Boxes.Add(p.position, new Vector3(size * (1 - p.age / life)), colour);
            }
        }
    }

    /// <summary>
    /// Leaves a trail: emits particlesPerSecond into its system along the path it is moved.
    /// </summary>
    class ParticleEmitter
    {
        readonly ParticleSystem system;
        readonly float timeBetweenParticles;
        Vector3 previousPosition;
        float timeLeftOver;

        public ParticleEmitter(ParticleSystem system, float particlesPerSecond, Vector3 initialPosition)
        {
            this.system = system;
            // For 20 particles per second, the spacing is 0.05 seconds.
            timeBetweenParticles = 1.0f / particlesPerSecond;
            previousPosition = initialPosition;
        }

        public void Update(GameTime gameTime, Vector3 newPosition)
        {
            float elapsed = (float)gameTime.ElapsedGameTime.TotalSeconds;
            // A zero-length frame emits nothing, which also keeps currentTime / elapsed from
            // dividing by zero; the position is still updated.
            if (elapsed > 0)
            {
                // Particles are spaced evenly in time, the remainder carried to the next frame.
                float timeToSpend = timeLeftOver + elapsed;
                // Worked example: with spacing 0.05, a leftover of 0.04 and an elapsed time of
                // 0.016, one particle is emitted at currentTime 0.01, which is 62.5% of the way
                // from the old position to the new one, and 0.006 carries over to the next frame.
                float currentTime = -timeLeftOver;
                // The comparison is strict, so a remainder exactly equal to the spacing waits for
                // the next frame.
                while (timeToSpend > timeBetweenParticles)
                {
                    currentTime += timeBetweenParticles;
                    timeToSpend -= timeBetweenParticles;
                    system.AddParticle(Vector3.Lerp(previousPosition, newPosition, currentTime / elapsed), Vector3.Zero);
                }
                timeLeftOver = timeToSpend;
            }
            previousPosition = newPosition;
        }
    }

    /// <summary>
    /// Every particle effect: rocket and beam trails, bullet sparks and explosions.
    /// </summary>
    class ParticleManager
    {
        public static ParticleManager instance;

        public ParticleSystem RocketBullets = new ParticleSystem(Color.LightGray, 10, 0.6f, 600);
        public ParticleSystem BeamBullets = new ParticleSystem(Color.Yellow, 5, 0.25f, 800);
        public ParticleSystem Explosions = new ParticleSystem(Color.Orange, 16, 0.8f, 400);
        public ParticleSystem Sparks = new ParticleSystem(Color.White, 4, 0.3f, 300);

        ParticleSystem[] All
        {
            // Builds a new array on each call from the fields' current values.
            get { return new[] { RocketBullets, BeamBullets, Explosions, Sparks }; }
        }

        /// <summary>A burst of fire: beam ends and explosions.</summary>
        public void SpawnBeamDeath(Vector3 position, Vector3 velocity)
        {
            for (int i = 0; i < 30; i++)
            {
                // Each particle starts with the given velocity plus 120 units per second in a
                // random direction, so the burst spreads out around the moving point.
                Explosions.AddParticle(position, velocity + RandomDirection() * 120);
            }
        }

        /// <summary>A few sparks where a bullet hits.</summary>
        public void SpawnBulletDeath(Vector3 position, Vector3 velocity)
        {
            for (int i = 0; i < 8; i++)
            {
                Sparks.AddParticle(position, velocity + RandomDirection() * 80);
            }
        }

        static Vector3 RandomDirection()
        {
            System.Random random = Global.instance.random;
            // Each component lies in [-0.5, 0.5). The zero check avoids normalizing a zero vector,
            // which would give NaN.
            Vector3 v = new Vector3((float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f);
            return v == Vector3.Zero ? Vector3.Up : Vector3.Normalize(v);
        }

        public void Update(GameTime gameTime)
        {
            foreach (ParticleSystem system in All)
            {
                system.Update((float)gameTime.ElapsedGameTime.TotalSeconds);
            }
        }

        public void Draw(GameTime gameTime, Matrix view, Matrix projection)
        {
            foreach (ParticleSystem system in All)
            {
                system.Draw();
            }
            // All systems are queued first, and then one Boxes.Draw draws them together.
            Boxes.Draw(view, projection);
        }
    }
}
