/*
 * Abstract base for onboarding save data that tracks a dirty flag: subclasses call SetDirty when
 * their state changes, and callers read IsDirty and then ClearDirty. Delete does nothing here and
 * Reset only clears the flag.
 */
using Drasario.Common;
using Drasario.Game.Save;
using Drasario.Serialization;

namespace Drasario.Game.OnBoarding
{
    public abstract class IOnBoardingBaseSaveData : IDeletable, ISaveData, ISerializable
    {
        private bool _isDirty;

        public abstract void Serialize(ISerializer serializer, byte parentDataVersion = 0);

        protected void SetDirty()
        {
            _isDirty = true;
        }

        //ISaveData
        public virtual bool IsDirty()
        {
            return _isDirty;
        }

        public void ClearDirty()
        {
            _isDirty = false;
        }

        public virtual void Delete()
        {
        }

        public virtual void Reset()
        {
            _isDirty = false;
        }
    }
}
