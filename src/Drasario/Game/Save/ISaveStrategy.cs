using System.Threading.Tasks;

namespace Drasario.Game.Save
{
    /// <summary>
    /// Contract used through SaveStrategy.Instance. SaveStrategy&lt;T&gt; implements it: it
    /// initialises modules, starts, loads modules, gives typed access to modules and exposes its
    /// State.
    /// </summary>
    public interface ISaveStrategy
    {
        SaveStrategy.State CurrentState { get; }

        bool AutoLoad { get; }

        Task<bool> TryInit();
        Task<bool> TryStart();
        Task<bool> LoadModules();
        ISaveModule[] GetAllModules();
        TModule GetModule<TModule>() where TModule : ISaveModule;
        string FormatLocalPath(string rawFilePath);
    }
}
