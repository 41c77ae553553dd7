/*
 * Deletable base for racer customisation data, exposing only Delete.
 */
using Drasario.Common;

namespace Drasario.Racing.Racer
{
    public abstract class IRacerCustomisationData : IDeletable
    {
        public abstract void Delete();
    }
}
