/*
 * Holds a racer's horn UID; Clone copies it into a new instance, and Delete frees nothing.
 */
namespace Drasario.Racing.Racer
{
	public class RacerCustomisationData : IRacerCustomisationData
	{
		public int HornUID { get { return _hornUID; } }
		
		private int _hornUID = -1;

		public RacerCustomisationData(int hornUID)
		{
			_hornUID = hornUID;
		}
		
		public RacerCustomisationData Clone()
		{
			return new RacerCustomisationData(HornUID);
		}

		public override void Delete()
		{
			
		}
	}
}
