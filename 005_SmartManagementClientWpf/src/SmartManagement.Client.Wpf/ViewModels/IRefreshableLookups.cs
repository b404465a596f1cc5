namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>
/// A screen whose reference lists can be re-fetched.
/// </summary>
public interface IRefreshableLookups
{
    Task RefreshLookupsAsync();
}
