using System.Windows.Controls;
using SmartManagement.Client.Wpf.ViewModels;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>Journal des opérations enregistrées, filtré par période et par texte.</summary>
public partial class AuditLogView : UserControl
{
    public AuditLogView(AuditLogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
