/*
 * Turns a Verbosity mask into text: None, Everything, or the names of matching enum values joined
 * by commas.
 */
namespace Drasario.Common
{
    public static class VerbosityExension
    {
        public static string ToMaskString(this Verbosity mask)
        {
            string displayOfMask = "";
            System.Type enumType = typeof(Verbosity);
            if (mask == Verbosity.None)
                displayOfMask = "None";
            else if (mask == Verbosity.Everything)
                displayOfMask = "Everything";
            else
            {

                var names = System.Enum.GetValues(enumType);

                foreach (Verbosity nameEnum in names)
                {
                    // Any value that shares a bit with the mask is listed, so a mask holding two
                    // flags names both.
                    if ((nameEnum & mask) != Verbosity.None)
                        displayOfMask = displayOfMask + System.Enum.GetName(enumType, nameEnum) + ", ";
                }

                // Drops the trailing ", " the loop leaves behind.
                displayOfMask = displayOfMask.Substring(0, displayOfMask.Length - 2);
            }
            return displayOfMask;
        }
    }
}
