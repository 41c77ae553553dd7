/*
 * Callback signature that takes a newly created racer.
 */
namespace Drasario.Racing.Racer
{
    public delegate void RacerMutationDelegate(IRacer newlyCreatedRacer);
}
