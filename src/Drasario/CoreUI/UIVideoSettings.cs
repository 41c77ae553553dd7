/*
 * Mutable pair of mute and loop flags that UIVideoPlayer applies as no audio output and
 * VideoPlayer looping when it prepares a video.
 */
namespace Drasario.CoreUI
{
    public class UIVideoSettings
    {
        private bool _mute;
        private bool _loop;

        public bool Mute { get { return _mute; } set { _mute = value; } }
        public bool Loop { get { return _loop; } set { _loop = value; } }

        public UIVideoSettings(bool mute, bool loop)
        {
            _mute = mute;
            _loop = loop;
        }

        /// <summary>
        /// Example: mute true and loop false print "UIVideoSettings: mute = True, loop = False".
        /// </summary>
        public override string ToString()
        {
            return $"UIVideoSettings: mute = {_mute}, loop = {_loop}";
        }
    }
}
