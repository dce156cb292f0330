/*
 * Exercises local Wave Defense play: each test starts a game from the menu through a Frames
 * driver, places players and fighters through the signed-in gamers and the shared Global.instance
 * enemy list, then advances frames or calls entity methods directly and checks health, score,
 * respawn and spawn points. The helpers lean on the singletons Global.instance and
 * StateManager.instance, so each test builds its own Frames in a using block and places entities
 * only once Wave Defense is the current state. Level data is read by reflection from the private
 * level field of BaseGameState.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace ABB.Tests
{
    public class LocalPlayTests
    {
        /// <summary>Starts Wave Defense from the menu; its first wave is five seconds away.</summary>
        static Frames StartWaveDefense(int players)
        {
            // The player count is how many signed-in gamers the tests can then read through
            // Player; Enter on the main menu's first entry starts Wave Defense.
            Frames frames = new Frames(players);
            frames.Press(Keys.Enter);
            // The state change asked for by Enter shows only after one more frame, and State<T>
            // then checks that Wave Defense is current.
            frames.Run(1);
            frames.State<WaveDefenseGameState>();
            return frames;
        }

        static PlayerEntity Player(int index)
        {
            // The cast expects a PlayerEntity in the gamer's Tag, as there is once a game has
            // started.
            return (PlayerEntity)Gamer.SignedInGamers[index].Tag;
        }

        static FighterAI AddFighter(Vector3 position)
        {
            FighterAI fighter = new FighterAI();
            fighter.Reset(position);
            // Adding the fighter to enemyEntities is what lets the frame loop, bullets and
            // explosions reach it in the tests below.
            Global.instance.enemyEntities.Add(fighter);
            return fighter;
        }

        static Level LevelOf(State state)
        {
            // level is private to BaseGameState, so it is read by reflection; a state not derived
            // from BaseGameState makes GetValue throw.
            return (Level)typeof(BaseGameState).GetField("level", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(state);
        }

        [Fact]
        public void ShotsHurtAnEnemyAndTheDeadRespawnOnASpawnPoint()
        {
            using (Frames frames = StartWaveDefense(2))
            {
                PlayerEntity player = Player(0);
                // A fresh game starts with the player alive, so the later needRespawn checks
                // measure only the kill below.
                Assert.False(player.needRespawn);
                player.Reset(new Vector3(0, 450, 800));
                FighterAI fighter = AddFighter(player.GetPosition() + player.Forward * 300);

                frames.RunSeconds(0.5, Keys.E);
                // Fighters start at 40 health (the untouched fighter in the explosion test keeps
                // 40), so 1 to 39 means the E burst hit without killing.
                Assert.InRange(fighter.Health, 1, 39);

                // 1000 damage is far beyond the player's 100 health, so this is a certain kill.
                player.TakeDamage(1000, fighter, false);
                Assert.True(player.needRespawn);
                // Respawn takes about two seconds: still pending at 1.9 s, done by 2.1 s.
                frames.RunSeconds(1.9);
                Assert.True(player.needRespawn);
                frames.RunSeconds(0.2);
                Assert.False(player.needRespawn);
                Level level = LevelOf(StateManager.instance.CurrentState);
                // The respawned player must have claimed a spawn point, marked inUse with itself
                // as occupant.
                Assert.Contains(level.spawnPoints, p => p.inUse && p.occupyingEntity == player);
            }
        }

        [Fact]
        public void KillsScoreForThePlayerOnly()
        {
            using (Frames frames = StartWaveDefense(1))
            {
                PlayerEntity player = Player(0);
                FighterAI fighter = AddFighter(new Vector3(0, 450, 0));
                // 100 damage kills the 40-health fighter and gives the named attacker one point.
                fighter.TakeDamage(100, player, false);
                Assert.Equal(1, player.Score);
                // Reset revives the same fighter; killed again with the last argument true, it
                // adds nothing, so Score stays at 1.
                fighter.Reset(new Vector3(0, 450, 0));
                fighter.TakeDamage(100, player, true);
                Assert.Equal(1, player.Score);
            }
        }

        [Fact]
        public void BulletsSpareTheirOwnSideAndHitOthers()
        {
            using (Frames frames = StartWaveDefense(2))
            {
                PlayerEntity shooter = Player(0);
                PlayerEntity teamMate = Player(1);
                shooter.Reset(new Vector3(0, 450, 800));
                // The team mate stands 200 units along the shooter's Forward, in the line of the E
                // shots.
                teamMate.Reset(shooter.GetPosition() + shooter.Forward * 200);

                frames.RunSeconds(0.4, Keys.E);
                // Both players start on the same side, and full health shows those shots pass
                // without harm.
                Assert.Equal(100, teamMate.Health);

                // Moving the team mate to Blue, a side the shooter is not on, makes the same burst
                // hurt.
                teamMate.EntitySide = Entity.Side.Blue;
                frames.RunSeconds(0.4, Keys.E);
                Assert.True(teamMate.Health < 100);

                float health = teamMate.Health;
                // Neutral is not treated as a shared side: two Neutral players still hurt each
                // other, measured against the health left by the last burst.
                shooter.EntitySide = Entity.Side.Neutral;
                teamMate.EntitySide = Entity.Side.Neutral;
                frames.RunSeconds(0.4, Keys.E);
                Assert.True(teamMate.Health < health);
            }
        }

        [Theory]
        [InlineData(BulletType.MGBullet, 1.0, 500)]
        [InlineData(BulletType.Rocket, 5.0, 5000)]
        [InlineData(BulletType.PollenBeam, 2.0, 5000)]
        [InlineData(BulletType.StickyGrenade, 5.0, 500)]
        [InlineData(BulletType.Shotgun, 0.5, 500)]
        public void EachTypeEndsOnItsLifetimeOrItsRange(BulletType type, double life, float range)
        {
            using (Frames frames = StartWaveDefense(1))
            {
                PlayerEntity player = Player(0);
                player.needRespawn = true;
                Bullet slow = new Bullet();
                Bullet fast = new Bullet();
                slow.Reset(type, 1.0f, new Vector3(0, 500, 0), Vector3.Down, Vector3.Zero, player, null, new(), false);
                // At speed 1 the slow bullet can only end by lifetime; at range * 4 the fast one
                // covers its range in a quarter second.
                fast.Reset(type, range * 4, new Vector3(0, 500, 0), Vector3.Down, Vector3.Zero, player, null, new(), false);

                // Seven steps of life / 8 leave the slow bullet short of its lifetime and the
                // eighth, 1 ms longer, takes it past; for MGBullet that is 0.875 s alive, then
                // 1.001 s and inactive.
                TimeSpan step = TimeSpan.FromSeconds(life / 8);
                for (int i = 0; i < 7; i++)
                {
                    slow.Update(new GameTime(TimeSpan.Zero, step), false);
                    Assert.True(slow.IsActive);
                }
                slow.Update(new GameTime(TimeSpan.Zero, step + TimeSpan.FromMilliseconds(1)), false);
                Assert.False(slow.IsActive);

                // For Rocket, speed 20000 carries the bullet 4800 units in 0.24 s, still inside
                // its 5000 range, and 200 more in 0.01 s reaches it.
                fast.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(0.24)), false);
                Assert.True(fast.IsActive);
                fast.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(0.01)), false);
                Assert.False(fast.IsActive);
            }
        }

        [Fact]
        public void ExplosionsHurtStrictlyInsideTheirRadiusAndNeverTheFirer()
        {
            using (Frames frames = StartWaveDefense(1))
            {
                Vector3 centre = new Vector3(0, 450, 0);
                PlayerEntity firer = Player(0);
                // The firer stands 50 units from the centre, well inside the blast, yet must keep
                // all 100 health.
                firer.Reset(centre + new Vector3(0, 0, 50));
                // 99.9 units is strictly inside the 100 radius, so this fighter drops from 40 to
                // 15.
                FighterAI inside = AddFighter(centre + new Vector3(99.9f, 0, 0));
                // Exactly 100 units away lies on the edge, which takes no damage, so this one
                // keeps 40.
                FighterAI onEdge = AddFighter(centre + new Vector3(0, 100, 0));

                Bullet rocket = new Bullet();
                rocket.Reset(BulletType.Rocket, 450, centre, Vector3.Forward, Vector3.Zero, firer, null, new(), false);
                // The asserts match 25 damage within a radius of 100 around centre.
                rocket.SpawnExplosion(centre, 25, 100, firer);

                Assert.Equal(15, inside.Health);
                Assert.Equal(40, onEdge.Health);
                Assert.Equal(100, firer.Health);
            }
        }

        [Fact]
        public void AGrenadeInsideALevelBoxExplodesOnce()
        {
            using (Frames frames = StartWaveDefense(1))
            {
                Level level = LevelOf(StateManager.instance.CurrentState);
                // This point is expected to lie inside one of the level's boxes, which the grenade
                // is given and then tested against.
                Vector3 inTrunk = new Vector3(0, 175, 0);
                FighterAI near = AddFighter(inTrunk + new Vector3(100, 0, 0));

                Bullet grenade = new Bullet();
                grenade.Reset(BulletType.StickyGrenade, 300, inTrunk, Vector3.Forward, Vector3.Zero, Player(0), null, level.levelBoxes, false);
                // One collision pass must end the grenade, and 15 of 40 left on the fighter
                // matches a single 25-point blast, not two.
                grenade.DoCollision(level.levelBoxes);

                Assert.False(grenade.IsActive);
                Assert.Equal(15, near.Health);
            }
        }

        [Fact]
        public void ABulletHitsThePlayerItCrossedThoughAnEnemyLiesAhead()
        {
            using (Frames frames = StartWaveDefense(1))
            {
                FighterAI firer = AddFighter(new Vector3(0, 500, -100));
                AddFighter(new Vector3(0, 500, 300));
                PlayerEntity crossed = Player(0);
                crossed.Reset(new Vector3(0, 500, 50));

                Bullet bullet = new Bullet();
                // At speed 1000 for 0.1 s the bullet travels 100 units, passing the player before
                // reaching the fighter farther out.
                bullet.Reset(BulletType.MGBullet, 1000, new Vector3(0, 500, 0), Vector3.Forward, Vector3.Zero, firer, null, new(), false);
                bullet.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(0.1)), false);
                bullet.DoCollision(new());

                // The player takes the hit, 5 damage out of 100, and the bullet stops there.
                Assert.Equal(95, crossed.Health);
                Assert.False(bullet.IsActive);
            }
        }

        [Fact]
        public void SpawnPointIsFreedOnceItsOccupantIsMoreThanFortyAway()
        {
            using (Frames frames = StartWaveDefense(1))
            {
                PlayerEntity player = Player(0);
                // Single also checks that exactly one spawn point holds the player at the start.
                SpawnPoint point = LevelOf(StateManager.instance.CurrentState).spawnPoints.Single(p => p.occupyingEntity == player);

                // A push of 40 leaves the player exactly 40 away, not more, so the point stays in
                // use; one more unit frees it and clears its occupant.
                player.DoCollision(40, Vector3.Up);
                frames.Run(1);
                Assert.True(point.inUse);

                player.DoCollision(1, Vector3.Up);
                frames.Run(1);
                Assert.False(point.inUse);
                Assert.Null(point.occupyingEntity);
            }
        }

        [Fact]
        public void OverlappingEnemiesArePushedApart()
        {
            using (Frames frames = StartWaveDefense(1))
            {
                FighterAI first = AddFighter(new Vector3(0, 450, 0));
                // Fighters 30 units apart overlap; a single frame must put at least 40 between
                // them.
                FighterAI second = AddFighter(new Vector3(30, 450, 0));
                frames.Run(1);
                Assert.True(Vector3.Distance(first.GetPosition(), second.GetPosition()) >= 40);
            }
        }
    }
}
