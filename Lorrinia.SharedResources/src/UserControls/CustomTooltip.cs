using System.Windows.Controls;

namespace Lorrinia.SharedResources.UserControls;

/// <summary>
/// The tooltip the setting rows use for their info and lock hints; Content is set by binding or
/// from code.
/// </summary>
public class CustomTooltip : ToolTip
{
}
