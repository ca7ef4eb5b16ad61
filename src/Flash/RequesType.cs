namespace priveRia.Flash
{
    /// <summary>
    /// Service and sub-function of a pending request, as TransportProtocol.GetRequestType reads
    /// them: "022701" gives 0x2701.
    /// </summary>
    public enum RequesType
    {
        None,
        ReadSeed = 0x2701
    }
}
