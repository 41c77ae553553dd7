namespace Drasario.GCU3.UI
{
	/// <summary>
	/// Interface for GameObjects.
	/// Used to generically initialize a gameObject with the specified parameter.
	/// </summary>
	/// <typeparam name="T_InitializationData"> The data passed as the parameter for the
	/// IInitializableGameObject / may be either a concrete type, or an interface</typeparam>
	public interface IInitializableGameObject<T_InitializationData>
	{
		/// <summary>
		/// Initialize the main data elements that will be used in the UI.
		/// </summary>
		/// <param name="data"></param>
		void Initialize(in T_InitializationData data);
	}
}
