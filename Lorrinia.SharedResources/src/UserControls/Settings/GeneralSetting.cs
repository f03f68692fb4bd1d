/*
 * Settings row control whose appearance is driven by dependency properties set from XAML. Only
 * Overrided, OverridedCaption and IsSetByAdmin have change callbacks. Each of them rebuilds the
 * lock tooltip text through UpdateLockTooltipContent, which explains why the row is locked, with
 * Overrided taking precedence over IsSetByAdmin.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lorrinia.SharedResources.UserControls.Settings;

/// <summary>
/// Interaction logic for GeneralSetting.xaml
/// </summary>
public partial class GeneralSetting : UserControl
{
    /// <summary>
    /// No change callback is registered here or on IsChecked, HasInPlan, SettingTooltip, Caption
    /// and DimTitleWhenOverrided, so changing any of them never touches the lock tooltip.
    /// </summary>
    public static readonly DependencyProperty VerticalOffsetProperty = DependencyProperty.Register(nameof(VerticalOffset), typeof(int), typeof(GeneralSetting), new PropertyMetadata(0));

    public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register(
        nameof(IsChecked), typeof(bool), typeof(GeneralSetting), new PropertyMetadata(false));

    public static readonly DependencyProperty IsSetByAdminProperty = DependencyProperty.Register(
    nameof(IsSetByAdmin), typeof(bool), typeof(GeneralSetting), new PropertyMetadata(false, OnIsSetByAdminChanged));

    public static readonly DependencyProperty HasInPlanProperty = DependencyProperty.Register(
        nameof(HasInPlan), typeof(bool), typeof(GeneralSetting), new PropertyMetadata(false));

    public static readonly DependencyProperty SettingTooltipProperty = DependencyProperty.Register(
    nameof(SettingTooltip), typeof(string), typeof(GeneralSetting), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register(
        nameof(Caption), typeof(string), typeof(GeneralSetting), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty OverridedProperty = DependencyProperty.Register(
    nameof(Overrided), typeof(bool), typeof(GeneralSetting), new PropertyMetadata(false, OnOverridedChanged));

    /// <summary>
    /// Shares Overrided's change callback, so a new caption rebuilds the tooltip text too.
    /// </summary>
    public static readonly DependencyProperty OverridedCaptionProperty = DependencyProperty.Register(
        nameof(OverridedCaption), typeof(string), typeof(GeneralSetting), new PropertyMetadata("Always-on VPN", OnOverridedChanged));

    public static readonly DependencyProperty DimTitleWhenOverridedProperty = DependencyProperty.Register(
    nameof(DimTitleWhenOverrided), typeof(bool), typeof(GeneralSetting), new PropertyMetadata(false));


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

    public string SettingTooltip
    {
        get => (string)GetValue(SettingTooltipProperty);
        set => SetValue(SettingTooltipProperty, value);
    }

    public string Caption
    {
        get => (string)GetValue(CaptionProperty);
        set { SetValue(CaptionProperty, value); }
    }

    public bool Overrided
    {
        get => (bool)GetValue(OverridedProperty);
        set => SetValue(OverridedProperty, value);
    }

    public string OverridedCaption
    {
        get => (string)GetValue(OverridedCaptionProperty);
        set => SetValue(OverridedCaptionProperty, value);
    }

    public bool DimTitleWhenOverrided
    {
        get => (bool)GetValue(DimTitleWhenOverridedProperty);
        set => SetValue(DimTitleWhenOverridedProperty, value);
    }

    public GeneralSetting()
    {
        InitializeComponent();
        // Points the tooltip's bindings at this control, so they read its own dependency
        // properties rather than an inherited DataContext.
        ImageTooltip.DataContext = this;
        // Default values raise no change callback, so the text is built once here; with all flags
        // false it sets empty content.
        UpdateLockTooltipContent();
        // Places the tooltip of TooltipStackpanel relative to the lock icon rather than to the
        // panel itself.
        ToolTipService.SetPlacementTarget(TooltipStackpanel, LockTooltipIcon);
    }

    /// <summary>
    /// OverridedCaption is registered with this same callback, so a change to the flag or to its
    /// caption rebuilds the text. The as-cast skips any sender that is not a GeneralSetting.
    /// </summary>
    private static void OnOverridedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => (d as GeneralSetting)?.UpdateLockTooltipContent();

    private static void OnIsSetByAdminChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => (d as GeneralSetting)?.UpdateLockTooltipContent();

    private void UpdateLockTooltipContent()
    {
        // Overrided is checked first, so a row that is both overridden and admin-set shows only
        // the override message.
        if (Overrided)
        {
            // For example, OverridedCaption "Kill switch" gives "Cannot change this setting when
            // Kill switch is enabled". A null or empty caption falls back to "Always-on VPN", the
            // same as the registered default.
            LockToolTip.Content = "Cannot change this setting when " +
                (string.IsNullOrEmpty(OverridedCaption) ? "Always-on VPN" : OverridedCaption) +
                " is enabled";
        }
        else if (IsSetByAdmin)
        {
            LockToolTip.Content = "Cannot change settings that were set by admin";
        }
        else
        {
            // Empty content when neither lock reason applies.
            LockToolTip.Content = string.Empty;
        }
    }
}
