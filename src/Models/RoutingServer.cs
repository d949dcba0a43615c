/*
 * One selectable game route: index, name, host and an added latency fixed at creation, plus a
 * measured ping and its state that the toolkit turns into observable properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DreamLauncher.Models
{
    public partial class RoutingServer(int index, string name, string host, int latency) : ObservableObject
    {
        public int Index { get; } = index;
        public string Name { get; } = name;
        public string Host { get; } = host;
        public int Latency { get; } = latency;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(LatencyBand))]
        private PingState _pingState;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(LatencyBand))]
        private int _ping;

        /// <summary>
        /// Each ping or state change also raises LatencyBand: in state Ok, 99 gives Good, 150 gives
        /// Ok and 200 gives Bad; any other state gives Measuring.
        /// </summary>
        public LatencyBand LatencyBand => PingState != PingState.Ok ? LatencyBand.Measuring
            : Ping < 100 ? LatencyBand.Good
            : Ping < 200 ? LatencyBand.Ok
            : LatencyBand.Bad;
    }
}
