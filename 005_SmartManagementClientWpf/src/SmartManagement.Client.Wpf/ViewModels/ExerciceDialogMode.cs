namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>Which dialog the panel is showing.</summary>
public enum ExerciceDialogMode { Create, Close }
