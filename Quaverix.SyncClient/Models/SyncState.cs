/*
 * Names the states the sync client can be in.
 */
namespace Quaverix.SyncClient.Models;

public enum SyncState { Disabled, Starting, Seeding, Idle, Heartbeating, Pushing, Pulling, Disconnected, Stopped }
