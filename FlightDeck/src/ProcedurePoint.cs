/*
 * Records for a procedure point's ident and coordinates, and a labelled choice.
 */
namespace FlightDeck;
public sealed record ProcedurePoint(string Ident,double Lat,double Lon);public sealed record ProcedureChoice(string Value,string Label,bool Recommended,string Reason);
