// Stand-in for the Feel plug-in (MoreMountains.Feedbacks, MoreMountains.Tools): not the library; part files only
// import the namespaces and call nothing from them, so each holds one plain type that plays nothing.
namespace MoreMountains.Feedbacks
{
    public static class MMFeedbacksHelpers
    {
        public static float Remap(float x, float a, float b, float c, float d) => c + (x - a) * (d - c) / (b - a);
    }
}

namespace MoreMountains.Tools
{
    public static class MMMaths
    {
        public static float Remap(float x, float a, float b, float c, float d) => c + (x - a) * (d - c) / (b - a);
    }
}
