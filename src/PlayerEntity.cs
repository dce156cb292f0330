using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;

namespace ABB
{
    /// <summary>
    /// A bee flown by a pad: the left stick flies, the right stick turns, the right trigger fires
    /// the machine gun, the left trigger a rocket that homes on the current target and A the
    /// pollen beam. A remote copy of an online player fires from the same three inputs it is sent.
    /// </summary>
    class PlayerEntity : Entity
    {
        const float Speed = 300.0f;
        const float TurnSpeed = 2.0f;
        const float TargetRange = 1500.0f;

        public PlayerIndex playerIndex;
        public bool IsInGame = true;

        /// <summary>Online ids of the gamer who last killed this one and of the current rocket
        /// target; 0 means nobody.</summary>
        public byte lastKillerID;
        public byte currentTargetID;

        /// <summary>Starts true: a new player has no death to announce.</summary>
        public bool hasSentDeathMessage = true;
        public bool isCarryingPollen;
        public bool isInRangeOfHive;

        int score;
        Entity currentTarget;
        float machineGunCooldown;
        float rocketCooldown;
        float roundOverSpin;

        public PlayerEntity(PlayerIndex playerIndex, Side side)
        {
            this.playerIndex = playerIndex;
            EntitySide = side;
        }

        protected override float MaxHealth
        {
            get { return 100; }
        }

        protected override Color BodyColour
        {
            get { return EntitySide == Side.Blue ? Color.RoyalBlue : EntitySide == Side.Red ? Color.Firebrick : Color.Gold; }
        }

        public int Score
        {
            get { return score; }
        }

        public Entity CurrentTarget
        {
            get { return currentTarget; }
        }

        public void AddToScore(int points)
        {
            score += points;
        }

        /// <summary>The part of the screen this local player sees: whole, halves or quarters.</summary>
        public Viewport PlayerViewport
        {
            get
            {
                Viewport full = Global.instance.defaultViewport;
                int players = Global.instance.noOfLocalPlayers;
                int index = (int)playerIndex;
                if (players == 1)
                {
                    return full;
                }
                if (players == 2)
                {
                    return new Viewport(full.X, full.Y + index * full.Height / 2, full.Width, full.Height / 2);
                }
                return new Viewport(full.X + (index % 2) * full.Width / 2, full.Y + (index / 2) * full.Height / 2,
                    full.Width / 2, full.Height / 2);
            }
        }

        Vector3 CameraPosition
        {
            get { return position - Forward * 120 + Vector3.Up * 40; }
        }

        public Matrix GetViewMatrix()
        {
            return Matrix.CreateLookAt(CameraPosition, position + Forward * 100, Vector3.Up);
        }

        public Matrix GetProjectionMatrix()
        {
            return Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4, PlayerViewport.AspectRatio, 1.0f, 10000.0f);
        }

        public BoundingFrustum GetBoundingFrustum()
        {
            return new BoundingFrustum(GetViewMatrix() * GetProjectionMatrix());
        }

        public override void Reset(Vector3 pos)
        {
            base.Reset(pos);
            hasSentDeathMessage = false;
            lastKillerID = 0;
            isCarryingPollen = false;
            roundOverSpin = 0;
        }

        public override void Update(GameTime gameTime)
        {
            float time = (float)gameTime.ElapsedGameTime.TotalSeconds;
            InputState input = InputState.instance;

            Vector2 turn = input.GetAnalogueStick(playerIndex, PadButtons.RightStick);
            rotation.Y -= turn.X * TurnSpeed * time;
            rotation.X = MathHelper.Clamp(rotation.X + turn.Y * TurnSpeed * time, -1.2f, 1.2f);

            Vector2 fly = input.GetAnalogueStick(playerIndex, PadButtons.LeftStick);
            Vector3 right = Vector3.Cross(Forward, Vector3.Up);
            position += (Forward * fly.Y + right * fly.X) * Speed * time;

            FindTarget();
            UpdateRemoteAnims(gameTime);
            FireWeapons(input.GetAnalogueTriggers(playerIndex, PadButtons.LeftTrigger),
                input.GetAnalogueTriggers(playerIndex, PadButtons.RightTrigger),
                input.IsPadButtonHit(playerIndex, PadButtons.A), currentTarget);
        }

