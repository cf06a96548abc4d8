/*
 * Abstract base for the string cache contract that leaves Get, Put and Delete to subclasses.
 */
namespace SolsaVia.Cache
{
    public abstract class CacheService : ICacheService
    {
        public abstract string Get(string key);

        public abstract void Put(string key, string value);

        public abstract void Delete(string key);
    }
}
