/*
 * Connection states of an output channel, serialized to JSON by member name.
 */
using System.Text.Json.Serialization;

namespace PelveNor.App.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ChannelConnectionState
{
    Idle,
    Connected,
    Reconnecting,
    Error
}
