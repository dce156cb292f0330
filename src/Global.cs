/*
 * Holds the objects and settings every state reads through one static instance, which
 * ABBGame.Start replaces so that all of it starts afresh; round settings default to five minutes
 * and five points.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;

namespace ABB
{
    /// <summary>
    /// Settings and objects shared by every state.
    /// </summary>
    class Global
    {
        public static Global instance;

        public GraphicsDevice graphicsDevice;
        public Viewport defaultViewport;
        public Random random = new Random();
        public List<FighterAI> enemyEntities = new List<FighterAI>();
        public int noOfLocalPlayers;
        public PlayerIndex MenuUser = PlayerIndex.One;
        public PostGameData postGameData;
        public RoundTimeLimits RoundTimeLimit = RoundTimeLimits.FiveMins;
        public int RoundScoreLimit = 5;

        public Global(GraphicsDevice graphicsDevice, int noOfLocalPlayers)
        {
            this.graphicsDevice = graphicsDevice;
            // Captured once here; DrawFrame puts the device back on this viewport at the start of
            // every frame.
            this.defaultViewport = graphicsDevice.Viewport;
            this.noOfLocalPlayers = noOfLocalPlayers;
        }

        public bool IsInTrialMode
        {
            get { return Guide.IsTrialMode; }
        }

        public void PurchaseGame()
        {
            // Opens the marketplace for the player at the menu, pad one by default.
            Guide.ShowMarketplace(MenuUser);
        }
    }
}
