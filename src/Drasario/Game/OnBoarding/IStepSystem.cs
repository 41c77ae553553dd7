/*
 * Versioned definition of a container's step layout, which builds the container's runtime step
 * system and its default save data.
 */
using Drasario.Common;
using Drasario.Serialization;

namespace Drasario.Game.OnBoarding
{
	public abstract class IStepSystem : IEditorTitle
	{
		// -----------------------------------------------
		[DtdSerializeField]
		private int _version = 1;

		[DtdSerializeField]
		private bool _allowOnGoingAgainIfNewContent = false;

		public int Version => _version;

		public bool AllowOnGoingAgainIfNewContent => _allowOnGoingAgainIfNewContent;

		// -----------------------------------------------
		public string GetTitle()
		{
			// For example, a _version of 2 gives "Version 2".
			return string.Format("Version {0}", _version);
		}

		public abstract IRuntimeStepSystem ConstructRuntime(OnBoardingContainer container, OnBoardingContainerSaveData containerSaveData);

		public abstract IStepSystemSaveData CreateDefaultStepSystemSaveData();
	}
}
