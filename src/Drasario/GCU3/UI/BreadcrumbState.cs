/*
 * Three breadcrumb step states: Incoming, Current and Validated.
 */
namespace Drasario.GCU3.UI
{
    public enum BreadcrumbState
    {
        Incoming,
        Current,
        Validated
    }
}
