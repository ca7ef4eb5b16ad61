namespace priveRia.Flash
{
    /// <summary>
    /// ISO-TP frame kind, read from the upper nibble of the first data byte.
    /// </summary>
    public enum MessageType
    {
        Single = 0,
        First = 1,
        Consecutive = 2,
        Flow = 3
    }
}
