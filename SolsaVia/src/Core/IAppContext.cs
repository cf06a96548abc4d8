/*
 * Read-only identity of the running app: name, platform, unique id and version.
 */
namespace SolsaVia.Core
{
    public interface IAppContext
    {
        string Name { get; }

        string Platform { get; }

        string UniqueId { get; }

        string Version { get; }
    }
}
