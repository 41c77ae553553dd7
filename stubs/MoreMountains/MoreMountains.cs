// Stand-in for the Feel plug-in (MoreMountains.Feedbacks, MoreMountains.Tools): not the library; part files only
// import the namespaces and call nothing from them, so one type holds each namespace.
namespace MoreMountains.Feedbacks
{
    public static class MMFeedbacksHelpers { }
}

namespace MoreMountains.Tools
{
    public static class MMMaths { }
}
