/*
 * A named table from whole-number keys to values. Compute truncates t to an int and returns the
 * stored value for that key, or the supplied base when the key is missing. The copy constructor
 * duplicates the table, so later edits to either object stay separate.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Serialization;

namespace Purchase
{
    [System.Serializable]
    public class SeasonalModifier
    {
        /// <summary>
        /// Returns a new instance on every read, so callers can rename or fill it without touching
        /// other users.
        /// </summary>
        public static SeasonalModifier Default
        {
            get { return new SeasonalModifier("Default"); }
        }
        public string Name { get { return _name; } set { _name = value; } }
        
        [DtdSerializeField, UnityEngine.HideInInspector]
        private string _name = "";

        [DtdSerializeField, UnityEngine.HideInInspector]
        private Dictionary<int, float> _seasonalToValues = new Dictionary<int, float>();

        public SeasonalModifier(string name)
        {
            _name = name;
        }

        public SeasonalModifier()
        {

        }

        public SeasonalModifier(SeasonalModifier other)
        {
            _name = other._name;
            _seasonalToValues = new Dictionary<int, float>(other._seasonalToValues);
        }

        public float Compute(float t, float baseUnitCost)
        {
            
            // The int cast truncates toward zero: 2.9 reads key 2 and -0.5 reads key 0.
            var floor = (int) t;
            if (_seasonalToValues.ContainsKey(floor))
            {
                return _seasonalToValues[floor];
            }
            
            return baseUnitCost;
        }
        
        public override bool Equals(object obj)
        {

            if (obj == null || this.GetType() != obj.GetType())
            {
                return false;
            }

            // Equality needs the same name and a table that DtdEquals reports as equal.
            var other = obj as SeasonalModifier;
            if (_name != other._name || 
                !_seasonalToValues.DtdEquals(other._seasonalToValues))
            {
                return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return $"Seasonal[{_name}]";
        }
    }
}
