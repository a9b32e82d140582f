/*
 * Sync transport and sync role enums, both serialized to JSON by member name rather than number.
 */
using System.Text.Json.Serialization;

namespace PelveNor.App.Sync;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SyncTransportMode
{
    Wifi,
    Bluetooth
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SyncRole
{
    Idle,
    Host,
    Guest
}
