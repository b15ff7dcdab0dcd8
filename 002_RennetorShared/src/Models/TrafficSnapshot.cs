/*
 * One timed sample of active sessions and connected clients.
 */
namespace Rennetor.Shared.Models;

public class TrafficSnapshot
{
	public int Id { get; set; }
	public DateTime SnapshotTime { get; set; }
	public int ActiveSessions { get; set; }
	public int ConnectedClients { get; set; }
}
