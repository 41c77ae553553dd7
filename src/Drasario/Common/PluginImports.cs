namespace Drasario.Common
{
    /// <summary>
    /// Class containing all XR-Plugin related imports
    /// </summary>
    public static class PluginImports
    {
        /// <summary>
        /// DLL name as combines all our plugins in UnityFramework for iOS
        /// </summary>
        public const string DLLName = "__Internal";
    }
}
