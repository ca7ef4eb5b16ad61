/*
 * Names the ISO-TP frame kinds used here: first, consecutive and single.
 */
namespace WCU_Flash.Flash
{
    public enum IsoTpFrameType
    {
        FirstFrame,
        ConsecutiveFrame,
        SingleFrame
    }
}
