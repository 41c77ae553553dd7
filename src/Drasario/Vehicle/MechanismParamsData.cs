/*
 * Empty abstract base that marks mechanism params data as IParamsData.
 */
namespace Drasario.Vehicle
{
	public abstract class MechanismParamsData : IParamsData { }
}
