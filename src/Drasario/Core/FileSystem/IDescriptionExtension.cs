namespace Drasario.Core.FileSystem
{
    /// <summary>
    /// Extra data a project adds to a description without changing its class; a description holds
    /// its extensions in a DescriptionExtensionsList and finds one with GetExtension.
    /// </summary>
    public interface IDescriptionExtension
    {
    }

    /// <summary>
    /// An extension meant for descriptions of one kind.
    /// </summary>
    public interface IDescriptionExtension<t_description> : IDescriptionExtension
        where t_description : IDescription
    {
    }
}
