/*
 * Immutable value pairing a playback endpoint's id, display name and kind.
 */
using PelveNor.App.Models;

namespace PelveNor.App.Audio;

public sealed record AudioDeviceInfo(string Id, string Name, DeviceKind Kind);
