namespace Drasario.Common
{
	/// <summary>
	/// Interface that allows to define if the object can be reset and how
	/// </summary>
	public interface IResetable
    {
        /// <summary>
        /// Takes no arguments and returns nothing; implementations define what a reset restores.
        /// </summary>
        void Reset();
    }
}