        /// <summary>
        /// The nearest living enemy within range in front: an enemy fighter or a player of the
        /// other side; online, its gamer id is kept in currentTargetID.
        /// </summary>
        void FindTarget()
        {
            currentTarget = null;
            currentTargetID = 0;
            float best = TargetRange;
            NetworkSession session = NetworkManager.instance.networkSession;
            bool online = BulletManager.instance.isOnline && session != null;

            if (online)
            {
                foreach (NetworkGamer gamer in session.AllGamers)
                {
                    if (Consider(gamer.Tag as PlayerEntity, ref best))
                    {
                        currentTargetID = gamer.Id;
                    }
                }
            }
            else
            {
                foreach (FighterAI enemy in Global.instance.enemyEntities)
                {
                    Consider(enemy, ref best);
                }
            }
        }

        bool Consider(Entity other, ref float best)
        {
            if (other == null || other == this || other.needRespawn || other.EntitySide == EntitySide)
            {
                return false;
            }
            Vector3 toOther = other.GetPosition() - position;
            float distance = toOther.Length();
            if (distance >= best || Vector3.Dot(toOther / distance, Forward) < 0.5f)
            {
                return false;
            }
            best = distance;
            currentTarget = other;
            return true;
        }

        void FireWeapons(float leftTrigger, float rightTrigger, bool shoot, Entity target)
        {
            if (rightTrigger > 0.5f && machineGunCooldown <= 0)
            {
                machineGunCooldown = 0.1f;
                Fire(BulletType.MGBullet, Forward, null);
            }
            if (leftTrigger > 0.5f && rocketCooldown <= 0)
            {
                rocketCooldown = 1.0f;
                Fire(BulletType.Rocket, Forward, target);
            }
            if (shoot)
            {
                Fire(BulletType.PollenBeam, Forward, null);
            }
        }

        /// <summary>
        /// Moves a remote copy to the state its machine sent, and fires what it fired there; the
        /// entity sent in the killer slot is its rocket target.
        /// </summary>
        public void UpdateRemote(Vector3 pos, Vector3 rot, float lTrigger, float rTrigger, bool shoot, Entity killer,
            bool needRespawn, int score, bool isCarrying)
        {
            position = pos;
            rotation = rot;
            this.score = score;
            isCarryingPollen = isCarrying;
            if (!needRespawn)
            {
                FireWeapons(lTrigger, rTrigger, shoot, killer);
            }
        }

        /// <summary>Flaps the wings and lets the weapons cool down.</summary>
        public void UpdateRemoteAnims(GameTime gameTime)
        {
            float time = (float)gameTime.ElapsedGameTime.TotalSeconds;
            animTimer += time;
            machineGunCooldown -= time;
            rocketCooldown -= time;
        }

        public void SetWinAnimation()
        {
            roundOverSpin = 1;
        }

        public void SetLoseAnimation()
        {
            roundOverSpin = -1;
        }

        /// <summary>Winners spin and climb, losers tumble down to the ground.</summary>
        public override void UpdateRoundOver(GameTime gameTime)
        {
            float time = (float)gameTime.ElapsedGameTime.TotalSeconds;
            animTimer += time;
            if (roundOverSpin > 0)
            {
                rotation.Y += 4 * time;
                position.Y += 30 * time;
            }
            else if (roundOverSpin < 0)
            {
                rotation.Z += 3 * time;
                position.Y = Math.Max(Radius, position.Y - 60 * time);
            }
        }

        /// <summary>The death of a remote player, told by its own machine.</summary>
        public void DoDeathStuff()
        {
            isCarryingPollen = false;
            base.Die(null, true);
        }

        protected override void Die(Entity killer, bool online)
        {
            isCarryingPollen = false;
            NetworkSession session = NetworkManager.instance.networkSession;
            if (online && session != null)
            {
                foreach (NetworkGamer gamer in session.AllGamers)
                {
                    if (killer != null && gamer.Tag == killer)
                    {
                        lastKillerID = gamer.Id;
                    }
                }
            }
            base.Die(killer, online);
        }

        public void DoOnlineCollision(Level level)
        {
            DoCollision(level);
        }
    }
}
