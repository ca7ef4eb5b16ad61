/*
 * Frame kind of a TALRETOR message: standard or extended identifier.
 */
namespace priveRia.HardwareDriver
{
    public enum TALRETORMessageType
    {
        TALRETOR_MESSAGE_STANDARD,
        TALRETOR_MESSAGE_EXTENDED
    }
}
