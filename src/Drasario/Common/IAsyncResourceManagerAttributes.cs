/*
 * Attribute classes that only store the values passed to their constructors: a color, a tooltip, a
 * numeric range, a method label or a method name. Code that reads them through reflection decides
 * what they mean. The marker attributes carry no data.
 */
using System;
using UnityEngine;

namespace Drasario.Common
{
    public class FieldColor : Attribute
    {
        /// <summary>
        /// Preset colors, with components in Unity's 0 to 1 range.
        /// </summary>
        public static readonly Color Red = new Color(0.8f, 0.5f, 0.5f);
        public static readonly Color Green = new Color(0.6f, 0.8f, 0.4f);
        public static readonly Color Blue = new Color(0.4f, 0.6f, 0.8f);
        public static readonly Color Purple = new Color(0.8f, 0f, 0.5f);

        public Color color;

        public FieldColor(Color color)
        {
            this.color = color;
        }

        public FieldColor(float r, float g, float b)
        {
            color = new Color(r, g, b);
        }
    }

    public class FieldTooltip : Attribute
    {
        public readonly string tooltip;

        public FieldTooltip(string tooltip)
        {
            this.tooltip = tooltip;
        }
    }

    public class FieldRangeAttribute : Attribute
    {
        public readonly float fmax;

        public readonly float fmin;
        public readonly int imax;
        public readonly int imin;

        /// <summary>
        /// Each constructor fills only its own pair and leaves the other at zero. (0, 10) binds to
        /// the int overload and sets imin 0 and imax 10, while (0f, 10f) sets only fmin and fmax.
        /// </summary>
        public FieldRangeAttribute(float min, float max)
        {
            fmin = min;
            fmax = max;
        }

        public FieldRangeAttribute(int min, int max)
        {
            imin = min;
            imax = max;
        }
    }

    public class ShowInDebug : Attribute
    {

    }

    public class ListShowRemoveButton : Attribute
    {

    }

    public class ListHideResize : Attribute
    {

    }

    public class ShowMethod : Attribute
    {
        public readonly bool UndoRecord;
        /// <summary>
        /// The empty default makes HasName false after the parameterless or bool constructor.
        /// </summary>
        public readonly string Name = "";

        public ShowMethod() { }

        public ShowMethod(bool undoRecord) : this()
        {
            this.UndoRecord = undoRecord;
        }

        public ShowMethod(string name) : this()
        {
            this.Name = name;
        }

        public bool HasName()
        {
            return Name.Length > 0;
        }
    }

    public class ComboBox : Attribute
    {
        /// <summary>
        /// Holds a method name as text only; nothing here checks that such a method exists.
        /// </summary>
        private readonly string _comboBoxMethod;
        public string ComboBoxMethod
        {
            get { return _comboBoxMethod; }
        }

        public ComboBox(string comboBoxMethod)
        {
            _comboBoxMethod = comboBoxMethod;
        }
    }
}
