/*
 * Network settings row whose lock tooltip is rebuilt whenever IsAlwaysOn or IsSetByAdmin changes,
 * and once at construction because default values raise no callback. Unlike GeneralSetting, the
 * always-on message has fixed text with no caption to change it. The other properties have no
 * callbacks and leave the tooltip alone.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lorrinia.SharedResources.UserControls.Settings;

/// <summary>
/// Interaction logic for NetworkSetting.xaml
/// </summary>
public partial class NetworkSetting : UserControl
{
    /// <summary>
    /// The default is a boxed int 0; a registered default must match the property type, or
    /// registration throws.
    /// </summary>
    public static readonly DependencyProperty VerticalOffsetProperty = DependencyProperty.Register(nameof(VerticalOffset), typeof(int), typeof(NetworkSetting), new PropertyMetadata(0));

    public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register(
    nameof(IsChecked), typeof(bool), typeof(NetworkSetting), new PropertyMetadata(false));

    public static readonly DependencyProperty IsSetByAdminProperty = DependencyProperty.Register(
        nameof(IsSetByAdmin), typeof(bool), typeof(NetworkSetting), new PropertyMetadata(false, OnIsSetByAdminChanged));

    public static readonly DependencyProperty HasInPlanProperty = DependencyProperty.Register(
    nameof(HasInPlan), typeof(bool), typeof(NetworkSetting), new PropertyMetadata(false));

    public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register(
        nameof(Caption), typeof(string), typeof(NetworkSetting), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
        nameof(Description), typeof(string), typeof(NetworkSetting), new PropertyMetadata(string.Empty));

    /// <summary>
    /// Defaults to false, so a new control starts with no always-on lock message.
    /// </summary>
    public static readonly DependencyProperty IsAlwaysOnProperty = DependencyProperty.Register(
        nameof(IsAlwaysOn), typeof(bool), typeof(NetworkSetting), new PropertyMetadata(false, OnIsAlwaysOnChanged));

    public int VerticalOffset
    {

        get => (int)GetValue(VerticalOffsetProperty);
        set { SetValue(VerticalOffsetProperty, value); }
    }

    public bool IsChecked
    {
        get => (bool)GetValue(IsCheckedProperty);
        set { SetValue(IsCheckedProperty, value); }
    }

    public bool IsSetByAdmin
    {
        get => (bool)GetValue(IsSetByAdminProperty);
        set => SetValue(IsSetByAdminProperty, value);
    }

    public bool HasInPlan
    {
        get => (bool)GetValue(HasInPlanProperty);
        set { SetValue(HasInPlanProperty, value); }
    }

    public string Caption
    {
        get => (string)GetValue(CaptionProperty);
        set { SetValue(CaptionProperty, value); }
    }

    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set { SetValue(DescriptionProperty, value); }
    }

    public bool IsAlwaysOn
    {
        get => (bool)GetValue(IsAlwaysOnProperty);
        set { SetValue(IsAlwaysOnProperty, value); }
    }

    public NetworkSetting()
    {
        InitializeComponent();
        // With both flags at their false defaults, this sets empty tooltip content.
        UpdateLockTooltipContent();
    }
    /// <summary>
    /// The as-cast yields null for any other DependencyObject, and the call is then skipped.
    /// </summary>
    private static void OnIsAlwaysOnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    => (d as NetworkSetting)?.UpdateLockTooltipContent();

    private static void OnIsSetByAdminChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => (d as NetworkSetting)?.UpdateLockTooltipContent();

    private void UpdateLockTooltipContent()
    {
        // IsAlwaysOn is checked first, so a row that is both always-on and admin-set shows the
        // always-on message.
        if (IsAlwaysOn)
        {
            LockToolTip.Content = "Cannot change this setting when Always-on VPN is enabled";
        }
        else if (IsSetByAdmin)
        {
            LockToolTip.Content = "Cannot change settings that were set by admin";
        }
        else
        {
            // Clearing to empty stops an old lock message from staying after both flags turn
            // false.
            LockToolTip.Content = string.Empty;
        }
    }
}
