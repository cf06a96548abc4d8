/*
 * Declares a cache of string values keyed by strings, with put, get and delete.
 */
namespace SolsaVia.Cache
{
    public interface ICacheService
    {
        void Put(string key, string value);

        string Get(string key);

        void Delete(string key);
    }
}
