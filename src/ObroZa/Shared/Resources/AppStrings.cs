/*
 * Constant English texts announcing a new version, asking to update, and the two answers.
 */
namespace ObroZa.Shared.Resources;

public static class AppStrings
{
    public const string NewVersionIsAvailable = "New version is available";
    public const string UpdateToNewVersion = "Update to the new version?";
    public const string Yes = "Yes";
    public const string No = "No";
}
