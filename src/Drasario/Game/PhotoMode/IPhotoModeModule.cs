/*
 * Base class for photo mode modules: each module keeps the PhotoMode that built it and gets empty
 * Init and Dispose hooks that subclasses can override.
 */
using System;

namespace Drasario.Game.PhotoMode
{
    public abstract class IPhotoModeModule : IDisposable 
    {
        protected PhotoMode _photoMode;
        
        public IPhotoModeModule(PhotoMode photoMode)
        {
            _photoMode = photoMode;
        }

        public virtual void Init() { }
        
        public virtual void Dispose() { }
    }
}
