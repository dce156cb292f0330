/*
 * Drives one enemy fighter each Update: it picks the nearest living player, turns toward it at a
 * capped rate, closes in, and fires on a cooldown. Targets are found through the Tag of each
 * signed-in gamer, so only players whose gamer carries a PlayerEntity can be hunted.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

namespace ABB
{
    /// <summary>
    /// An enemy fighter of the blue side: it hunts the nearest living player, flies at it and
    /// fires the shotgun when close and sticky grenades from further off.
    /// </summary>
    class FighterAI : Entity
    {
        const float Speed = 180.0f;
        const float TurnSpeed = 1.5f;
        const float ShotgunRange = 250.0f;
        const float GrenadeRange = 700.0f;
        /// <summary>
        /// Inside this distance the fighter stops advancing but still turns and fires.
        /// </summary>
        const float ClosestApproach = 150.0f;

        /// <summary>
        /// Seconds until the next shot; it starts at one, so a new fighter waits a second, and it
        /// keeps falling below zero while no shot is taken.
        /// </summary>
        float fireCooldown = 1.0f;

        public FighterAI()
        {
            EntitySide = Side.Blue;
        }

        protected override float MaxHealth
        {
            get { return 40; }
        }

        protected override Color BodyColour
        {
            get { return Color.DarkSlateBlue; }
        }

        /// <summary>The nearest player who is in the game and alive, or null.</summary>
        public PlayerEntity FindNearestPlayer()
        {
            PlayerEntity nearest = null;
            float best = float.MaxValue;
            foreach (SignedInGamer gamer in Gamer.SignedInGamers)
            {
                PlayerEntity player = gamer.Tag as PlayerEntity;
                if (player == null || !player.IsInGame || player.needRespawn)
                {
                    continue;
                }
                float distance = Vector3.Distance(position, player.GetPosition());
                // Strict less-than keeps the first of several equally near players.
                if (distance < best)
                {
                    best = distance;
                    nearest = player;
                }
            }
            return nearest;
        }

        public override void Update(GameTime gameTime)
        {
            float time = (float)gameTime.ElapsedGameTime.TotalSeconds;
            animTimer += time;
            fireCooldown -= time;

            PlayerEntity target = FindNearestPlayer();
            if (target == null)
            {
                position += Forward * Speed * time;
                return;
            }

            Vector3 toTarget = target.GetPosition() - position;
            float distance = toTarget.Length();
            // Forward is -Z turned by yaw, so the yaw that faces (x, z) is Atan2(-x, -z): a target
            // along +X gives -π/2.
            float wantedYaw = (float)Math.Atan2(-toTarget.X, -toTarget.Z);
            float wantedPitch = (float)Math.Atan2(toTarget.Y, new Vector2(toTarget.X, toTarget.Z).Length());
            // WrapAngle makes the fighter turn the short way; each step is capped at 1.5 rad a
            // second, about 0.025 rad a frame at 60 fps.
            rotation.Y += MathHelper.Clamp(MathHelper.WrapAngle(wantedYaw - rotation.Y), -TurnSpeed * time, TurnSpeed * time);
            rotation.X += MathHelper.Clamp(wantedPitch - rotation.X, -TurnSpeed * time, TurnSpeed * time);

            if (distance > ClosestApproach)
            {
                position += Forward * Speed * time;
            }

            // A dot product of 0.95 allows about 18 degrees off the nose.
            bool facing = Vector3.Dot(Forward, toTarget / distance) > 0.95f;
            if (facing && fireCooldown <= 0 && distance < GrenadeRange)
            {
                // Under 250 units it fires the shotgun, from 250 to 700 a grenade, and beyond that
                // nothing.
                if (distance < ShotgunRange)
                {
                    // Five pellets in a loose spread.
                    for (int i = 0; i < 5; i++)
                    {
                        Vector3 spread = new Vector3(Spread(), Spread(), Spread());
                        Fire(BulletType.Shotgun, Vector3.Normalize(Forward + spread), null);
                    }
                    fireCooldown = 1.5f;
                }
                else
                {
                    Fire(BulletType.StickyGrenade, Forward, target);
                    fireCooldown = 3.0f;
                }
            }
        }

        static float Spread()
        {
            // Uniform in [-0.06, 0.06) on each axis.
            return ((float)Global.instance.random.NextDouble() - 0.5f) * 0.12f;
        }
    }
}
