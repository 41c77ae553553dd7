/*
 * Contract for items linked to a previous and a next item, comparable with each other and mapped
 * to an int index for a float dimension.
 */
namespace Drasario.TrackCommon
{
    public interface IIndexSortable
    {
        void SetPrevious(IIndexSortable previous);
        IIndexSortable GetPrevious();

        void SetNext(IIndexSortable next);
        IIndexSortable GetNext();

        int CompareTo(IIndexSortable other);
        int GetIndex(float dimension);
        void DebugLog(float dimension);

        float GetValue();
    }
}
