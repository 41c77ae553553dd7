/*
 * Counts received items against a target count that can be lowered, reporting completion and the
 * fraction received.
 */
namespace Drasario.Core.FileSystem
{
	public class FileCounter
	{
		#region Variables

		private int _wanted;
		private int _received;

		#endregion

		#region Accessors

		public int Wanted
		{
			get { return _wanted; }
		}

		public int Received
		{
			get { return _received; }
		}

		#endregion

		#region Methods

		public FileCounter(int wanted, int received)
		{
			_wanted = wanted;
			_received = received;
		}

		public void Increment()
		{
			++_received;
		}

		public void DecrementWanted()
		{
			--_wanted;
		}

		public bool IsDone()
		{
			// The >= test means lowering the target below the received count still reports done;
			// for example wanted 3 and received 2 becomes done after one DecrementWanted.
			return (_received >= _wanted);
		}

		public float Ratio()
		{
			return (float)_received / (float)_wanted;
		}

		#endregion
	}
}
