/*
 * Installs a shared ScrollBar style into a resource dictionary, together with three theme brushes
 * that the style's templates read through DynamicResource. The template only refers to the brush
 * keys, so calling Apply again with the other night value recolors existing scroll bars without
 * rebuilding the style. The style is parsed once from XAML when the class is first used.
 */
using System.Windows; using System.Windows.Controls.Primitives; using System.Windows.Markup;

namespace FlightDeck;

internal static class ScrollChrome
{
    // One template for the manual panes and the page itself keeps their
    // widths, colors, and hover behavior identical as the theme changes.
    public static void Apply(ResourceDictionary resources, bool night)
    {
        resources["Quavano.ScrollTrack"] = TabletUi.Brush(night ? "#131C24" : "#FAFBFC");
        resources["Quavano.ScrollThumb"] = TabletUi.Brush(night ? "#3F505C" : "#C5CED3");
        resources["Quavano.ScrollHover"] = TabletUi.Brush(night ? "#708A97" : "#8BA6AD");
        // Keying by the ScrollBar type makes this the implicit style for every ScrollBar under
        // these resources that sets no style of its own.
        resources[typeof(ScrollBar)] = Style;
    }

    /// <summary>
    /// The template is vertical by default, with the track direction reversed. Its trigger for
    /// horizontal orientation un-reverses the track, switches the page commands to left and right,
    /// and moves the thumb's 24-pixel minimum from height to width. The style trigger trades the
    /// 12-pixel width for a 12-pixel height. The repeat buttons are transparent, so clicking beside
    /// the thumb pages with no visible button. The thumb takes the hover brush while hovered or
    /// dragged.
    /// </summary>
    private static readonly Style Style = (Style)XamlReader.Parse("""
<Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="ScrollBar">
 <Setter Property="Width" Value="12"/><Setter Property="Background" Value="{DynamicResource Quavano.ScrollTrack}"/>
 <Setter Property="Template"><Setter.Value><ControlTemplate TargetType="ScrollBar">
  <Grid Background="{TemplateBinding Background}"><Track x:Name="PART_Track" Orientation="{TemplateBinding Orientation}" IsDirectionReversed="True">
   <Track.DecreaseRepeatButton><RepeatButton x:Name="before" Command="{x:Static ScrollBar.PageUpCommand}" Focusable="False"><RepeatButton.Template><ControlTemplate TargetType="RepeatButton"><Border Background="Transparent"/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.DecreaseRepeatButton>
   <Track.IncreaseRepeatButton><RepeatButton x:Name="after" Command="{x:Static ScrollBar.PageDownCommand}" Focusable="False"><RepeatButton.Template><ControlTemplate TargetType="RepeatButton"><Border Background="Transparent"/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.IncreaseRepeatButton>
   <Track.Thumb><Thumb x:Name="thumb" MinHeight="24" Margin="3"><Thumb.Template><ControlTemplate TargetType="Thumb"><Border x:Name="surface" CornerRadius="3" Background="{DynamicResource Quavano.ScrollThumb}"/><ControlTemplate.Triggers><Trigger Property="IsMouseOver" Value="True"><Setter TargetName="surface" Property="Background" Value="{DynamicResource Quavano.ScrollHover}"/></Trigger><Trigger Property="IsDragging" Value="True"><Setter TargetName="surface" Property="Background" Value="{DynamicResource Quavano.ScrollHover}"/></Trigger></ControlTemplate.Triggers></ControlTemplate></Thumb.Template></Thumb></Track.Thumb>
  </Track></Grid>
  <ControlTemplate.Triggers><Trigger Property="Orientation" Value="Horizontal"><Setter TargetName="PART_Track" Property="IsDirectionReversed" Value="False"/><Setter TargetName="thumb" Property="MinHeight" Value="0"/><Setter TargetName="thumb" Property="MinWidth" Value="24"/><Setter TargetName="before" Property="Command" Value="{x:Static ScrollBar.PageLeftCommand}"/><Setter TargetName="after" Property="Command" Value="{x:Static ScrollBar.PageRightCommand}"/></Trigger></ControlTemplate.Triggers>
 </ControlTemplate></Setter.Value></Setter>
 <Style.Triggers><Trigger Property="Orientation" Value="Horizontal"><Setter Property="Height" Value="12"/><Setter Property="Width" Value="Auto"/></Trigger></Style.Triggers>
</Style>
""");
}
