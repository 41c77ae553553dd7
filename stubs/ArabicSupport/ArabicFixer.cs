// Stand-in for the ArabicSupport plug-in (ArabicSupport.ArabicFixer): not the plug-in; shaping Arabic
// letters into their joined display forms is a matter of the text renderer, which draws nothing here,
// so the text is handed back as given.
namespace ArabicSupport
{
    public static class ArabicFixer
    {
        public static string Fix(string str)
        {
            return str;
        }
    }
}
