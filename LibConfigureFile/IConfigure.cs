/*
 * Readers inherit Load and Unload. Writers have no loader, so ConfigureWriter takes its file
 * through FilePath.
 */
namespace LibConfigureFile
{
    public interface IConfigureLoader
    {
        bool Load(string path);
        bool Unload();
    }

    public interface IConfigureReader : IConfigureLoader
    {
        string Read(string xpath);
    }

    public interface IConfigureWriter
    {
        bool Write(string xpath, string xmlvalue);
    }
}
