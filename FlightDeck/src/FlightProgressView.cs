/*
 * Draws a horizontal route track with departure and arrival codes at its ends. The completed part
 * of the line and a plane glyph follow Progress, and the place name floats above the plane. Every
 * render reads the public fields and uses frozen day or night brushes, or system colours in
 * high-contrast mode.
 */
using System.Windows;
using System.Windows.Media;
namespace FlightDeck;
public sealed class FlightProgressView:FrameworkElement{
 /// <summary>
 /// These are plain fields, not dependency properties, so assigning them does not re-render the
 /// control by itself. Progress is a fraction from 0 to 1, and null means unknown.
 /// </summary>
 public double?Progress;public string Place="等待飞机定位",Departure="—",Arrival="—";public bool Night;string tooltipKey="";
 static readonly Typeface TextFace=new("Segoe UI Variable Text, Microsoft YaHei UI");
 public FlightProgressView(){ClipToBounds=true;UseLayoutRounding=true;SnapsToDevicePixels=true;Focusable=false;}
 /// <summary>
 /// The nose sits at (14,0), so once translated onto the track the glyph faces the arrival end.
 /// </summary>
 static Geometry PlaneGeometry(){var g=Geometry.Parse("M14,0 L3,-3 -3,-13 -6,-13 -3,-3 -11,-3 -15,-7 -17,-7 -15,0 -17,7 -15,7 -11,3 -3,3 -6,13 -3,13 3,3 Z");g.Freeze();return g;}
 static Brush Brush(string color){var b=(SolidColorBrush)new BrushConverter().ConvertFromString(color)!;b.Freeze();return b;}
 static Pen Line(Brush brush,double width){var p=new Pen(brush,width){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round};p.Freeze();return p;}
 static readonly Geometry Plane=PlaneGeometry();
 static readonly Brush DayInk=Brush("#334C58"),NightInk=Brush("#D1DEE3"),DayMuted=Brush("#84979F"),NightMuted=Brush("#839AA6"),DayAccent=Brush("#258F80"),NightAccent=Brush("#79C8B7"),DayTrack=Brush("#D7E1E3"),NightTrack=Brush("#344B57");
 static readonly Pen DayLine=Line(DayTrack,1),NightLine=Line(NightTrack,1),DayCompleted=Line(DayAccent,1.5),NightCompleted=Line(NightAccent,1.5);
 protected override void OnRender(DrawingContext dc){
  // Below 72 by 24 pixels nothing is drawn.
  base.OnRender(dc);if(ActualWidth<72||ActualHeight<24)return;
  var hc=SystemParameters.HighContrast;var ink=hc?SystemColors.WindowTextBrush:(Night?NightInk:DayInk);var muted=hc?SystemColors.GrayTextBrush:(Night?NightMuted:DayMuted);var accent=hc?SystemColors.HighlightBrush:(Night?NightAccent:DayAccent);
  // Null, NaN or infinite progress counts as unknown and parks the plane at the start, and a value
  // of 1.3 is clamped to 1.
  var has=Progress is double d&&double.IsFinite(d);var value=has?Math.Clamp(Progress!.Value,0,1):0;
  // Views narrower than 240 use a 35 pixel margin, and end stays at least 8 past start. At width
  // 300 and value 0.5 this gives start 45, end 255 and the plane at 150.
  const double pad=45;var start=ActualWidth<240?35:pad;var end=Math.Max(start+8,ActualWidth-start);var y=ActualHeight/2;var plane=start+(end-start)*value;
  dc.DrawLine(hc?Line(SystemColors.GrayTextBrush,1):(Night?NightLine:DayLine),new Point(start,y),new Point(end,y));
  if(has)dc.DrawLine(hc?Line(accent,1.5):(Night?NightCompleted:DayCompleted),new Point(start,y),new Point(plane,y));
  dc.DrawEllipse(has?accent:muted,null,new Point(start,y),1.8,1.8);dc.DrawEllipse(muted,null,new Point(end,y),1.8,1.8);
  // Airport codes must fit in the margin before the track start, so longer codes are trimmed with
  // an ellipsis.
  var origin=Text(Departure.ToUpperInvariant(),10,ink,CodeFace,start-7);
  var destination=Text(Arrival.ToUpperInvariant(),10,ink,CodeFace,start-7);
  dc.DrawText(origin,new Point(0,y-origin.Height/2));dc.DrawText(destination,new Point(Math.Max(0,ActualWidth-destination.Width),y-destination.Height/2));
  var label=Text(Place,10,muted,TextFace,Math.Max(20,ActualWidth-12));
  // The label is centred over the plane but kept 6 pixels inside both edges.
  dc.DrawText(label,new Point(Math.Clamp(plane-label.Width/2,6,Math.Max(6,ActualWidth-label.Width-6)),Math.Max(0,y-label.Height-8)));
  dc.PushTransform(new TranslateTransform(plane,y));dc.PushTransform(new ScaleTransform(.52,.52));dc.DrawGeometry(has?accent:muted,null,Plane);dc.Pop();dc.Pop();
  // The key joins every tooltip input, so ToolTip is reassigned only when one of them changes.
  var key=$"{(has?value.ToString("P0",System.Globalization.CultureInfo.CurrentCulture):"—")}|{Place}|{Departure}|{Arrival}";
  if(key!=tooltipKey){tooltipKey=key;ToolTip=has?$"{Departure.ToUpperInvariant()} → {Arrival.ToUpperInvariant()} · 航路进度 {value:P0}\n{Place}\n地名：© OpenStreetMap / Nominatim":"导入带有机场坐标的飞行计划后显示航路进度\n"+Place;}
 }
 static readonly Typeface CodeFace=new("Bahnschrift, Segoe UI");FormattedText Text(string value,double size,Brush brush,Typeface face,double maxWidth)=>new(value??"",System.Globalization.CultureInfo.CurrentCulture,FlowDirection.LeftToRight,face,size,brush,VisualTreeHelper.GetDpi(this).PixelsPerDip){MaxTextWidth=Math.Max(1,maxWidth),MaxLineCount=1,Trimming=TextTrimming.CharacterEllipsis};
}
