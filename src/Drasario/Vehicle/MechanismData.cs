/*
 * Declares the post-deserialize, removal and native-curve hooks every mechanism data implements.
 */
using Drasario.Serialization;

namespace Drasario.Vehicle
{
	public abstract class MechanismData : IData
	{
		public abstract void OnPostDeserialize();
		public abstract void OnPreRemove();
		public abstract void CreateNativeCurves();
	}
}
