/*
 * JSON shapes for a server-status reply, in which the player counts sit inside a top-level
 * "response" object.
 */
using System.Text.Json.Serialization;

public class GameMonitoringWrap
{
    [JsonPropertyName("response")]
    public ServerMonitoringData Response { get; set; }
}

public class ServerMonitoringData
{
    [JsonPropertyName("numplayers")]
    public int numplayers { get; set; }

    [JsonPropertyName("maxplayers")]
    public int maxplayers { get; set; }
}
