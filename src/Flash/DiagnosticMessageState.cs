/*
 * Outcome state of a reported step: neutral, positive or negative.
 */
namespace priveRia.Flash
{
    public enum DiagnosticMessageState
    {
        Neutral,
        Positive,
        Negative
    }
}
