using System;

namespace ABB
{
    static class Program
    {
        /// <summary>
        /// Starts the game. --players N (1 to 4, default 1) signs in that many local players.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            int players = 1;
            int index = Array.IndexOf(args, "--players");
            if (index >= 0 && index + 1 < args.Length)
            {
                players = int.Parse(args[index + 1]);
            }

            using (ABBGame game = new ABBGame(players))
            {
                game.Run();
            }
        }
    }
}
