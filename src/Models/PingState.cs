/*
 * Status of a latency probe and the band that rates its result.
 */
namespace DreamLauncher.Models
{
    public enum PingState
    {
        Measuring,
        Ok,
        Unreachable
    }

    public enum LatencyBand
    {
        Measuring,
        Good,
        Ok,
        Bad
    }
}
