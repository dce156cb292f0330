/*
 * Base for game screens: each state gets its own ContentManager rooted at Content, and derived
 * states override the empty Update and Draw.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace ABB
{
    class State
    {
        protected ContentManager contentManager;

        public State()
        {

        }

        public virtual void Initialise(IServiceProvider serv)
        {
            contentManager = new ContentManager(serv);
            contentManager.RootDirectory = "Content";
        }

        /// <summary>
        /// Initialise must have run first, since contentManager is created only there.
        /// </summary>
        public virtual void UnloadState()
        {
            contentManager.Unload();
        }

        public virtual void Update(GameTime gameTime)
        {

        }

        public virtual void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {

        }
    }
}
