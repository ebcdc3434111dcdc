/*
 * Stores byte arrays under string names, which can be checked, read, written and deleted.
 */
namespace IxriNex.CommonBase
{
    public interface ILicenseStore
    {
        bool Exists(string name);
        byte[] Get(string name);
        void Set(string name, byte[] data);
        void Delete(string name);
    }
}
