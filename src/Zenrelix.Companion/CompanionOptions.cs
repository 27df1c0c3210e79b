/*
 * Holds the port and interface binding that CompanionServer.StartAsync uses when it starts
 * listening.
 */
namespace Zenrelix.Companion;

public sealed class CompanionOptions
{
    public int Port { get; init; } = 8080;
    public bool BindAll { get; init; } = true;   // false = solo loopback
}
