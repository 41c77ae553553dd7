/*
 * Deletable controller that adds and removes preventer objects against an input controller and
 * updates with it.
 */
using Drasario.Common;
using Drasario.Common.Inputs;

namespace Drasario.Core.Inputs
{
	public interface IActionController : IDeletable
	{
		void AddPreventer(object preventer, IInputController inputController);
		void RemovePreventer(object preventer, IInputController inputController);
		void Update(IInputController inputController);
	}
}
