/*
 * Declares six named operation kinds, beginning with None, and nothing else.
 */
namespace EldaTix.Core.Expression
{
    public enum OperationType
    {
        None,
        Monadic,
        Dyadic,
        Function,
        Value,
        Number
    }
}
