/*
 * Debug menu page that holds no widgets: every Add method returns null, HasWidget returns false
 * and the name is empty. Show, Hide, Init and every Remove method do nothing.
 */
using Drasario.Common;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.CoreUI.Debugging
{
	public class DebugMenuPage : MonoBehaviour, IDebugMenuPage
	{
		public string Name => string.Empty;

		/// <summary>
		/// Returns null, so callers must check the result before using the widget.
		/// </summary>
		public IDebugMenuButton AddButton(string label, Action onClick)
		{
			return null;
		}

		public IDebugMenuVariable AddVariable(string label, object variable, ObjectRefreshDelegate refreshData = null)
		{
			return null;
		}

		public IDebugMenuInputField AddInputField(string label, Action<string> onValueChanged)
		{
			return null;
		}

		public IDebugMenuDropDown AddDropDown(string label, List<string> values)
		{
			return null;
		}

		public IDebugMenuToggle AddToggle(string label)
		{
			return null;
		}

		public IDebugMenuLog AddLog(string label)
		{
			return null;
		}

		/// <summary>
		/// Returning 0 makes every page compare equal, so sorting by this comparison does not tell
		/// pages apart.
		/// </summary>
		public int CompareTo(IDebugMenuPage other)
		{
			return 0;
		}

		public bool HasWidget(string label)
		{
			return false;
		}

		public void Show()
		{

		}

		public void Hide()
		{

		}

		/// <summary>
		/// Ignores both the name and the widget collection, so Name stays empty afterward.
		/// </summary>
		public void Init(string name, DebugMenuWidgetsCollection widgets)
		{

		}

		public void RemoveButton(IDebugMenuButton button)
		{
		}


		public void RemoveVariable(IDebugMenuVariable variable)
		{
		}

		public void RemoveInputField(IDebugMenuInputField inputField)
		{
		}

		public void RemoveDropDown(IDebugMenuDropDown dropDown)
		{
		}

		public void RemoveWidget(string label)
		{
		}

		public void RemoveToggle(IDebugMenuToggle toggle)
		{
		}

		public void RemoveLog(IDebugMenuLog log)
		{
		}
	}
}
