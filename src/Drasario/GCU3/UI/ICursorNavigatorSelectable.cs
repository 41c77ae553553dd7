namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Marks a scene object that the cursor navigator can aim at and select.
    /// </summary>
    public interface ICursorNavigatorSelectable
    {
    }
}
