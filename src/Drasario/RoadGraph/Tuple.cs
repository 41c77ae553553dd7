/*
 * Small mutable value types grouping two or three fields; as structs they are copied on
 * assignment, and inside this namespace these Tuple names take precedence over System.Tuple.
 */
namespace Drasario.RoadGraph
{
  public struct Pair<T>
  {
    public T Item1;
    public T Item2;

    public Pair(T item1, T item2)
    {
      Item1 = item1;
      Item2 = item2;
    }
  }

  public struct Tuple<T1>
  {
    public T1 Item1;

    public Tuple(T1 item1)
    {
      Item1 = item1;
    }
  }

  public struct Tuple<T1, T2>
  {
    public T1 Item1;
    public T2 Item2;

    public Tuple(T1 item1, T2 item2)
    {
      Item1 = item1;
      Item2 = item2;
    }
  }

  public struct Tuple<T1, T2, T3>
  {
    public T1 Item1;
    public T2 Item2;
    public T3 Item3;

    public Tuple(T1 item1, T2 item2, T3 item3)
    {
      Item1 = item1;
      Item2 = item2;
      Item3 = item3;
    }
  }
}
