/*
 * Moves one projectile per shot, tests it for hits against level boxes, local players, AI fighters
 * or networked gamers, and ends it with particles or area damage. Reset fills every per-shot field
 * and picks lifetime, range and trail emitter by bullet type; for the pollen beam it also seeds
 * the predicted distance to the next hit. Each frame Update moves the bullet along the negative of
 * its direction vector, ages it and ends it on time or range. DoCollision or DoOnlineCollision
 * must then run once, casting rays both ways from the new position and comparing hits with the
 * distance moved since the last check. posAtLastCollisionCheck and distToNextCollision carry state
 * from one collision pass to the next. Die clears IsActive and, for a collision, spawns particles
 * or calls one of the explosion methods.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;

namespace ABB
{
    /// <summary>
    /// Reset rewrites all per-shot state, so one object can serve many shots in turn; IsActive
    /// tells a caller whether the current shot is still live.
    /// </summary>
    public class Bullet
    {
        /// <summary>
        /// Chooses lifetime, range, trail emitter, model scale and death effect, and whether
        /// running out of time or range counts as an explosion; the constructor's MGBullet is only
        /// a default until Reset.
        /// </summary>
        private BulletType bulletType;
        private bool active;
        /// <summary>
        /// Units per second; Update multiplies it by the frame's elapsed seconds, e.g. speed 600
        /// over a 0.016 s frame moves the bullet 9.6 units.
        /// </summary>
        private float speed;
        private Vector3 position;
        /// <summary>
        /// Unit vector after Reset and after each homing step; the bullet actually travels along
        /// its negative, so a ray cast with -direction looks ahead of the bullet and one cast with
        /// direction looks back along its path.
        /// </summary>
        private Vector3 direction;
        /// <summary>
        /// Euler angles in degrees, X pitch, Y yaw, Z roll, converted to radians only when the
        /// world matrix is built; rocket homing rewrites X and Y.
        /// </summary>
        private Vector3 rotation;
        /// <summary>
        /// Skipped by every hit and blast test, so a shot never strikes its own firer; its side is
        /// copied into bulletSide.
        /// </summary>
        private Entity owner;
        /// <summary>
        /// Only rockets home on it; Update drops it once the target is flagged needRespawn, after
        /// which the rocket flies straight.
        /// </summary>
        private Entity targetEntity;
        private Matrix worldMatrix;
        /// <summary>
        /// Seconds since Reset, compared in Update with totalLife, which Reset sets per type
        /// between 0.5 s and 5 s.
        /// </summary>
        private float life;
        private float totalLife;
        /// <summary>
        /// A hit only takes effect on an entity of a different side, or on anyone when this is
        /// Neutral; otherwise the bullet dies without effects.
        /// </summary>
        private Entity.Side bulletSide;            // Must be set to the owner's side
        /// <summary>
        /// Sum of every frame's step vector; its length is compared with maxDistance, so for a
        /// straight shot it equals the path length, while a homing rocket's turns make it the net
        /// displacement, shorter than the path.
        /// </summary>
        Vector3 distanceTravelled = Vector3.Zero;
        /// <summary>
        /// Range limit in world units, set by Reset to 500 or 5000 depending on type.
        /// </summary>
        float maxDistance = 500;
        /// <summary>
        /// Only rockets and pollen beams get one, created new on each Reset at the muzzle and moved
        /// on every Update; other types leave it null so Update skips it.
        /// </summary>
        private ParticleEmitter emitter;
        /// <summary>
        /// Captured at Reset and passed on from Update, ReactToBullet and TakeDamage calls; the
        /// collision methods pick their own online flag when calling Die.
        /// </summary>
        private bool isOnline;

        #region Collision Checking Vars
        /// <summary>
        /// Reset starts it at the muzzle and each collision method sets it to the current position
        /// when it finishes, so the gap to position is the stretch not yet tested.
        /// </summary>
        Vector3 posAtLastCollisionCheck = Vector3.Zero; // Collisions are checked up to this position
        /// <summary>
        /// Sentinel for entityNonPlayerId meaning the recorded hit is not an index into the AI
        /// fighter list.
        /// </summary>
        const int NO_OBJECT_COLLISION = -1;
        /// <summary>
        /// Carried from one collision pass to the next and used to snap the bullet back to the
        /// predicted impact point; null when the last ray along the motion hit nothing it kept.
        /// </summary>
        float? distToNextCollision = 0;                 // Distance to the closest object in front
        /// <summary>
        /// Reused by every collision method, each of which sets Position and Direction itself
        /// before casting and flips Direction between the two senses as it goes.
        /// </summary>
        Ray collisionRay = new Ray();                   // Ray with direction vector = -this.direction
        #endregion

        public BulletType TypeOfBullet
        {
            get
            {
                return this.bulletType;
            }
        }

        /// <summary>
        /// False from construction until Reset and again after Die; Update and the collision
        /// methods don't check it, so callers must stop calling them on an inactive bullet.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return this.active;
            }
        }

        public Entity Firer
        {
            get
            {
                return this.owner;
            }
        }

        /// <summary>
        /// Leaves the bullet inactive with no owner or direction; Reset must run before Update or
        /// either collision method.
        /// </summary>
        public Bullet()
        {
            // rendering prop defaults
            this.bulletType = BulletType.MGBullet;
        }

        /// <summary>
        /// Rearms the bullet for a new shot. firer must not be null, since its side is read at
        /// once; dir may have any length and is normalized here. levelBounds and online are only
        /// used to seed the pollen beam's first forward hit distance.
        /// </summary>
        public void Reset(BulletType bulletType, float speed, Vector3 pos, Vector3 dir, Vector3 rot,
            Entity firer, Entity target, List<BoundingBox> levelBounds, bool online)
        {
            this.bulletType = bulletType;
            this.speed = speed;
            this.owner = firer;
            this.position = pos;
            this.rotation = rot;
            this.direction = dir;
            // Needed because Update steps by direction times speed; an unnormalized dir would
            // scale the bullet's speed by its length.
            this.direction.Normalize();
            this.targetEntity = target;
            // Restarting at zero gives a reused bullet its full totalLife.
            this.life = 0;
            this.isOnline = online;

            // Copied once, so the side a bullet fights for is fixed for its whole flight.
            this.bulletSide = firer.EntitySide;
            // Starting the tested stretch at the muzzle makes the first travelDist exactly the
            // first frame's step.
            this.posAtLastCollisionCheck = position;

            // Starting value for the pollen beam, kept if SetClosestObject finds neither a level
            // box nor an entity ahead; every other type overwrites it with 0 below.
            this.distToNextCollision = 10;
            distanceTravelled = Vector3.Zero;

            // A type not listed here keeps the previous shot's totalLife, maxDistance and emitter.
            switch (bulletType)
            {
                case BulletType.MGBullet:
                    this.totalLife = 1f;
                    maxDistance = 500;
                    emitter = null;
                    break;
                case BulletType.Rocket:
                    this.totalLife = 5f;
                    maxDistance = 5000;
                    // Created at pos so the trail starts at the muzzle; Update then moves it along
                    // with the bullet.
                    emitter = new ParticleEmitter(ParticleManager.instance.RocketBullets, 100, pos);
                    break;
                case BulletType.PollenBeam:
                    this.totalLife = 2f;
                    maxDistance = 5000;
                    emitter = new ParticleEmitter(ParticleManager.instance.BeamBullets, 500, pos);
                    break;
                case BulletType.StickyGrenade:
                    this.totalLife = 5f;
                    maxDistance = 500;
                    emitter = null;
                    break;
                case BulletType.Shotgun:
                    this.totalLife = 0.5f;
                    maxDistance = 500;
                    emitter = null;
                    break;
            }

            // Built now so a bullet drawn before its first Update already appears at the muzzle
            // with the right orientation.
            this.GenerateWorldMatrix();

            // Only the pollen beam gets a forward hit distance at once; for other types 0 means a
            // snap during the first collision pass puts the bullet back at
            // posAtLastCollisionCheck, which is the muzzle.
            if (this.bulletType == BulletType.PollenBeam)
            {
                if (!online)
                {
                    this.SetClosestObject(levelBounds);      // First collision checking distance set here
                }
                else
                {
                    this.SetClosestObjectOnline(levelBounds);
                }
            }
            else
            {
                this.distToNextCollision = 0;
            }

            // Set last, once every other field is in place.
            this.active = true;
        }

        // Returns the position of this bullet.
        public Vector3 GetPos()
        {
            return this.position;
        }

        /// <summary>
        /// Returns the unit vector opposite to the bullet's motion, because Update subtracts it
        /// from the position.
        /// </summary>
        public Vector3 GetDir()
        {
            return this.direction;
        }

        #region Render Code
        /// <summary>
        /// Builds scale, then rotation, then translation in XNA's row-vector order, so the model is
        /// scaled and rotated about its own origin before being moved to position. Types differ
        /// only in scale: 0.2 machine gun, 0.3 rocket, 0.1 beam, 0.8 grenade and shotgun.
        /// rotation.Y is yaw, X pitch and Z roll, each turned from degrees to radians; an unlisted
        /// type leaves the previous matrix in place.
        /// </summary>
        private void GenerateWorldMatrix() 
        {
            switch (this.bulletType)
            {
                case BulletType.MGBullet:
                    this.worldMatrix = Matrix.CreateScale(0.2f);
                    this.worldMatrix *= Matrix.CreateFromYawPitchRoll(
                        MathHelper.ToRadians(this.rotation.Y),
                        MathHelper.ToRadians(this.rotation.X),
                        MathHelper.ToRadians(this.rotation.Z));
                    this.worldMatrix *= Matrix.CreateTranslation(this.position);
                    break;
                case BulletType.Rocket:
                    this.worldMatrix = Matrix.CreateScale(0.3f);
                    this.worldMatrix *= Matrix.CreateFromYawPitchRoll(
                        MathHelper.ToRadians(this.rotation.Y),
                        MathHelper.ToRadians(this.rotation.X),
                        MathHelper.ToRadians(this.rotation.Z));
                    this.worldMatrix *= Matrix.CreateTranslation(this.position);
                    break;
                case BulletType.PollenBeam:
                    this.worldMatrix =  Matrix.CreateScale(0.1f);
                    this.worldMatrix *= Matrix.CreateFromYawPitchRoll(
                        MathHelper.ToRadians(this.rotation.Y),
                        MathHelper.ToRadians(this.rotation.X),
                        MathHelper.ToRadians(this.rotation.Z));
                    this.worldMatrix *= Matrix.CreateTranslation(this.position);
                    break;
                case BulletType.StickyGrenade:
                    this.worldMatrix = Matrix.CreateScale(0.8f);
                    this.worldMatrix *= Matrix.CreateFromYawPitchRoll(
                        MathHelper.ToRadians(this.rotation.Y),
                        MathHelper.ToRadians(this.rotation.X),
                        MathHelper.ToRadians(this.rotation.Z));
                    this.worldMatrix *= Matrix.CreateTranslation(this.position);
                    break;
                case BulletType.Shotgun:
                    this.worldMatrix = Matrix.CreateScale(0.8f);
                    this.worldMatrix *= Matrix.CreateFromYawPitchRoll(
                        MathHelper.ToRadians(this.rotation.Y),
                        MathHelper.ToRadians(this.rotation.X),
                        MathHelper.ToRadians(this.rotation.Z));
                    this.worldMatrix *= Matrix.CreateTranslation(this.position);
                    break;
            }
        }
        #endregion

        #region Render Helper Code
        /// <summary>
        /// Returns a yaw in radians that turns currentAngle toward faceThis by at most turnSpeed,
        /// using only the X and Z offsets. Example: from the origin to (0, 0, 10), atan2(10, -0) is
        /// π/2, so the desired yaw after subtracting π/2 is 0.
        /// </summary>
        private float TurnToFaceXZ(Vector3 position, Vector3 faceThis,
        float currentAngle, float turnSpeed)
        {
            // consider the line between us
            float x = faceThis.X - position.X;
            float z = faceThis.Z - position.Z;

            float desiredAngle = (float)Math.Atan2(z, -x);
            desiredAngle -= MathHelper.PiOver2;
            // Wrapping the difference into -π..π makes the turn take the short way round, e.g.
            // from 3 rad to -3 rad is a 0.28 rad step, not -6 rad.
            float difference = WrapAngle(desiredAngle - currentAngle);

            // Caps the turn per call; SetFaceDirection passes 10 radians, more than π, so after
            // wrapping the cap never limits anything and the model faces its target at once.
            difference = MathHelper.Clamp(difference, -turnSpeed, turnSpeed);

            return WrapAngle(currentAngle + difference);
        }

        /// <summary>
        /// Same scheme for pitch: y is the height difference and the horizontal distance uses X and
        /// Z only. A target level with the bullet gives atan2(d, 0) - π/2 = 0; one straight above
        /// gives atan2(0, y) - π/2 = -π/2.
        /// </summary>
        private float TurnToFaceZY(Vector3 position, Vector3 faceThis,
        float currentAngle, float turnSpeed)
        {
            // consider the line between us
            float y = faceThis.Y - position.Y;
            float distanceToFaceXZ = new Vector2(faceThis.X - position.X, faceThis.Z - position.Z).Length();

            float desiredAngle = (float)Math.Atan2(distanceToFaceXZ, y);
            desiredAngle -= MathHelper.PiOver2;
            float difference = WrapAngle(desiredAngle - currentAngle);

            difference = MathHelper.Clamp(difference, -turnSpeed, turnSpeed);

            return WrapAngle(currentAngle + difference);
        }

        /// <summary>
        /// Brings an angle into -π..π by adding or removing whole turns, e.g. 4 rad becomes 4 - 2π
        /// ≈ -2.28 rad; exactly ±π is left as is, and NaN passes through because both comparisons
        /// are false.
        /// </summary>
        private float WrapAngle(float radians)
        {
            while (radians < -MathHelper.Pi)
            {
                radians += MathHelper.TwoPi;
            }
            while (radians > MathHelper.Pi)
            {
                radians -= MathHelper.TwoPi;
            }
            return radians;
        }

        /// <summary>
        /// Turns the stored yaw and pitch, in degrees, toward targetPosition for rendering only;
        /// movement follows direction, which Update sets separately. Pitch is then limited to ±45
        /// degrees, so for a target steeply above or below the model tilts less than the actual
        /// flight path.
        /// </summary>
        private void SetFaceDirection(Vector3 targetPosition)
        {
            this.rotation.Y = MathHelper.ToDegrees(TurnToFaceXZ(this.position, targetPosition,
                MathHelper.ToRadians(this.rotation.Y), 10));

            this.rotation.X = MathHelper.ToDegrees(TurnToFaceZY(this.position, targetPosition,
                MathHelper.ToRadians(this.rotation.X), 10));
            this.rotation.X = MathHelper.Clamp(this.rotation.X, -45, +45);
        }
        #endregion

        /// <summary>
        /// Moves, ages and range-checks the bullet for one frame; any end here calls Die with the
        /// isOnline flag captured by Reset. Hit testing is left to DoCollision or
        /// DoOnlineCollision, which must run after this.
        /// </summary>
        public void Update(GameTime gameTime, bool online)
        {
            // Frame time in seconds, so movement, life and range all scale with the real frame
            // length.
            float deltaSec = (float)gameTime.ElapsedGameTime.TotalSeconds;

            // Rockets with a live target re-aim every frame; a target flagged needRespawn is
            // dropped for good and the rocket continues on its last direction.
            if (this.bulletType == BulletType.Rocket && this.targetEntity != null)          // Track entity
            {
                if (targetEntity.needRespawn == true)
                {
                    targetEntity = null;
                }
                else
                {
                    // direction becomes the vector from target to bullet, the opposite of the line
                    // to the target, because the move below subtracts it; e.g. bullet at the
                    // origin and target at (0, 0, 100) gives direction (0, 0, -1), and subtracting
                    // it moves toward the target.
                    this.direction = this.targetEntity.GetPosition() - this.position;
                    this.direction = -this.direction;
                    this.SetFaceDirection(this.targetEntity.GetPosition());
                    // Normalized after SetFaceDirection, which reads only positions, so the step
                    // length stays speed times deltaSec.
                    this.direction.Normalize();
                }
            }
            // Movement is along -direction; distanceTravelled adds the same step with the opposite
            // sign, which leaves its length test unchanged.
            this.position -= direction * (deltaSec * this.speed);
            distanceTravelled += direction * (deltaSec * this.speed);

            // Update ParticleEmitter's pos.
            if (this.emitter != null)
            {
                // Moves the trail after the step, so new particles appear at the bullet's new
                // position.
                this.emitter.Update(gameTime, this.position);
            }
            // Rebuilt after moving so the drawn model matches the new position and any homing
            // turn.
            this.GenerateWorldMatrix();

            this.life += deltaSec;

            // Running past totalLife ends the bullet; only a sticky grenade counts this as a
            // collision and explodes, other types vanish without effects.
            if (life > totalLife)
            {
                if (this.bulletType == BulletType.StickyGrenade)         // Blow Up
                {
                    this.Die(true, isOnline);
                }
                else
                {
                    this.Die(false, isOnline);
                }
            }
            // direction is a unit vector, so the threshold is just maxDistance. Example: a
            // machine-gun bullet at speed 1000 covers 500 units in 0.5 s, reaching its range
            // before its 1 s life. This test runs even if the lifetime test above already called
            // Die this frame.
            if (distanceTravelled.Length() >= (direction.Length() * maxDistance))
            {
                if (this.bulletType == BulletType.StickyGrenade)         // Blow Up
                {
                    this.Die(true, isOnline);
                }
                else
                {
                    this.Die(false, isOnline);
                }
            }
        }

        // Must be called after every bullet movement has happened.
        public void DoCollision(List<BoundingBox> levelBounds)
        {
            // Offline hit test for the last step against level boxes, signed-in local players and
            // AI fighters. Two rays start at the current position: behind values come from the ray
            // along the motion (-direction), front values from the ray back along the path just
            // crossed. A front hit no farther than travelDist lies on that stretch; a behind value
            // of 0 or less counts as contact now. The nearest distance ahead is kept in
            // distToNextCollision for the next pass's snap.
            this.collisionRay.Direction = -this.direction;
            this.collisionRay.Position = this.position;

            // Distance travelled since last check for collisions
            float travelDist = 
                (this.posAtLastCollisionCheck - this.position).Length();

            {
                // travelDist above is the straight distance since the last check, e.g. 9.6 at
                // speed 600 over 0.016 s. These two hold the nearest level box on each ray, or
                // null when there is none.
                float? behindCollDistLevel = null;
                float? frontCollDistLevel = null;

                // Loop through level box objects
                for (int i = 0; i < levelBounds.Count; i++)
                {
                    // Because && binds tighter than ||, this reads as (res is a closer hit) or
                    // (nothing stored yet). A null res can fill an empty slot, but any later
                    // non-null res replaces it, so the loop ends with the nearest box or null;
                    // e.g. results null, 8, 3 give 3. An empty levelBounds leaves null.
                    float? res = this.collisionRay.Intersects(levelBounds[i]);

                    if (res != null && res < behindCollDistLevel || behindCollDistLevel == null)
                    {
                        behindCollDistLevel = res;
                    }
                }

                // The same boxes are tested back along the stretch just crossed.
                this.collisionRay.Direction = this.direction;

                // Loop through level box objects
                for (int i = 0; i < levelBounds.Count; i++)
                {
                    float? res = this.collisionRay.Intersects(levelBounds[i]);
                    if (res != null && res < frontCollDistLevel || frontCollDistLevel == null)
                    {
                        frontCollDistLevel = res;
                    }
                }

                // Back to the motion sense, which the behind entity loops below use.
                this.collisionRay.Direction = -this.direction;

                // With a level box ahead, an entity hit only counts when it is nearer than that
                // box on the same ray; the else branch below handles open space ahead.
                if (behindCollDistLevel != null)
                {
                    float? behindCollDistEntity = null;
                    float? frontCollDistEntity = null;

                    // Identity of the nearest entity, shared by the behind and front passes:
                    // entityGamer set means a local player, entityNonPlayerId means an index into
                    // Global.instance.enemyEntities. A pass that finds a nearer hit overwrites
                    // both, so after the loops they name the front pass's nearest entity if it
                    // found one.
                    SignedInGamer entityGamer = null;
                    int entityNonPlayerId = NO_OBJECT_COLLISION;

                    {
                        for (int i = 0; i < SignedInGamer.SignedInGamers.Count; i++)
                        {
                            // Each signed-in gamer's Tag is read as a PlayerEntity; the firer and
                            // anyone awaiting respawn are skipped.
                            PlayerEntity player = SignedInGamer.SignedInGamers[i].Tag as PlayerEntity;

                            if (player == this.Firer || player.needRespawn)
                            {
                                continue;
                            }

                            // The player's own DoCollision gives the hit distance along the ray;
                            // null means a miss.
                            float? res = player.DoCollision(this.collisionRay);
                            if (res != null && (res < behindCollDistEntity || behindCollDistEntity == null))
                            {
                                // Only a player flagged IsInGame can become the recorded nearest
                                // hit.
                                if (player.IsInGame)
                                {
                                    behindCollDistEntity = res;
                                    entityGamer = SignedInGamer.SignedInGamers[i];
                                }
                            }
                        }

                        // AI fighters share the same nearest value, so a fighter nearer than every
                        // player replaces it and clears entityGamer, leaving only the index to
                        // identify it.
                        for (int i = 0; i < Global.instance.enemyEntities.Count; i++)
                        {
                            FighterAI enemy = Global.instance.enemyEntities[i];
                            if (enemy == this.Firer || enemy.needRespawn)
                            {
                                continue;
                            }

                            float? res = enemy.DoCollision(collisionRay);
                            if (res != null && (res < behindCollDistEntity || behindCollDistEntity == null))
                            {
                                behindCollDistEntity = res;
                                entityGamer = null;
                                entityNonPlayerId = i;
                            }
                        }
                    }

                    // Front pass: the same candidates, with the ray pointing back along the
                    // stretch just crossed.
                    collisionRay.Direction = this.direction;

                    {
                        for (int i = 0; i < SignedInGamer.SignedInGamers.Count; i++)
                        {
                            PlayerEntity player = SignedInGamer.SignedInGamers[i].Tag as PlayerEntity;

                            if (player == this.Firer || player.needRespawn)
                            {
                                continue;
                            }

                            float? res = player.DoCollision(this.collisionRay);

                            if (res != null && (res < frontCollDistEntity || frontCollDistEntity == null))
                            {
                                if (player.IsInGame)
                                {
                                    frontCollDistEntity = res;
                                    entityGamer = SignedInGamer.SignedInGamers[i];
                                    // A nearer player clears any fighter index, so the pair names
                                    // exactly one entity.
                                    entityNonPlayerId = NO_OBJECT_COLLISION;
                                }
                            }
                        }

                        for (int i = 0; i < Global.instance.enemyEntities.Count; i++)
                        {
                            FighterAI enemy = Global.instance.enemyEntities[i];
                            if (enemy == this.Firer || enemy.needRespawn)
                            {
                                continue;
                            }

                            float? res = enemy.DoCollision(this.collisionRay);

                            if (res != null && (res < frontCollDistEntity || frontCollDistEntity == null))
                            {
                                frontCollDistEntity = res;
                                entityGamer = null;
                                entityNonPlayerId = i;
                            }
                        }
                    }

                    // Leaves the ray in the motion sense again.
                    collisionRay.Direction = -this.direction;
                    // Bullet is within bounding boxes, and
                    // if in enemy plane, can either have a closest position to back or to the
                    // front of the plane.
                    // If it collides with a level box _and_ object, then it should die.
                    if ((behindCollDistEntity < behindCollDistLevel && behindCollDistEntity != null) ||
                     (frontCollDistEntity < frontCollDistLevel && frontCollDistEntity != null))
                    {
                        // Reached when an entity is nearer than the level box on the same ray.
                        // Nullable comparisons are false if either side is null, so a front entity
                        // hit with no level box on the front ray cannot open this branch on its
                        // own.
                        if (behindCollDistEntity != null)
                        {
                            // A behind distance of 0 or less counts as contact now, and only a
                            // player can be handled here because entityGamer is null whenever a
                            // fighter was recorded. A same-side player ends the bullet without
                            // effects unless the bullet is Neutral.
                            if (behindCollDistEntity <= 0 && entityGamer != null)
                            {
                                PlayerEntity playerBehind = entityGamer.Tag as PlayerEntity;

                                // Make player feel damage if bullet is enemy side
                                if (playerBehind.EntitySide != this.bulletSide ||
                                    this.bulletSide == Entity.Side.Neutral)
                                {
                                    playerBehind.ReactToBullet(this, isOnline);
                                    this.Die(true, false);
                                }
                                else
                                {
                                    this.Die(false, false);
                                }
                            }
                            // The nearest entity ahead becomes the snap distance for the next
                            // pass, even when the bullet has just died.
                            this.distToNextCollision = behindCollDistEntity;
                        }

                        if (frontCollDistEntity != null)
                        {
                            // A fighter counts as hit when its front distance is within
                            // travelDist, so it lies on the segment crossed since the last check;
                            // e.g. with travelDist 9.6 a hit at 5 registers and one at 12 does
                            // not.
                            if (frontCollDistEntity <= travelDist 
                                && entityNonPlayerId != NO_OBJECT_COLLISION && entityGamer == null)
                            {
                                FighterAI enemyFront = Global.instance.enemyEntities[entityNonPlayerId];

                                // Make enemy plane feel damage if bullet is friendly side
                                if (enemyFront.EntitySide != this.bulletSide || 
                                    this.bulletSide == Entity.Side.Neutral)
                                {
                                    enemyFront.ReactToBullet(this, isOnline);

                                    // Snaps the bullet from the last checked point along its
                                    // motion by the distance predicted last pass, so the effect
                                    // appears at the impact and not beyond it. Example: last check
                                    // at the origin, direction (0, 0, -1) and distToNextCollision
                                    // 5 give position (0, 0, 5).
                                    if (this.distToNextCollision != null)
                                    {
                                        this.position = this.posAtLastCollisionCheck - 
                                            this.direction * distToNextCollision.Value;
                                    }

                                    this.Die(true, false);
                                }
                                else
                                {
                                    this.Die(false, false);
                                }
                            }
                            else if (frontCollDistEntity <= travelDist 
                                && entityGamer != null && entityNonPlayerId == NO_OBJECT_COLLISION)
                            {
                                // The same front test for a local player; no snap is made here, so
                                // the death effect appears at the current position.
                                PlayerEntity playerFront = entityGamer.Tag as PlayerEntity;

                                // Make player feel damage if bullet is enemy side
                                if (playerFront.EntitySide != this.bulletSide ||
                                    this.bulletSide == Entity.Side.Neutral)
                                {
                                    playerFront.ReactToBullet(this, isOnline);
                                    this.Die(true, false);
                                }
                                else
                                {
                                    this.Die(false, false);
                                }
                            }

                            // Set from the behind entity distance, so it becomes null when only
                            // the front ray found an entity.
                            this.distToNextCollision = behindCollDistEntity;
                        }
                    }
                    else
                    {
                        // Level box nearer than any entity: a behind value of 0 or less means the
                        // bullet is already inside a box, so it explodes where it stands.
                        if (behindCollDistLevel != null && behindCollDistLevel <= 0)      // Should've already dead
                        {
                            this.Die(true, false);
                        }

                        else if (frontCollDistLevel != null && frontCollDistLevel <= travelDist)
                        {
                            // Otherwise a box on the front ray within travelDist was crossed
                            // during this step; the bullet is snapped to the predicted impact and
                            // dies with effects.
                            if (this.distToNextCollision != null)
                            {
                                this.position = this.posAtLastCollisionCheck -
                                    this.direction * distToNextCollision.Value;
                            }
                            this.Die(true, false);
                        }

                        // The next pass snaps to the nearest box ahead.
                        this.distToNextCollision = behindCollDistLevel;
                    }
                }
                else
                {
                    // Member variables haven't been updated. Find new closest point here.
                    float? behindCollDistEntity2 = null;
                    // No level box lies ahead, so entity hits are judged on distance alone, with
                    // the same contact, crossing and side rules as the branch above.
                    float? frontCollDistEntity2 = null;

                    SignedInGamer entityGamer2 = null;
                    int entityNonPlayerId2 = NO_OBJECT_COLLISION;
                    {
                        for (int i = 0; i < SignedInGamer.SignedInGamers.Count; i++)
                        {
                            PlayerEntity player = SignedInGamer.SignedInGamers[i].Tag as PlayerEntity;
                            if (player == this.Firer || player.needRespawn)
                            {
                                continue;
                            }

                            float? res = player.DoCollision(this.collisionRay);
                            if (res != null && (res < behindCollDistEntity2 || behindCollDistEntity2 == null))
                            {
                                if (player.IsInGame)
                                {
                                    behindCollDistEntity2 = res;
                                    entityGamer2 = SignedInGamer.SignedInGamers[i];
                                }
                            }
                        }

                        for (int i = 0; i < Global.instance.enemyEntities.Count; i++)
                        {
                            FighterAI enemy = Global.instance.enemyEntities[i];
                            if (enemy == this.Firer || enemy.needRespawn)
                            {
                                continue;
                            }
                            float? res = enemy.DoCollision(collisionRay);
                            if (res != null && (res < behindCollDistEntity2 || behindCollDistEntity2 == null))
                            {
                                behindCollDistEntity2 = res;
                                entityGamer2 = null;
                                entityNonPlayerId2 = i;
                            }
                        }
                    }

                    collisionRay.Direction = this.direction;

                    {
                        for (int i = 0; i < SignedInGamer.SignedInGamers.Count; i++)
                        {
                            PlayerEntity player = SignedInGamer.SignedInGamers[i].Tag as PlayerEntity;
                            if (player == this.Firer || player.needRespawn)
                            {
                                continue;
                            }
                            float? res = player.DoCollision(this.collisionRay);

                            if (res != null && (res < frontCollDistEntity2 || frontCollDistEntity2 == null))
                            {
                                if (player.IsInGame)
                                {
                                    frontCollDistEntity2 = res;
                                    entityGamer2 = SignedInGamer.SignedInGamers[i];
                                    entityNonPlayerId2 = NO_OBJECT_COLLISION;
                                }
                            }
                        }

                        for (int i = 0; i < Global.instance.enemyEntities.Count; i++)
                        {
                            FighterAI enemy = Global.instance.enemyEntities[i];
                            if (enemy == this.Firer || enemy.needRespawn)
                            {
                                continue;
                            }
                            float? res = enemy.DoCollision(this.collisionRay);

                            if (res != null && (res < frontCollDistEntity2 || frontCollDistEntity2 == null))
                            {
                                frontCollDistEntity2 = res;
                                entityGamer2 = null;
                                entityNonPlayerId2 = i;
                            }
                        }
                    }

                    collisionRay.Direction = -this.direction;

                    // Contact with a player along the motion; fighters are only caught by the
                    // front test below.
                    if (behindCollDistEntity2 != null)
                    {
                        if (behindCollDistEntity2 <= 0 && entityGamer2 != null)
                        {
                            PlayerEntity playerBehind = entityGamer2.Tag as PlayerEntity;

                            // Make player feel damage if bullet is enemy side
                            if (playerBehind.EntitySide != this.bulletSide ||
                                this.bulletSide == Entity.Side.Neutral)
                            {
                                playerBehind.ReactToBullet(this, isOnline);
                                this.Die(true, false);
                            }
                            else
                            {
                                this.Die(false, false);
                            }
                        }
                        this.distToNextCollision = behindCollDistEntity2;
                    }

                    // If both rays miss every entity, distToNextCollision keeps its value from the
                    // previous pass.
                    if (frontCollDistEntity2 != null)
                    {
                        if (frontCollDistEntity2 <= travelDist 
                            && entityNonPlayerId2 != NO_OBJECT_COLLISION && entityGamer2 == null)
                        {
                            FighterAI enemyFront = Global.instance.enemyEntities[entityNonPlayerId2];

                            // Make enemy plane feel damage if bullet is friendly side
                            if (enemyFront.EntitySide != this.bulletSide ||
                                this.bulletSide == Entity.Side.Neutral)
                            {
                                enemyFront.ReactToBullet(this, isOnline);

                                // Same snap to the predicted impact point as in the branch above.
                                if (this.distToNextCollision != null)
                                {
                                    this.position = this.posAtLastCollisionCheck -
                                        this.direction * distToNextCollision.Value;
                                }

                                this.Die(true, false);
                            }
                            else
                            {
                                this.Die(false, false);
                            }
                        }
                        else if (frontCollDistEntity2 <= travelDist 
                            && entityGamer2 != null && entityNonPlayerId2 == NO_OBJECT_COLLISION)
                        {
                            PlayerEntity playerFront = entityGamer2.Tag as PlayerEntity;

                            // Make player feel damage if bullet is enemy side
                            if (playerFront.EntitySide != this.bulletSide ||
                                this.bulletSide == Entity.Side.Neutral)
                            {
                                playerFront.ReactToBullet(this, isOnline);
                                this.Die(true, false);
                            }
                            else
                            {
                                this.Die(false, false);
                            }
                        }

                        // Stored even when null, which skips the snap on the next pass until a new
                        // distance ahead is found.
                        this.distToNextCollision = behindCollDistEntity2;
                    }
                }
            }

            // Marks the current position, snapped or not, as tested; without it the next
            // travelDist would include this step again.
            this.posAtLastCollisionCheck = this.position;
        }

        // Must be called after every bullet movement has happened.
        public void DoOnlineCollision(List<BoundingBox> levelBounds)
        {
            // Network version of DoCollision: the candidates are every gamer in NetworkManager's
            // session, local or remote, and AI fighters are not tested. Ray logic and the level
            // rules match the offline pass, but ReactToBullet is only called for gamers whose
            // IsLocal is true, while the bullet dies on every machine and Die is told online is
            // true.
            this.collisionRay.Direction = -this.direction;
            this.collisionRay.Position = this.position;

            // Distance travelled since last check for collisions
            float travelDist =
                (this.posAtLastCollisionCheck - this.position).Length();

            {
                float? behindCollDistLevel = null;
                float? frontCollDistLevel = null;

                // Loop through level box objects
                for (int i = 0; i < levelBounds.Count; i++)
                {
                    float? res = this.collisionRay.Intersects(levelBounds[i]);

                    if (res != null && res < behindCollDistLevel || behindCollDistLevel == null)
                    {
                        behindCollDistLevel = res;
                    }                    
                }

                this.collisionRay.Direction = this.direction;

                // Loop through level box objects
                for (int i = 0; i < levelBounds.Count; i++)
                {
                    float? res = this.collisionRay.Intersects(levelBounds[i]);
                    if (res != null && res < frontCollDistLevel || frontCollDistLevel == null)
                    {
                        frontCollDistLevel = res;
                    } 
                }

                this.collisionRay.Direction = -this.direction;

                if (behindCollDistLevel != null)
                {
                    float? behindCollDistEntity = null;
                    float? frontCollDistEntity = null;

                    // Only a gamer is recorded since no fighter can be hit here; both passes share
                    // it, so it ends up naming the front pass's nearest gamer if there is one.
                    NetworkGamer entityGamer = null;

                    {
                        for (int i = 0; i < NetworkManager.instance.networkSession.AllGamers.Count; i++)
                        {
                            PlayerEntity player = NetworkManager.instance.networkSession.AllGamers[i].Tag as PlayerEntity;

                            if (player == this.Firer || player.needRespawn)
                            {
                                continue;
                            }

                            float? res = player.DoCollision(this.collisionRay);
                            // Unlike the offline pass, any gamer not skipped above can become the
                            // nearest hit without an IsInGame check.
                            if (res != null && (res < behindCollDistEntity || behindCollDistEntity == null))
                            {
                                behindCollDistEntity = res;

                                entityGamer = NetworkManager.instance.networkSession.AllGamers[i];
                            }
                        }
                    }

                    collisionRay.Direction = this.direction;

                    {
                        for (int i = 0; i < NetworkManager.instance.networkSession.AllGamers.Count; i++)
                        {
                            PlayerEntity player = NetworkManager.instance.networkSession.AllGamers[i].Tag as PlayerEntity;

                            if (player == this.Firer || player.needRespawn)
                            {
                                continue;
                            }

                            float? res = player.DoCollision(this.collisionRay);

                            if (res != null && (res < frontCollDistEntity || frontCollDistEntity == null))
                            {
                                frontCollDistEntity = res;

                                entityGamer = NetworkManager.instance.networkSession.AllGamers[i];
                            }
                        }
                    }

                    collisionRay.Direction = -this.direction;

                    if ((behindCollDistEntity < behindCollDistLevel && behindCollDistEntity != null) ||
                     (frontCollDistEntity < frontCollDistLevel && frontCollDistEntity != null))
                    {
                        if (behindCollDistEntity != null)
                        {
                            if (behindCollDistEntity <= 0 && entityGamer != null)
                            {
                                PlayerEntity playerBehind = entityGamer.Tag as PlayerEntity;

                                // Make player feel damage if bullet is enemy side
                                if (playerBehind.EntitySide != this.bulletSide ||
                                    this.bulletSide == Entity.Side.Neutral)
                                {
                                    // Only the machine that owns the struck gamer calls
                                    // ReactToBullet; the bullet ends here on every machine.
                                    if (entityGamer.IsLocal)
                                    {
                                        playerBehind.ReactToBullet(this, isOnline);
                                    }
                                    this.Die(true, true);
                                }
                                else
                                {
                                    this.Die(false, true);
                                }
                            }
                            this.distToNextCollision = behindCollDistEntity;
                        }

                        if (frontCollDistEntity != null)
                        {
                            // Front hit within travelDist; unlike the offline version, entity hits
                            // here are not snapped to the impact point.
                            if (frontCollDistEntity <= travelDist && entityGamer != null)
                            {
                                PlayerEntity playerFront = entityGamer.Tag as PlayerEntity;

                                // Make player feel damage if bullet is enemy side
                                if (playerFront.EntitySide != this.bulletSide ||
                                    this.bulletSide == Entity.Side.Neutral)
                                {
                                    if (entityGamer.IsLocal)
                                    {
                                        playerFront.ReactToBullet(this, isOnline);
                                    }
                                    this.Die(true, true);
                                }
                                else
                                {
                                    this.Die(false, true);
                                }
                            }

                            this.distToNextCollision = behindCollDistEntity;
                        }
                    }
                    else
                    {
                        // Level box nearer than any gamer: inside a box now means exploding in
                        // place.
                        if (behindCollDistLevel != null && behindCollDistLevel <= 0)      // Should've already dead
                        {
                            this.Die(true, true);
                        }
                        else if (frontCollDistLevel != null && frontCollDistLevel <= travelDist)
                        {
                            // Snap to the predicted impact before dying, as in the offline pass.
                            if (this.distToNextCollision != null)
                            {
                                this.position = this.posAtLastCollisionCheck -
                                    this.direction * distToNextCollision.Value;
                            }
                            this.Die(true, true);
                        }

                        // The next pass snaps to the nearest box ahead.
                        this.distToNextCollision = behindCollDistLevel;
                    }
                }
                else
                {
                    // Member variables haven't been updated. Find new closest point here.
                    float? behindCollDistEntity2 = null;
                    float? frontCollDistEntity2 = null;

                    NetworkGamer entityGamer2 = null;
                    {
                        for (int i = 0; i < NetworkManager.instance.networkSession.AllGamers.Count; i++)
                        {
                            PlayerEntity player = NetworkManager.instance.networkSession.AllGamers[i].Tag as PlayerEntity;
                            if (player == this.Firer || player.needRespawn)
                            {
                                continue;
                            }

                            float? res = player.DoCollision(this.collisionRay);
                            if (res != null && (res < behindCollDistEntity2 || behindCollDistEntity2 == null))
                            {
                                behindCollDistEntity2 = res;

                                entityGamer2 = NetworkManager.instance.networkSession.AllGamers[i];
                            }
                        }
                    }

                    collisionRay.Direction = this.direction;

                    {
                        for (int i = 0; i < NetworkManager.instance.networkSession.AllGamers.Count; i++)
                        {
                            PlayerEntity player = NetworkManager.instance.networkSession.AllGamers[i].Tag as PlayerEntity;
                            if (player == this.Firer || player.needRespawn)
                            {
                                continue;
                            }

                            float? res = player.DoCollision(this.collisionRay);

                            if (res != null && (res < frontCollDistEntity2 || frontCollDistEntity2 == null))
                            {
                                frontCollDistEntity2 = res;

                                entityGamer2 = NetworkManager.instance.networkSession.AllGamers[i];
                            }
                        }
                    }

                    collisionRay.Direction = -this.direction;

                    // Same contact rule as above, judged without any level box ahead.
                    if (behindCollDistEntity2 != null)
                    {
                        if (behindCollDistEntity2 <= 0 && entityGamer2 != null)
                        {
                            PlayerEntity playerBehind = entityGamer2.Tag as PlayerEntity;

                            // Make player feel damage if bullet is enemy side
                            if (playerBehind.EntitySide != this.bulletSide ||
                                this.bulletSide == Entity.Side.Neutral)
                            {
                                if (entityGamer2.IsLocal)
                                {
                                    playerBehind.ReactToBullet(this, isOnline);
                                }
                                this.Die(true, true);
                            }
                            else
                            {
                                this.Die(false, true);
                            }
                        }
                        this.distToNextCollision = behindCollDistEntity2;
                    }

                    if (frontCollDistEntity2 != null)
                    {
                        if (frontCollDistEntity2 <= travelDist && entityGamer2 != null)
                        {
                            PlayerEntity playerFront = entityGamer2.Tag as PlayerEntity;

                            // Make player feel damage if bullet is enemy side
                            if (playerFront.EntitySide != this.bulletSide ||
                                this.bulletSide == Entity.Side.Neutral)
                            {
                                if (entityGamer2.IsLocal)
                                {
                                    playerFront.ReactToBullet(this, isOnline);
                                }
                                this.Die(true, true);
                            }
                            else
                            {
                                this.Die(false, true);
                            }
                        }

                        this.distToNextCollision = behindCollDistEntity2;
                    }
                }
            }

            this.posAtLastCollisionCheck = this.position;
        }

        // Set new closest collision distance
        public void SetClosestObject(List<BoundingBox> levelBounds)
        {
            // Seeds distToNextCollision with the nearest hit along the bullet's motion without
            // moving or ending it; Reset calls it for an offline pollen beam. The nearest level
            // box is found first, then the nearest local player or AI fighter on the same ray, and
            // the smaller distance wins.
            this.collisionRay.Direction = -this.direction;
            this.collisionRay.Position = this.position;

            float? behindCollDistLevel = null;
            {
                // Loop through level box objects
                for (int i = 0; i < levelBounds.Count; i++)
                {
                    float? res = this.collisionRay.Intersects(levelBounds[i]);
                    // Same nearest-or-null selection as the level loops in DoCollision.
                    if (res != null && res < behindCollDistLevel || behindCollDistLevel == null)
                    {
                        behindCollDistLevel = res;
                    }
                }
            }

            if (behindCollDistLevel != null)    // Use level box coll distance if bullet distance check doesn't work first
            {
                float? behindCollDistEntity = null;
                {
                    for (int i = 0; i < SignedInGamer.SignedInGamers.Count; i++)
                    {
                        PlayerEntity player = SignedInGamer.SignedInGamers[i].Tag as PlayerEntity;
                        if (player == this.Firer || player.needRespawn)
                        {
                            continue;
                        }

                        float? res = player.DoCollision(this.collisionRay);
                        // Without parentheses here, a null res can still only land in an empty
                        // slot, so the loop still ends with the nearest hit or null; players are
                        // not filtered by IsInGame.
                        if (res != null && res < behindCollDistEntity || behindCollDistEntity == null)
                        {
                            behindCollDistEntity = res;
                        }
                    }

                    for (int i = 0; i < Global.instance.enemyEntities.Count; i++)
                    {
                        FighterAI enemy = Global.instance.enemyEntities[i];
                        if (enemy == this.Firer || enemy.needRespawn)
                        {
                            continue;
                        }
                        float? res = enemy.DoCollision(collisionRay);
                        if (res != null && res < behindCollDistEntity || behindCollDistEntity == null)
                        {
                            behindCollDistEntity = res;
                        }
                    }
                }

                // The entity wins only if present and nearer than the box; e.g. entity 40 and box
                // 60 give 40, while entity null or 80 gives 60.
                if (behindCollDistEntity < behindCollDistLevel && behindCollDistEntity != null)
                {
                    if (behindCollDistEntity != null)
                    {
                        distToNextCollision = behindCollDistEntity;
                    }
                }
                else
                {
                    distToNextCollision = behindCollDistLevel;
                }
            }
            else
            {
                float? behindCollDistEntity = null;

                {
                    for (int i = 0; i < SignedInGamer.SignedInGamers.Count; i++)
                    {
                        PlayerEntity player = SignedInGamer.SignedInGamers[i].Tag as PlayerEntity;
                        if (player == this.Firer || player.needRespawn)
                        {
                            continue;
                        }

                        float? res = player.DoCollision(this.collisionRay);
                        if (res != null && res < behindCollDistEntity || behindCollDistEntity == null)
                        {
                            behindCollDistEntity = res;
                        }
                    }

                    for (int i = 0; i < Global.instance.enemyEntities.Count; i++)
                    {
                        FighterAI enemy = Global.instance.enemyEntities[i];
                        if (enemy == this.Firer || enemy.needRespawn)
                        {
                            continue;
                        }
                        float? res = enemy.DoCollision(collisionRay);
                        if (res != null && res < behindCollDistEntity || behindCollDistEntity == null)
                        {
                            behindCollDistEntity = res;
                        }
                    }
                }

                // With nothing ahead at all, distToNextCollision is left as it was, 10 when called
                // from Reset.
                if (behindCollDistEntity != null)
                {
                    distToNextCollision = behindCollDistEntity;
                }
            }
        }

        // Set new closest collision distance
        public void SetClosestObjectOnline(List<BoundingBox> levelBounds)
        {
            // Same as SetClosestObject but with the session's gamers, local or remote, as the only
            // entity candidates; Reset uses it for an online pollen beam.
            this.collisionRay.Direction = -this.direction;
            this.collisionRay.Position = this.position;

            float? behindCollDistLevel = null;
            {
                // Loop through level box objects
                for (int i = 0; i < levelBounds.Count; i++)
                {
                    float? res = this.collisionRay.Intersects(levelBounds[i]);
                    if (res != null && res < behindCollDistLevel || behindCollDistLevel == null)
                    {
                        behindCollDistLevel = res;
                    }
                }
            }

            if (behindCollDistLevel != null)    // Use level box coll distance if bullet distance check doesn't work first
            {
                float? behindCollDistEntity = null;
                {
                    for (int i = 0; i < NetworkManager.instance.networkSession.AllGamers.Count; i++)
                    {
                        PlayerEntity player = NetworkManager.instance.networkSession.AllGamers[i].Tag as PlayerEntity;
                        if (player == this.Firer || player.needRespawn)
                        {
                            continue;
                        }

                        float? res = player.DoCollision(this.collisionRay);
                        if (res != null && res < behindCollDistEntity || behindCollDistEntity == null)
                        {
                            behindCollDistEntity = res;
                        }
                    }
                }

                // Nearer gamer beats the box; otherwise the box distance is kept.
                if (behindCollDistEntity < behindCollDistLevel && behindCollDistEntity != null)
                {
                    if (behindCollDistEntity != null)
                    {
                        distToNextCollision = behindCollDistEntity;
                    }
                }
                else
                {
                    distToNextCollision = behindCollDistLevel;
                }
            }
            else
            {
                float? behindCollDistEntity = null;

                {
                    for (int i = 0; i < NetworkManager.instance.networkSession.AllGamers.Count; i++)
                    {
                        PlayerEntity player = NetworkManager.instance.networkSession.AllGamers[i].Tag as PlayerEntity;
                        if (player == this.Firer || player.needRespawn)
                        {
                            continue;
                        }

                        float? res = player.DoCollision(this.collisionRay);
                        if (res != null && res < behindCollDistEntity || behindCollDistEntity == null)
                        {
                            behindCollDistEntity = res;
                        }
                    }
                }

                if (behindCollDistEntity != null)
                {
                    distToNextCollision = behindCollDistEntity;
                }
            }
        }

        // Die. If collided, will spawn some explosion thingy (if rocket, may cause damage).
        public void Die(bool collided, bool online)
        {
            // active is cleared first, so the bullet reports inactive whatever follows. collided
            // false just removes it; true picks an effect by type: particles only for the beam and
            // plain bullets, while rockets (damage 50, radius 100) and sticky grenades (damage 25,
            // radius 200) explode, through the network version when online is true.
            this.active = false;

            if (collided)
            {
                // Summon Particle Effects
                if (this.bulletType == BulletType.PollenBeam)
                {
                    ParticleManager.instance.SpawnBeamDeath(this.position, Vector3.Zero);
                }
                else if (this.bulletType == BulletType.Rocket)
                {
                    if (online)
                    {
                        // Online blasts damage only local session gamers; offline blasts also
                        // reach AI fighters.
                        this.SpawnOnlineExplosion(this.position, 50, 100, this.owner);
                    }
                    else
                    {
                        this.SpawnExplosion(this.position, 50, 100, this.owner);
                    }
                }
                else if (this.bulletType == BulletType.StickyGrenade)           // Explode KABOOM
                {
                    if (online)
                    {
                        this.SpawnOnlineExplosion(this.position, 25, 200, this.owner);
                    }
                    else
                    {
                        this.SpawnExplosion(this.position, 25, 200, this.owner);
                    }
                }
                else
                {
                    // Every other type, machine gun and shotgun included, gets the ordinary bullet
                    // burst.
                    ParticleManager.instance.SpawnBulletDeath(this.position, Vector3.Zero);
                }
            }
        }

        // Grenade Kaboom
        public void SpawnExplosion(Vector3 pos, float damage, float radius, Entity damager)
        {
			// Plays the explosion sound, then applies flat damage to each local player and AI
			// fighter whose position is strictly closer than radius to pos, skipping the firer and
			// anyone awaiting respawn. Example: with radius 200 an entity 199.9 away is hit and
			// one at 200 is not.
			SoundManager.instance.PlaySound("Explosion");
            // Damage entities within radius of pos
            for (int i = 0; i < SignedInGamer.SignedInGamers.Count; i++)
            {
                PlayerEntity player = SignedInGamer.SignedInGamers[i].Tag as PlayerEntity;
                if (player == this.Firer || player.needRespawn)
                {
                    continue;
                }

                float otherDist = Vector3.Distance(pos, player.GetPosition());
                if (otherDist < radius )
                {
                    // damager is credited with the hit; isOnline is the flag captured at Reset.
                    player.TakeDamage(damage, damager, isOnline);
                }
            }

            for (int i = 0; i < Global.instance.enemyEntities.Count; i++)
            {
                FighterAI enemy = Global.instance.enemyEntities[i];
                if (enemy == this.Firer || enemy.needRespawn)
                {
                    continue;
                }

                float otherDist = Vector3.Distance(pos, enemy.GetPosition());
                if (otherDist < radius )
                {
                    enemy.TakeDamage(damage, damager, isOnline);
                }
            }

            // The burst uses the bullet's own position; Die passes that same position as pos, so
            // the two match.
            ParticleManager.instance.SpawnBeamDeath(this.position, Vector3.Zero);
        }

        /// <summary>
        /// Network counterpart: scans every session gamer but damages only local ones within
        /// radius, so each machine applies blast damage only to its own players; AI fighters are
        /// not affected.
        /// </summary>
        public void SpawnOnlineExplosion(Vector3 pos, float damage, float radius, Entity damager)
        {
			SoundManager.instance.PlaySound("Explosion");
            // Damage entities within radius of pos
            for (int i = 0; i < NetworkManager.instance.networkSession.AllGamers.Count; i++)
            {
                PlayerEntity player = NetworkManager.instance.networkSession.AllGamers[i].Tag as PlayerEntity;
                if (player == this.Firer || player.needRespawn)
                {
                    continue;
                }

                float otherDist = Vector3.Distance(pos, player.GetPosition());
                if (otherDist < radius && NetworkManager.instance.networkSession.AllGamers[i].IsLocal)
                {
                    player.TakeDamage(damage, damager, isOnline);
                }
            }

            ParticleManager.instance.SpawnBeamDeath(this.position, Vector3.Zero);
        }

        /// //////////////////////////////////////////
        ///         Getters & Setters
        /// //////////////////////////////////////////
        
        public Matrix GetWorldMatrix()
        {
            // Rebuilt by Reset and after each move in Update, so it reflects the latest position
            // and rotation.
            return this.worldMatrix;
        }
    }
}
