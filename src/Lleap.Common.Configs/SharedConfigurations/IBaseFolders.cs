/*
 * One string setting; through ConfigStore.Build it reads the DataFolder key.
 */
namespace Lleap.Common.Configs.SharedConfigurations
{
    public interface IBaseFolders
    {
        string DataFolder { get; }
    }
}
