/*
 * Localization contract; it declares no members.
 */
namespace MediaBrowser.Model.Globalization
{
    public interface ILocalizationManager
    {
    }
}
