using System.Runtime.InteropServices;

namespace PelveNor.App.Audio;

public sealed partial class PolicyConfigClient
{
    /// <summary>
    /// Windows' undocumented policy config class. Where COM is absent, creating it throws, and
    /// the callers report that as their error.
    /// </summary>
    [ComImport]
    [Guid("870af99c-171d-4f9e-af0d-e63df40c2bc9")]
    private class PolicyConfigComClass
    {
    }
}
