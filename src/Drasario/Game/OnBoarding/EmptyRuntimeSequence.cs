/*
 * Runtime sequence that raises Finished as soon as it is started, with no actions.
 */
namespace Drasario.Game.OnBoarding
{
	public class EmptyRuntimeSequence : IGenericRuntimeSequence<EmptySequence>
	{
		public EmptyRuntimeSequence(EmptySequence sequenceEmpty) : base(sequenceEmpty)
		{
		}

		public override void Start()
		{
			SendFinishEvent();
		}
	}
}
