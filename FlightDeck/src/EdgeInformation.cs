namespace FlightDeck;

using System.Globalization;

public sealed record EdgeInformationData(bool Live=false,double Altitude=0,double Airspeed=0,double Heading=0,double GroundSpeed=0,double VerticalSpeed=0,double Agl=0,double Pitch=0,double Bank=0,string Phase="—",string Eta="—",string Takeoff="—",string Duration="—",DateTimeOffset? PlannedArrival=null,DateTimeOffset? PlannedTakeoff=null,TimeSpan Runtime=default,string Location="—",string PhaseSource="");

/// <summary>
/// What the edge strip shows; a record, so an unchanged snapshot skips the repaint.
/// </summary>
public sealed record EdgeStripSnapshot(EdgeInformationData Information,string Departure,string Arrival,double? Progress);

/// <summary>
/// A drop target in the strip: the side and the insertion index that EdgeInformation.Move takes.
/// </summary>
public sealed record EdgeDropSlot(bool Right,int Position);

public static class EdgeStripMetrics
{
    /// <summary>
    /// The strip's size across, in DIPs: padding of 10·scale on both sides and cells about 31·font
    /// tall (horizontal) or 76·font wide (vertical, where the progress band runs along the strip),
    /// plus the 20·scale progress band across a horizontal strip, all scaled by DensityPercent.
    /// A disabled strip is a 6-DIP line.
    /// </summary>
    public static double Thickness(EdgeInformationPreferences prefs,bool vertical)
    {
        if(!prefs.Enabled)return 6;
        var scale=prefs.ScalePercent/100.0;var font=prefs.FontPercent/100.0*scale;
        var band=!vertical&&prefs.ShowFlightProgress?20*scale:0;
        return (20*scale+(vertical?76:31)*font+band)*prefs.DensityPercent/100.0;
    }
}

public static class EdgeInformation
{
    /// <summary>
    /// Keys are the field names used by Format; values are the display labels.
    /// </summary>
    public static readonly IReadOnlyDictionary<string,string> Fields=new Dictionary<string,string>{["altitude"]="高度",["airspeed"]="空速",["heading"]="航向",["etaUtc"]="到达 UTC",["etaBeijing"]="到达 北京",["duration"]="飞行时长",["groundSpeed"]="地速",["verticalSpeed"]="升降率",["agl"]="离地高度",["pitch"]="俯仰",["bank"]="横滚",["phase"]="飞行阶段",["location"]="当前位置",["utc"]="当前 UTC",["beijing"]="当前 北京",["takeoffUtc"]="起飞 UTC",["takeoffBeijing"]="起飞 北京",["runtime"]="运行时长"};

    public static EdgeInformationPreferences Normalize(EdgeInformationPreferences value)
    {
        value??=new();
        var seen=new HashSet<string>();
        return new EdgeInformationPreferences
        {
            Left=normalize(value.Left),
            Right=normalize(value.Right),
            Enabled=value.Enabled,
            ShowFlightProgress=value.ShowFlightProgress,
            ShowStatusProgress=value.ShowStatusProgress??value.ShowFlightProgress,
            ShowFlightPhase=value.ShowFlightPhase,
            ScalePercent=Math.Clamp(value.ScalePercent,80,150),
            FontPercent=Math.Clamp(value.FontPercent,80,150),
            DensityPercent=Math.Clamp(value.DensityPercent,80,150),
            LocationLevels=FlightLocation.Normalize(value.LocationLevels).ToList(),
            ManualPhase=value.ManualPhase??"auto"
        };

        // One shared set spans both sides, so a field already kept on the left is dropped from the
        // right, and nulls, unknown keys and repeats are removed; a null list yields an empty one.
        List<string> normalize(IEnumerable<string>? entries)=> (entries?.Where(x=>x!=null&&Fields.ContainsKey(x)&&seen.Add(x)).ToList())??[];
    }

    public static bool Move(EdgeInformationPreferences prefs,string field,bool right,int position)
    {
        // Unknown fields are refused and the layout is left unchanged.
        if(!Fields.ContainsKey(field))return false;
        var target=right?prefs.Right:prefs.Left;
        // The position is counted with the field still in place (EdgeInformationStripView.DropSlot),
        // so a move later within the same side shifts down by one once the field is taken out.
        var from=target.IndexOf(field);if(from>=0&&from<position)position--;
        // Removing from both sides first keeps a field in only one list.
        prefs.Left.Remove(field);prefs.Right.Remove(field);
        // Out-of-range positions clamp, so a large value appends at the end.
        target.Insert(Math.Clamp(position,0,target.Count),field);
        return true;
    }

    public static string Format(string field,EdgeInformationData data,DateTimeOffset now)
    {
        return field switch
        {
            "altitude" => number(data.Altitude,"N0"," ft"),
            "airspeed" => number(data.Airspeed,"0"," kt"),
            "heading" => number((data.Heading%360+360)%360,"000","°"),
            "groundSpeed" => number(data.GroundSpeed,"0"," kt"),
            "verticalSpeed" => number(data.VerticalSpeed,"+0;-0;0"," ft/m"),
            "agl" => number(data.Agl,"N0"," ft"),
            "pitch" => number(data.Pitch,"+0.0;-0.0;0.0","°"),
            "bank" => number(data.Bank,"+0.0;-0.0;0.0","°"),
            "etaUtc" => time(data.Eta,data.PlannedArrival,"UTC"),
            "etaBeijing" => time(data.Eta,data.PlannedArrival,"Asia/Shanghai"),
            "takeoffUtc" => time(data.Takeoff,data.PlannedTakeoff,"UTC"),
            "takeoffBeijing" => time(data.Takeoff,data.PlannedTakeoff,"Asia/Shanghai"),
            "duration" => string.IsNullOrWhiteSpace(data.Duration)?"—":data.Duration,
            "runtime" => Duration(data.Runtime),
            "phase" => data.Phase,
            "location" => string.IsNullOrWhiteSpace(data.Location)?"—":data.Location,
            "utc" => DisplayTime.Convert(now,"UTC").ToString("HH:mm",CultureInfo.InvariantCulture),
            "beijing" => DisplayTime.Convert(now,"Asia/Shanghai").ToString("HH:mm",CultureInfo.InvariantCulture),
            _ => "—"
        };

        // Live figures only: when not live, or for NaN and infinity, the field shows "—".
        string number(double value,string format,string unit)=>!data.Live||!double.IsFinite(value)?"—":value.ToString(format,CultureInfo.InvariantCulture)+unit;
        string time(string? observed,DateTimeOffset? planned,string zone)
        {
            // A live observed time wins over the planned one, with the zone label stripped so only
            // the clock remains.
            if(data.Live&&!string.IsNullOrWhiteSpace(observed)&&observed!="—")return DisplayTime.Clock(observed,zone).Replace(" "+DisplayTime.Label(zone),"");
            return planned is{} f?DisplayTime.Convert(f,zone).ToString("HH:mm",CultureInfo.InvariantCulture):"—";
        }
    }

    public static string Duration(TimeSpan value)
    {
        // Hours are total hours, so 26h05m09s shows as "26:05:09"; negative spans show as
        // "00:00:00".
        return ((int)Math.Max(0,value.TotalHours)).ToString("00",CultureInfo.InvariantCulture)+":"+Math.Max(0,value.Minutes).ToString("00",CultureInfo.InvariantCulture)+":"+Math.Max(0,value.Seconds).ToString("00",CultureInfo.InvariantCulture);
    }
}
