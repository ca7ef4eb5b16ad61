/*
 * Marks whether a transmission is to be followed by a response.
 */
namespace priveRia.Communication
{
    public enum TransmitType
    {
        ResponseNecessary,
        ResponseNotNecessary
    }
}
