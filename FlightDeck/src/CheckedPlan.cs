/*
 * Plain data records: a checked flight plan with errors, notes, legs and totals, and a route
 * option.
 */
namespace FlightDeck;
public record CheckedPlan(bool Valid,string Cycle,string Source,List<string>Errors,List<string>Notes,List<PlannedLeg>Legs,double DistanceNm,int Minutes,string Departure="",string Arrival="",string SourceRoute="");
public record RouteOption(string Id,string Title,string Route,string Source,string Url,double DistanceNm,bool Generated);
