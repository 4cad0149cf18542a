namespace Evvitra.UI.WpfApp.ViewModels;

/// <summary>
/// Dual mode: New/Edit.
/// </summary>
public enum ProductFormMode
{
    /// <summary>
    /// New is 0, so an unassigned mode reads as New.
    /// </summary>
    New,
    Edit
}
