/*
 * Marks whether a read value is good, bad, or uncertain.
 */
namespace PlcMiddleware.Core.Enums
{
    public enum Quality
    {
        Good,
        Bad,
        Uncertain
    }
}
