namespace Drasario.Common
{
    /// <summary>
    /// Marks an interface or base class whose single project-specific implementation is found and
    /// created by ProxyActivator.
    /// </summary>
    public interface IProjectProxy
    {
    }
}
