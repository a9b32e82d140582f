using System.Security.Cryptography;
using System.Text;

namespace PelveNor.App.Services;

public static class DeviceAliasGenerator
{
    /// <summary>
    /// The name comes from a hash of the id, not string.GetHashCode, which differs per process,
    /// so the same id gives the same name after a restart.
    /// </summary>
    public static string Generate(string deviceId) =>
        "PelveNor-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(deviceId)))[..4];
}
