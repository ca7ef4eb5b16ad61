/*
 * Tells a standard CAN identifier from an extended one.
 */
namespace priveRia.Communication
{
    public enum CanIDType
    {
        STANDARD,
        EXTENDED
    }
}
