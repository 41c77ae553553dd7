/*
 * Debug menu with no pages: GetPage returns one shared empty page for any name. Every query, show
 * and removal returns false. Navigation and toggling do nothing, and Awake destroys every child
 * already under the object.
 */
using UnityEngine;
using Drasario.Common;
using UnityEngine.Events;
using Drasario.Core.UI;
using Drasario.CoreUI.DragAndDrop;

namespace Drasario.CoreUI.Debugging
{
	public class DebugMenu : IDebugMenu
	{
		private DebugMenuPage _blankPage = new DebugMenuPage();

		public override IDebugMenuPage GetPage(string pageName)
		{
			return _blankPage;
		}

		public override bool IsCurrentPage(IDebugMenuPage page)
		{
			return false;
		}

		public override bool RemovePage(string pageName)
		{
			return false;
		}

		public override bool RemovePage(IDebugMenuPage page)
		{
			return false;
		}

		public override bool ShowPage(string pageName)
		{
			return false;
		}
		public override void ShowNextPage()
		{
		}

		public override void ShowPreviousPage()
		{
		}

		public override void ToggleMenu()
		{
		}

		protected override void Awake()
		{
			base.Awake();

			// Remove all children to remove the prefab's content
			Transform myTransform = transform;
			// The count is read once, and Destroy is deferred to the end of the frame, so index i
			// still names the same child on every pass.
			var childCount = myTransform.childCount;
			for (var i = 0; i < childCount; i++)
			{
				Destroy(myTransform.GetChild(i).gameObject);
			}
		}
	}
}
