/*
 * Registers a JSON string table embedded in this assembly with the shared localizer.
 */
namespace TelsaVik.Context;

public static class ContextStrings
{
    public static void Include()
    {
        Core.Localization.Localizer.Include(
            typeof(ContextStrings).Assembly,
            "TelsaVik.Context.Localization.strings.json");
    }
}
