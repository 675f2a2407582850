/*
 * Declares a way to map a config string to a connection string.
 */
namespace Peach.Entity.Framework.Core
{
    public interface IDBContextConnectionString
    {
        string GetConnectionString(string config);
    }
}
