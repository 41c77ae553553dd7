/*
 * Holds three display strings for a racer: nickname, country code and a UI color name. All start
 * as String.Empty, and the setters store whatever they receive, null included. The lifecycle and
 * module hooks are empty, so the module only carries data.
 */
using Drasario.Game.Actor;
using System;

namespace Drasario.Racing.Actor.VehicleActor
{
    public class VehicleActorUIDataModule : IActorModule
    {
        /// <summary>
        /// Initialized to String.Empty rather than null, so readers get a non-null string until a
        /// setter assigns null.
        /// </summary>
        private string _nickname = String.Empty;
        private string _countryCode = String.Empty;
        private string _colorNameUI = String.Empty;

        public string Nickname
        {
            get => _nickname;
            set
            {
                _nickname = value;
            }
        }

        public string CountryCode
        {
            get => _countryCode;
            set
            {
                _countryCode = value;
            }
        }

        public string ColorNameUI
        {
            get => _colorNameUI;
            set
            {
                _colorNameUI = value;
            }
        }

        public void Delete()
        {
        }

        public void Deactivate()
        {
        }

        public void Activate()
        {
        }

        public virtual void OnModuleAdded(IActorModule addedModule)
        {
        }

        public virtual void OnModuleRemoved(IActorModule removedModule)
        {
        }

        public virtual void OnModuleAttached()
        {
        }

        public virtual void OnModuleDetached()
        {
        }
    }
}
