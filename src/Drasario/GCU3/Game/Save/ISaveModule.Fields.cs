namespace Drasario.GCU3.Game.Save
{
    using Drasario.GCU3.Save;

    /// <summary>
    /// State of <see cref="ISaveModule{t_settings}"/>: each module writes one binary file, named
    /// after the name it gives plus the binary extension, through its own serializer.
    /// </summary>
    public abstract partial class ISaveModule<t_settings>
    {
        protected const string BINARY_EXTENSION = ".bin";

        protected string _saveFileName;
        protected SaveDataSerializerBinary _serializer;
    }
}
