/*
 * Keeps a growing pool of bullets that are reused rather than freed, along with the level the last
 * Initialise gave it. Initialise must run before Fire, since Fire reads the level's boxes; it also
 * makes this manager the static instance that Entity.Fire goes through. Update, DoCollision and
 * DoOnlineCollision each touch only active bullets.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace ABB
{
    /// <summary>
    /// The pool of bullets of one game: entities fire through it, and it moves, collides and
    /// draws every live bullet.
    /// </summary>
    class BulletManager
    {
        public static BulletManager instance;

        public bool isOnline;

        readonly List<Bullet> bullets = new List<Bullet>();
        Level level;

        public void Initialise(ContentManager content, Level level)
        {
            this.level = level;
            instance = this;
        }

        public static float SpeedOf(BulletType type)
        {
            switch (type)
            {
                // Shotgun has no case of its own and falls to the default speed of 1000.
                case BulletType.MGBullet: return 1000;
                case BulletType.Rocket: return 450;
                case BulletType.PollenBeam: return 2500;
                case BulletType.StickyGrenade: return 300;
                default: return 1000;
            }
        }

        /// <summary>Fires a pooled bullet; it travels along -dir.</summary>
        public Bullet Fire(BulletType type, Entity firer, Vector3 pos, Vector3 dir, Vector3 rot, Entity target)
        {
            // Reuses the first inactive bullet; the list grows only when none is free, and it
            // never shrinks.
            Bullet bullet = bullets.Find(b => !b.IsActive);
            if (bullet == null)
            {
                bullet = new Bullet();
                bullets.Add(bullet);
            }
            // Speed is looked up from the type on every reset, so one pooled object can change
            // type between uses.
            bullet.Reset(type, SpeedOf(type), pos, dir, rot, firer, target, level.levelBoxes, isOnline);
            return bullet;
        }

        public void Update(GameTime gameTime)
        {
            foreach (Bullet bullet in bullets)
            {
                if (bullet.IsActive)
                {
                    bullet.Update(gameTime, isOnline);
                }
            }
        }

        public void DoCollision()
        {
            foreach (Bullet bullet in bullets)
            {
                if (bullet.IsActive)
                {
                    bullet.DoCollision(level.levelBoxes);
                }
            }
        }

        public void DoOnlineCollision()
        {
            foreach (Bullet bullet in bullets)
            {
                if (bullet.IsActive)
                {
                    bullet.DoOnlineCollision(level.levelBoxes);
                }
            }
        }

        /// <summary>
        /// Indexed by the BulletType value in enum order: MGBullet yellow, Rocket orange-red,
        /// PollenBeam gold, StickyGrenade lime green, Shotgun silver.
        /// </summary>
        static readonly Color[] colours = { Color.Yellow, Color.OrangeRed, Color.Gold, Color.LimeGreen, Color.Silver };

        public void Draw(GameTime gameTime, Matrix view, Matrix projection)
        {
            foreach (Bullet bullet in bullets)
            {
                if (bullet.IsActive)
                {
                    // The bullet's own matrix sizes it by type: 20 units scaled down.
                    Boxes.Add(Matrix.CreateScale(20) * bullet.GetWorldMatrix(), colours[(int)bullet.TypeOfBullet]);
                }
            }
            // All active bullets go out in one batched draw; when none are queued, Boxes.Draw
            // returns at once.
            Boxes.Draw(view, projection);
        }
    }
}
