// Stand-in for the I2 Localization plug-in (I2.Loc): not the library; part files only import the namespace and
// call nothing from it, so one type holds the namespace.
namespace I2.Loc
{
    public static class LocalizationManager { }
}
