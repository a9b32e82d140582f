/*
 * Sets the default playback endpoint for a device ID through the IPolicyConfig COM interface, and
 * offers a check that the COM object can be created at all. Each method creates its own COM object
 * and releases it before returning. Failures come back as a false result with an error string
 * rather than as an exception.
 */
using System;
using System.Runtime.InteropServices;

namespace PelveNor.App.Audio;

public sealed partial class PolicyConfigClient
{
    /// <summary>
    /// Creates and releases the COM object once; any failure to create or cast it is reported
    /// through error.
    /// </summary>
    public bool CanInitialize(out string? error)
    {
        try
        {
            var config = (IPolicyConfig)new PolicyConfigComClass();
            if (Marshal.IsComObject(config))
            {
                Marshal.ReleaseComObject(config);
            }

            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    public bool TrySetDefaultPlaybackDevice(string deviceId, out string? error)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            error = "Device ID is empty.";
            return false;
        }

        // Declared outside the try so that finally can release it even when a SetDefaultEndpoint
        // call throws.
        IPolicyConfig? config = null;
        try
        {
            config = (IPolicyConfig)new PolicyConfigComClass();
            // Both roles are set even if the first call fails, and the Communications role is left
            // unchanged. Any nonzero HRESULT is reported in hex through error.
            var consoleResult = config.SetDefaultEndpoint(deviceId, ERole.Console);
            var multimediaResult = config.SetDefaultEndpoint(deviceId, ERole.Multimedia);

            if (consoleResult != 0 || multimediaResult != 0)
            {
                error = $"SetDefaultEndpoint failed (Console=0x{consoleResult:X8}, Multimedia=0x{multimediaResult:X8}).";
                return false;
            }

            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
        finally
        {
            if (config is not null && Marshal.IsComObject(config))
            {
                Marshal.ReleaseComObject(config);
            }
        }
    }

    /// <summary>
    /// These values are passed to native code by number, so the member order fixes them at 0, 1 and
    /// 2.
    /// </summary>
    public enum ERole
    {
        Console,
        Multimedia,
        Communications
    }

    /// <summary>
    /// Calls go through the vtable in declaration order, so every method must stay in its place
    /// even though only SetDefaultEndpoint is called. PreserveSig returns HRESULTs as int instead
    /// of throwing.
    /// </summary>
    [ComImport]
    [Guid("f8679f50-850a-41cf-9c72-430f290290c8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPolicyConfig
    {
        [PreserveSig] int GetMixFormat([MarshalAs(UnmanagedType.LPWStr)] string pszDeviceName, out nint ppFormat);
        [PreserveSig] int GetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string pszDeviceName, [MarshalAs(UnmanagedType.Bool)] bool bDefault, out nint ppFormat);
        [PreserveSig] int ResetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string pszDeviceName);
        [PreserveSig] int SetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string pszDeviceName, nint pEndpointFormat, nint pMixFormat);
        [PreserveSig] int GetProcessingPeriod([MarshalAs(UnmanagedType.LPWStr)] string pszDeviceName, [MarshalAs(UnmanagedType.Bool)] bool bDefault, out long pmftDefaultPeriod, out long pmftMinimumPeriod);
        [PreserveSig] int SetProcessingPeriod([MarshalAs(UnmanagedType.LPWStr)] string pszDeviceName, ref long pmftPeriod);
        [PreserveSig] int GetShareMode([MarshalAs(UnmanagedType.LPWStr)] string pszDeviceName, out nint pMode);
        [PreserveSig] int SetShareMode([MarshalAs(UnmanagedType.LPWStr)] string pszDeviceName, nint mode);
        [PreserveSig] int GetPropertyValue([MarshalAs(UnmanagedType.LPWStr)] string pszDeviceName, [MarshalAs(UnmanagedType.Bool)] bool bFxStore, nint key, nint pv);
        [PreserveSig] int SetPropertyValue([MarshalAs(UnmanagedType.LPWStr)] string pszDeviceName, [MarshalAs(UnmanagedType.Bool)] bool bFxStore, nint key, nint pv);
        [PreserveSig] int SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string wszDeviceId, ERole eRole);
        [PreserveSig] int SetEndpointVisibility([MarshalAs(UnmanagedType.LPWStr)] string wszDeviceId, [MarshalAs(UnmanagedType.Bool)] bool bVisible);
    }
}
