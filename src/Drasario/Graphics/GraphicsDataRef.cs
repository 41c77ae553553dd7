/*
 * Counts the remaining uses of one GraphicsData entry. Reset restores the count to the total and
 * marks the entry present, and each RemoveRef lowers the count by one. ShouldBeDisposed reports
 * true once the count reaches zero or below while the entry is still present.
 */
namespace Drasario.Graphics
{
    public struct GraphicsDataRef
    {
        public int totalReferenceCount;
        public int referenceCount;
        public bool isPresent;

        public GraphicsData graphicsData;

        public GraphicsDataRef(int total)
        {
            totalReferenceCount = total;
            referenceCount = 0;
            isPresent = false;
            graphicsData = new GraphicsData(GraphicsDataType.None);
        }

        public void ApplyData(GraphicsData newData)
        {
            graphicsData = newData;
            graphicsData.keepAlive = false;
        }

        public void Reset()
        {
            referenceCount = totalReferenceCount;
            isPresent = true;
        }
        
        public void RemoveRef()
        {
            referenceCount--;
        }
        
        public unsafe void DisposeData(GraphicsDataBuffer* buffer, in CommandBufferDataPool commandBufferDataPool)
        {
            // Clearing isPresent first makes ShouldBeDisposed return false until the next Reset,
            // so the same entry is not reported twice. For example, with a total of 2, two
            // RemoveRef calls after Reset make the entry due.
            isPresent = false;
            GraphicsData.Dispose(ref graphicsData, buffer, in commandBufferDataPool);
        }

        public bool ShouldBeDisposed()
        {
            if (referenceCount <= 0 && isPresent)
                return true;

            return false;
        }
    }
}
