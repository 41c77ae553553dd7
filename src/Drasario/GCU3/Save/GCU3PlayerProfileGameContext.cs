/*
 * Binds the player-profile game context to one player profile object that it creates in its
 * constructor. Its three save and login steps are coroutines, typed as IEnumerator, that the base
 * context can run.
 */
using System;
using System.Collections;
using Drasario.Core.Game;

namespace Drasario.GCU3.Save
{
    public class GCU3PlayerProfileGameContext : IPlayerProfileGameContext
    {
        /// <summary>
        /// Returns the profile made in the constructor, seen through the base profile interface.
        /// </summary>
        public override Core.Game.Player.IBasePlayerProfile PlayerProfile => _GCU3PlayerProfile;

        public GCU3PlayerProfileGameContext(IGameManager gameManager) : base(gameManager)
        {
            // Runs after the base constructor has taken the game manager, and gives each context
            // its own profile.
            _GCU3PlayerProfile = new GCU3PlayerProfile();
        }

        public override IEnumerator _PerformFirstSaveOperation()
        {
            throw new NotImplementedException();
        }

        public override IEnumerator _PerformLoginOnServerOperation()
        {
            throw new NotImplementedException();
        }

        public override IEnumerator _PerformMultiplayerLoginOnServerOperation(string authToken)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Set only in the constructor.
        /// </summary>
        private GCU3PlayerProfile _GCU3PlayerProfile;
    }
}
