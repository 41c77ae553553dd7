/*
 * Sequence system for a step that waits on context. It holds several context sequences and plays
 * the first one whose context is correct. Each context sequence also contributes a runtime trigger
 * that tells the owner when the step could start.
 */
using System.Collections.Generic;
using Drasario.Serialization;

namespace Drasario.Game.OnBoarding
{
	public sealed class WaitedSequenceSystem : ISequenceSystem
	{
		// -----------------------------------------------
		[DtdSerializeField]
		private List<ContextSequence> _contextSequencesList = new List<ContextSequence>();

		public WaitedSequenceSystem()
		{ }

		/// <summary>
		/// Pre-fills the list with the given number of empty context sequences; a count of zero or
		/// less leaves it empty.
		/// </summary>
		public WaitedSequenceSystem(int contextSequencesListCount)
		{
			for (int i = 0; i < contextSequencesListCount; ++i)
			{
				_contextSequencesList.Add(new ContextSequence());
			}
		}

		// -----------------------------------------------
		public List<ISequence> ConstructSequenceList()
		{
			if (_contextSequencesList != null)
			{
				int contextSequencesCount = _contextSequencesList.Count;
				for (int i = 0; i < contextSequencesCount; ++i)
				{
					ContextSequence currentContextSequence = _contextSequencesList[i];
					// Instantaneous-only triggers are accepted here, when the sequences are
					// actually chosen, but rejected by IsContextCorrect below.
					if (currentContextSequence.IsContextCorrect(true))
					{
						return currentContextSequence.ConstructSequenceList();
					}
				}
			}

			// If nothing matches, the empty list makes RuntimeStep end the step at once.
			return new List<ISequence>();
		}

		public bool IsContextCorrect()
		{
			if (_contextSequencesList == null)
			{
				return false;
			}

			int contextSequencesCount = _contextSequencesList.Count;
			for (int i = 0; i < contextSequencesCount; ++i)
			{
				ContextSequence currentContextSequence = _contextSequencesList[i];
				if (currentContextSequence.IsContextCorrect(false))
				{
					return true;
				}
			}

			return false;
		}

		public List<IRuntimeContextTrigger> ConstructRuntimeContextTriggersList()
		{
			List<IRuntimeContextTrigger> runtimeContextTriggersList = new List<IRuntimeContextTrigger>();

			int contextSequencesCount = _contextSequencesList.Count;
			for (int i = 0; i < contextSequencesCount; ++i)
			{
				IRuntimeContextTrigger item = _contextSequencesList[i].ConstructRuntimeContextTrigger();
				// Context sequences without a trigger contribute nothing.
				if (item != null)
				{
					runtimeContextTriggersList.Add(item);
				}
			}

			return runtimeContextTriggersList;
		}
	}
}
