// Stand-in for XNA's Microsoft.Xna.Framework.GamerServices (Xbox LIVE sign-in, the Guide and the
// marketplace), which MonoGame does not have. Sign-in is local and instant, the trial is never
// bought here, and a message box is written to the console.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;

namespace Microsoft.Xna.Framework.GamerServices
{
    public class Gamer
    {
        static readonly SignedInGamerCollection signedInGamers = new SignedInGamerCollection();

        public static SignedInGamerCollection SignedInGamers
        {
            get { return signedInGamers; }
        }

        public string Gamertag { get; protected set; }

        public object Tag { get; set; }
    }

    public class SignedInGamer : Gamer
    {
        internal SignedInGamer(PlayerIndex playerIndex, string gamertag)
        {
            PlayerIndex = playerIndex;
            Gamertag = gamertag;
        }

        public PlayerIndex PlayerIndex { get; private set; }
    }

    public class SignedInGamerCollection : IEnumerable<SignedInGamer>
    {
        readonly List<SignedInGamer> gamers = new List<SignedInGamer>();

        public int Count
        {
            get { return gamers.Count; }
        }

        public SignedInGamer this[int index]
        {
            get { return gamers[index]; }
        }

        /// <summary>Null when no gamer is signed in on that controller.</summary>
        public SignedInGamer this[PlayerIndex playerIndex]
        {
            get { return gamers.Find(g => g.PlayerIndex == playerIndex); }
        }

        internal void SignIn(int count)
        {
            gamers.Clear();
            for (int i = 0; i < count; i++)
            {
                gamers.Add(new SignedInGamer((PlayerIndex)i, "Player" + (i + 1) + "-" + Environment.ProcessId % 10000));
            }
        }

        public IEnumerator<SignedInGamer> GetEnumerator()
        {
            return gamers.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public enum MessageBoxIcon
    {
        None,
        Error,
        Warning,
        Alert
    }

    public static class Guide
    {
        static bool simulateTrialMode = true;

        /// <summary>No overlay is ever drawn by this stand-in.</summary>
        public static bool IsVisible
        {
            get { return false; }
        }

        /// <summary>The game is never bought here, so this stays true unless a test's own call
        /// sets SimulateTrialMode to false.</summary>
        public static bool IsTrialMode
        {
            get { return simulateTrialMode; }
        }

        public static bool SimulateTrialMode
        {
            get { return simulateTrialMode; }
            set { simulateTrialMode = value; }
        }

        /// <summary>Signs in paneCount local gamers, on PlayerIndex One upward.</summary>
        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
            Gamer.SignedInGamers.SignIn(Math.Clamp(paneCount, 1, 4));
        }

        /// <summary>There is no marketplace here: the purchase never completes.</summary>
        public static void ShowMarketplace(PlayerIndex player)
        {
            Console.WriteLine("Marketplace: not available here, the game stays in trial mode.");
        }

        public static IAsyncResult BeginShowMessageBox(PlayerIndex player, string title, string text,
            IEnumerable<string> buttons, int focusButton, MessageBoxIcon icon, AsyncCallback callback, object state)
        {
            Console.WriteLine(title + ": " + text);
            return Task.CompletedTask;
        }
    }
}
