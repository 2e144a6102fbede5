/*
 * Fixed English texts for the UI. product_is_expired_message is a composite format string, and its
 * single {0} placeholder is filled through string.Format.
 */
namespace ObroZa.Client.Core.Resources.Languages;

public static class AppResources
{
    public const string desktop = "Desktop";
    public const string mobile = "Mobile";
    public const string ok = "OK";
    public const string Close = "Close";
    public const string product_expire_message = "Product expired";
    public const string product_is_expired_message = "The serial key for {0} is expired, please purchase a new serial key!";
    public const string no_more_opens_for_product_footnote = "No more opens for this product";
    public const string no_more_playing_for_product_footnote = "No more watch time for this product";
}
