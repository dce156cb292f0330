using System.Collections.Generic;
using Microsoft.Xna.Framework.GamerServices;
using Side = ABB.Entity.Side;

namespace ABB
{
    /// <summary>
    /// What the results screen shows; winningSide stays null in modes without teams.
    /// </summary>
    class PostGameData
    {
        public string gameMode;
        public List<Gamer> gamerList = new List<Gamer>();
        public Side? winningSide;
        public int redScore;
        public int blueScore;
    }
}
