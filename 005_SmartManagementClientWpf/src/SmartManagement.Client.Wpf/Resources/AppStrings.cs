/*
 * Fixed French labels for five ageing buckets, from not yet due to over 90 days, each returned as
 * a constant string.
 */
namespace SmartManagement.Client.Wpf.Resources;

/// <summary>Textes de l'interface partagés par plusieurs écrans.</summary>
public static class AppStrings
{
    public static string DashboardAgeingNotDue => "Non échu";
    public static string DashboardAgeingDays1To30 => "1 à 30 j";
    public static string DashboardAgeingDays31To60 => "31 à 60 j";
    public static string DashboardAgeingDays61To90 => "61 à 90 j";
    public static string DashboardAgeingOver90 => "Plus de 90 j";
}
