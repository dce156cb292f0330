using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ABB
{
    /// <summary>
    /// Anything that flies, is hit by bullets and respawns: the players and the enemy fighters.
    /// Its hit sphere has a radius of 20 units.
    /// </summary>
    public abstract class Entity
    {
        public enum Side
        {
            Neutral,
            Red,
            Blue
        }

        public const float Radius = 20.0f;

        public Side EntitySide;

        /// <summary>
        /// Set while dead or not yet placed; DoRespawns then counts respawnTimer down and places
        /// the entity on a free spawn point.
        /// </summary>
        public bool needRespawn = true;
        public float respawnTimer;

        protected float health;
        protected Vector3 position;

        /// <summary>Radians: X is pitch, Y is yaw.</summary>
        protected Vector3 rotation;
        protected float animTimer;

        protected Entity()
        {
            health = MaxHealth;
        }

        protected abstract float MaxHealth { get; }

        protected abstract Color BodyColour { get; }

        public float Health
        {
            get { return health; }
        }

        public Vector3 GetPosition()
        {
            return position;
        }

        public Vector3 GetRotation()
        {
            return rotation;
        }

        public Vector3 Forward
        {
            get { return Vector3.Transform(Vector3.Forward, Matrix.CreateFromYawPitchRoll(rotation.Y, rotation.X, 0)); }
        }

        /// <summary>Brings the entity back to life at pos, facing the middle of the level.</summary>
        public virtual void Reset(Vector3 pos)
        {
            position = pos;
            rotation = new Vector3(0, (float)Math.Atan2(pos.X, pos.Z), 0);
            health = MaxHealth;
            needRespawn = false;
        }

        /// <summary>Distance along the ray to the hit sphere, 0 when the ray starts inside it.</summary>
        public float? DoCollision(Ray ray)
        {
            return ray.Intersects(new BoundingSphere(position, Radius));
        }

        /// <summary>Pushes the entity overlap units along dir.</summary>
        public void DoCollision(float overlap, Vector3 dir)
        {
            position += dir * overlap;
        }

        /// <summary>Pushes the hit sphere out of every level box it overlaps.</summary>
        internal void DoCollision(Level level)
        {
            foreach (BoundingBox box in level.levelBoxes)
            {
                Vector3 closest = Vector3.Clamp(position, box.Min, box.Max);
                Vector3 away = position - closest;
                float distance = away.Length();
                if (distance >= Radius)
                {
                    continue;
                }
                if (distance > 0)
                {
                    position += away / distance * (Radius - distance);
                }
                else
                {
                    // The centre is inside the box: leave by the nearest face.
                    Vector3 toMin = position - box.Min;
                    Vector3 toMax = box.Max - position;
                    float[] exits = { toMin.X, toMax.X, toMin.Y, toMax.Y, toMin.Z, toMax.Z };
                    int face = Array.IndexOf(exits, exits.Min());
                    Vector3[] normals = { -Vector3.UnitX, Vector3.UnitX, -Vector3.UnitY, Vector3.UnitY, -Vector3.UnitZ, Vector3.UnitZ };
                    position += normals[face] * (exits[face] + Radius);
                }
            }
        }

        public void ClampHeight(float maxHeight)
        {
            position.Y = MathHelper.Clamp(position.Y, Radius, maxHeight);
        }

        public void ClampWidth(float maxWidth)
        {
            position.X = MathHelper.Clamp(position.X, -maxWidth, maxWidth);
            position.Z = MathHelper.Clamp(position.Z, -maxWidth, maxWidth);
        }

        public abstract void Update(GameTime gameTime);

        /// <summary>Turns slowly on the spot once the round is over.</summary>
        public virtual void UpdateRoundOver(GameTime gameTime)
        {
            float time = (float)gameTime.ElapsedGameTime.TotalSeconds;
            rotation.Y += time;
            animTimer += time;
        }

        /// <summary>Damage a direct hit does; rockets and grenades hurt by their explosion.</summary>
        public static float DamageOf(BulletType type)
        {
            switch (type)
            {
                case BulletType.MGBullet: return 5;
                case BulletType.Shotgun: return 8;
                case BulletType.PollenBeam: return 25;
                default: return 0;
            }
        }

        public void ReactToBullet(Bullet bullet, bool online)
        {
            TakeDamage(DamageOf(bullet.TypeOfBullet), bullet.Firer, online);
        }

        public void TakeDamage(float damage, Entity damager, bool online)
        {
            if (needRespawn)
            {
                return;
            }
            health -= damage;
            if (health <= 0)
            {
                Die(damager, online);
            }
        }

        /// <summary>
        /// Offline a player that kills scores at once; online the kill is credited through the
        /// network messages instead.
        /// </summary>
        protected virtual void Die(Entity killer, bool online)
        {
            health = 0;
            needRespawn = true;
            ParticleManager.instance.SpawnBeamDeath(position, Vector3.Zero);
            SoundManager.instance.PlaySound("Explosion");
            PlayerEntity player = killer as PlayerEntity;
            if (!online && player != null)
            {
                player.AddToScore(1);
            }
        }

        /// <summary>Fires a bullet of type ahead of the entity; bullets travel along -direction.</summary>
        protected void Fire(BulletType type, Vector3 forward, Entity target)
        {
            BulletManager.instance.Fire(type, this, position + forward * (Radius + 5), -forward,
                new Vector3(MathHelper.ToDegrees(rotation.X), MathHelper.ToDegrees(rotation.Y), 0), target);
        }

        /// <summary>A body box in its colour with two flapping wings.</summary>
        public virtual void Draw(GameTime gameTime, SpriteBatch spriteBatch, Matrix view, Matrix projection, BoundingFrustum frustum)
        {
            if (frustum.Contains(new BoundingSphere(position, Radius * 2)) == ContainmentType.Disjoint)
            {
                return;
            }
            Matrix turn = Matrix.CreateFromYawPitchRoll(rotation.Y, rotation.X, rotation.Z) * Matrix.CreateTranslation(position);
            Boxes.Add(Matrix.CreateScale(22, 18, 36) * turn, BodyColour);
            Boxes.Add(Matrix.CreateScale(12, 12, 8) * Matrix.CreateTranslation(0, 2, -20) * turn, Color.Black);
            float flap = (float)Math.Sin(animTimer * 20) * 0.5f;
            Boxes.Add(Matrix.CreateScale(28, 2, 14) * Matrix.CreateTranslation(14, 0, 0) * Matrix.CreateRotationZ(flap) * Matrix.CreateTranslation(10, 9, 0) * turn, Color.WhiteSmoke);
            Boxes.Add(Matrix.CreateScale(28, 2, 14) * Matrix.CreateTranslation(-14, 0, 0) * Matrix.CreateRotationZ(-flap) * Matrix.CreateTranslation(-10, 9, 0) * turn, Color.WhiteSmoke);
            Boxes.Draw(view, projection);
        }
    }
}
