namespace IxriNex.Controllers
{
    /// <summary>
    /// Phases of the shutdown sequence, in the order they are run.
    /// </summary>
    public enum ShutdownPhase
    {
        /// <summary>
        /// Each phase runs after the one before it; reordering the members would change the meaning
        /// of a comparison by order.
        /// </summary>
        Idle,
        SuppressingEvents,
        ExplicitPluginSafety,
        UnwiringBridgeEvents,
        StoppingDiscoveryBroadcasts,
        StoppingRadioClientPings,
        StoppingVitaMeter,
        StoppingRadioDiscoveryListener,
        DisconnectingRadioClients,
        DisconnectingPlugins,
        WaitingForClientDisconnect,
        DestroyingObjects,
        Complete
    }
}
