/*
 * Loads and saves an ApplicationConfiguration at a given file path.
 */
namespace RenviRio.Parameters
{
    public interface IConfigLoader
    {
        ApplicationConfiguration LoadApplicationConfig(string path);
        void SaveApplicationConfig(ApplicationConfiguration config, string path);
    }
}
