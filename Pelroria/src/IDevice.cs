/*
 * Contract for a device whose configuration can be read and then written back.
 */
namespace Pelroria
{
    public interface IDevice
    {
        void GetConfiguration();
        void SetConfiguration();
    }
}
