namespace priveRia.Communication
{
    /// <summary>
    /// The CAN adapter to use: one value per driver, NONE until one is chosen.
    /// </summary>
    public enum CanDevice
    {
        NONE,
        PCAN,
        TALRETOR,
        TALRETOR_STRING
    }
}
