/*
 * Infers a flight phase from periodic simulator samples, or passes through a phase the user picked
 * by hand. Update debounces the on-ground flag over two seconds and records departure and landing
 * moments. It then asks Candidate for a raw phase and confirms a change only after that phase
 * persists for a per-phase wait. A new aircraft identifier resets all state, while paused or
 * invalid data keeps the last confirmed phase.
 */
namespace FlightDeck;

public sealed class FlightPhaseTracker
{
    /// <summary>
    /// Keys are the phase identifiers returned in results. Inferred indexes this table directly, so
    /// every key passed to it must exist here.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Choices = new Dictionary<string, string> {
        ["auto"]="自动识别", ["coldDark"]="冷舱", ["powered"]="上电", ["boarding"]="上客", ["pushback"]="推离", ["taxi"]="滑行", ["takeoff"]="起飞", ["climb"]="爬升", ["cruise"]="巡航", ["descent"]="下降", ["approach"]="进近", ["landing"]="着陆", ["taxiIn"]="落地滑行", ["parked"]="停靠", ["unknown"]="未知" };
    /// <summary>
    /// pending is a candidate phase that is not yet confirmed; pendingAt records when it first
    /// appeared.
    /// </summary>
    string aircraft = "", pending = "";
    FlightPhaseResult current = FlightPhaseResult.Unknown("等待可确认的飞行数据");
    DateTimeOffset pendingAt, groundAt;
    /// <summary>
    /// ground is the debounced state and rawGround is the latest sample. A null ground means no
    /// valid sample has arrived since the last reset.
    /// </summary>
    bool? ground, rawGround;
    bool wasAirborne;
    DateTimeOffset? departed, landed;
    public void Reset() { aircraft = pending = ""; rawGround = ground = null; wasAirborne = false; landed = departed = null; current = FlightPhaseResult.Unknown("等待可确认的飞行数据"); }
    public FlightPhaseResult Update(FlightPhaseInput input, DateTimeOffset now, string manual = "auto") {
        // An empty aircraft string never triggers a reset, so earlier state carries over.
        if (input.Aircraft.Length > 0 && aircraft != input.Aircraft) {
            Reset();
            aircraft = input.Aircraft;
        }
        // Picking a manual phase clears the confirmed phase, so returning to auto starts again
        // from unknown. Unrecognized keys fall through to inference.
        if (manual != "auto" && Choices.TryGetValue(manual, out var manualLabel)) { pending = ""; current = FlightPhaseResult.Unknown("等待可确认的飞行数据"); return new(manual, manualLabel, false, "由用户手动标记；不作为机载控制或广播触发。"); }
        if (!input.Live) return Hold("模拟器数据尚未连接或已暂停。");
        if (!new[] { input.Altitude, input.Agl, input.Airspeed, input.GroundSpeed, input.VerticalSpeed }.All(double.IsFinite) || input.GroundSpeed < 0 || input.Airspeed < 0) return Hold("速度或高度数据无效。");
        // The first valid sample seeds both flags with no debounce.
        if (ground is null) { ground = rawGround = input.OnGround; groundAt = now; if (!input.OnGround) wasAirborne = true; }
        if (rawGround != input.OnGround) { rawGround = input.OnGround; groundAt = now; }
        // For example, if OnGround turns false at t=0, then at t=2s ground becomes false and
        // departed is set to t=2s. A flicker shorter than two seconds resets groundAt and is never
        // committed.
        if (ground != rawGround && now - groundAt >= TimeSpan.FromSeconds(2)) { var prev = ground!.Value; ground = rawGround; if (prev && ground == false) { departed = now; landed = null; wasAirborne = true; } else if (ground!.Value && wasAirborne) landed = now; }
        var candidate = Candidate(input, now);
        if (candidate.Key == "unknown") return Hold(candidate.Source);
        // Seeing the confirmed phase again refreshes its reason text and cancels any pending
        // change.
        if (candidate.Key == current.Key) { pending = ""; current = candidate; return current; }
        if (candidate.Key != pending) { pending = candidate.Key; pendingAt = now; }
        // For example, a cruise candidate first seen at t=0 is confirmed on the first sample at or
        // after t=8s. A different candidate seen in between restarts the timer.
        var wait = candidate.Key == "cruise" ? 8 : candidate.Key == "landing" ? 2 : 3;
        if (now - pendingAt >= TimeSpan.FromSeconds(wait)) { current = candidate; pending = ""; }
        return current;
    }
    /// <summary>
    /// Clearing pending means an interruption restarts the wait from zero.
    /// </summary>
    FlightPhaseResult Hold(string reason) { pending = ""; return current.Key == "unknown" ? FlightPhaseResult.Unknown(reason) : current with { Source = "沿用上次确认的阶段。" + reason }; }
    /// <summary>
    /// Checks run in order and the first match wins. This relies on Update having set ground.
    /// </summary>
    FlightPhaseResult Candidate(FlightPhaseInput f, DateTimeOffset now) {
        if (ground!.Value) {
            if (f.PushbackActive == true) return new("pushback", "推离", false, "模拟器明确提供推离状态。");
            // Post-landing phases apply only after a landing was observed on this aircraft; a
            // stationary aircraft without parking brake falls through.
            // Releasing the parking brake after the post-landing park starts the next flight.
            if (landed is not null && current.Key == "parked" && !f.ParkingBrake) landed = null;
            if (landed is not null) { if (f.GroundSpeed > 40) return Inferred("landing", "已观察到离地后接地，且仍处于高速滑跑"); if (f.GroundSpeed > 2) return Inferred("taxiIn", "已观察到接地并减速后继续地面移动"); if (f.ParkingBrake) return Inferred("parked", "已观察到接地，现地面静止且停机刹车接通"); }
            if (f.Engine && f.GroundSpeed > 55 && f.Airspeed > 45 && f.LandingLights && !f.ParkingBrake) return Inferred("takeoff", "地面高速、发动机运行且着陆灯开启");
            // Hysteresis means starting a taxi needs more than 2 kt, but an ongoing taxi continues
            // down to 0.5 kt.
            if (f.Engine && f.GroundSpeed > (current.Key == "taxi" ? .5 : 2)) return Inferred("taxi", "地面速度与发动机状态符合滑行特征");
            if (!f.Engine && f.ElectricalPower == false) return new("coldDark", "冷舱", false, "发动机停转，明确电源状态为关闭。");
            if (!f.Engine && f.ElectricalPower == true && f.CabinDoorOpen == true && f.ParkingBrake) return Inferred("boarding", "地面停稳、上电且客舱门开启，无法确认具体上下客作业", "上下客（推断）");
            if (f.ElectricalPower == true) return new("powered", "上电", false, "模拟器明确提供电源已接通。");
            return FlightPhaseResult.Unknown("未取得明确电源、客舱门或推离状态，无法区分冷舱、上电、上下客或静止等待。");
        }
        if (departed is not null && now - departed.Value < TimeSpan.FromMinutes(1) && f.Agl < 1500 && f.VerticalSpeed > 100) return Inferred("takeoff", "已观察到由地面到离地，处于低空初始上升");
        // A landing is reported only as a continuation of an approach, descent or landing phase.
        if (f.Agl < 80 && f.GroundSpeed > 30 && f.VerticalSpeed < 150 && current.Key is "approach" or "descent" or "landing") return Inferred("landing", "低于 80 ft AGL 且延续下降或进近状态");
        if (f.Agl < (current.Key == "approach" ? 3000 : 2500) && f.VerticalSpeed < -150 && f.Airspeed < 220) return Inferred("approach", "低空下降且速度降低，仅根据运动特征判断进近");
        if (f.VerticalSpeed > (current.Key == "climb" ? 200 : 450)) return Inferred("climb", "持续正升降率");
        if (f.VerticalSpeed < (current.Key == "descent" ? -200 : -450)) return Inferred("descent", "持续负升降率");
        if (f.Agl > 3000 && Math.Abs(f.VerticalSpeed) <= 250) return Inferred("cruise", "较高离地高度下持续近似平飞");
        return FlightPhaseResult.Unknown("当前数据不足以稳定区分飞行阶段。");
    }
    /// <summary>
    /// Results are marked as inferred and carry the appended note. The label defaults to the
    /// Choices entry for the key.
    /// </summary>
    internal static FlightPhaseResult Inferred(string key, string reason, string label = null) => new(key, label ?? Choices[key], true, reason + "（阶段显示推断，不用于操控飞机或触发语音。）");
}
