namespace priveRia.Model
{
    /// <summary>
    /// One unit to flash. Address is 1-based; FlashingStatus is "Orange" while it is flashed, then
    /// "Green" or "Red".
    /// </summary>
    public class MuxDevice
    {
        public int Address { get; set; }
        public uint RequestId { get; set; }
        public uint ResponseId { get; set; }
        public string FlashingStatus { get; set; } = "";
        public int SuccessCounter { get; set; }
        public int FailCounter { get; set; }
        public bool IsReady { get; set; }
    }
}
