/*
 * Component that is initialized with a RacerView.
 */
using Drasario.Racing.Racer;

namespace Drasario.Racing.Race.UI
{
    public interface IRacerViewComponent
    {
        void Initialize(RacerView racerView);
    }
}
