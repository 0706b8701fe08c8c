// STAND-IN: not the simulator's SimConnect assembly. It carries only the members that
// FlightTelemetry.cs and SimPauseController.cs call, so the program builds and runs without a
// simulator. There is no simulator behind it: opening a connection always fails with the
// COMException that a missing simulator gives, and the callers retry or report it as they do.
// To build against the real assembly, see README.md ("Stand-ins").
using System.Runtime.InteropServices;

namespace Microsoft.FlightSimulator.SimConnect;

public enum SIMCONNECT_DATATYPE { INVALID, INT32, INT64, FLOAT32, FLOAT64, STRING8, STRING32, STRING64, STRING128, STRING256 }
public enum SIMCONNECT_PERIOD { NEVER, ONCE, VISUAL_FRAME, SIM_FRAME, SECOND }
[Flags] public enum SIMCONNECT_DATA_REQUEST_FLAG : uint { DEFAULT = 0, CHANGED = 1, TAGGED = 2 }
[Flags] public enum SIMCONNECT_EVENT_FLAG : uint { DEFAULT = 0, GROUPID_IS_PRIORITY = 0x10 }

public class SIMCONNECT_RECV { }
public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV { }
public class SIMCONNECT_RECV_QUIT : SIMCONNECT_RECV { }
public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV { public uint dwException, dwSendID, dwIndex; }
public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV { public uint dwRequestID; public object[] dwData = []; }
public class SIMCONNECT_RECV_SYSTEM_STATE : SIMCONNECT_RECV { public uint dwRequestID, dwInteger; public string szString = ""; }
public class SIMCONNECT_RECV_EVENT : SIMCONNECT_RECV { public uint uEventID, dwData; }
public class SIMCONNECT_RECV_EVENT_FILENAME : SIMCONNECT_RECV_EVENT { public string szFileName = ""; }

public sealed class SimConnect : IDisposable
{
    public const uint SIMCONNECT_UNUSED = uint.MaxValue;
    public const uint SIMCONNECT_OBJECT_ID_USER = 0;
    public const uint SIMCONNECT_GROUP_PRIORITY_HIGHEST = 1;

    public event Action<SimConnect, SIMCONNECT_RECV_OPEN>? OnRecvOpen;
    public event Action<SimConnect, SIMCONNECT_RECV_QUIT>? OnRecvQuit;
    public event Action<SimConnect, SIMCONNECT_RECV_EXCEPTION>? OnRecvException;
    public event Action<SimConnect, SIMCONNECT_RECV_SIMOBJECT_DATA>? OnRecvSimobjectData;
    public event Action<SimConnect, SIMCONNECT_RECV_SYSTEM_STATE>? OnRecvSystemState;
    public event Action<SimConnect, SIMCONNECT_RECV_EVENT_FILENAME>? OnRecvEventFilename;
    public event Action<SimConnect, SIMCONNECT_RECV_EVENT>? OnRecvEvent;

    /// <summary>No simulator is reachable through the stand-in, so opening always fails (E_FAIL).</summary>
    public SimConnect(string name, IntPtr window, uint userEvent, WaitHandle? eventHandle, uint configIndex)
        => throw new COMException("Simulator not available (SimConnect stand-in).", unchecked((int)0x80004005));

    public void AddToDataDefinition(Enum defineId, string datumName, string? unitsName, SIMCONNECT_DATATYPE datumType, float epsilon, uint datumId) => Closed();
    public void RegisterDataDefineStruct<T>(Enum defineId) => Closed();
    public void RequestDataOnSimObject(Enum requestId, Enum defineId, uint objectId, SIMCONNECT_PERIOD period, SIMCONNECT_DATA_REQUEST_FLAG flags, uint origin, uint interval, uint limit) => Closed();
    public void SubscribeToSystemEvent(Enum eventId, string systemEventName) => Closed();
    public void RequestSystemState(Enum requestId, string state) => Closed();
    public void MapClientEventToSimEvent(Enum eventId, string eventName) => Closed();
    public void TransmitClientEvent(uint objectId, Enum eventId, uint data, Enum groupId, SIMCONNECT_EVENT_FLAG flags) => Closed();
    public void ReceiveMessage() => Closed();
    public void Dispose() { }

    static void Closed() => throw new COMException("SimConnect connection is not open.", unchecked((int)0x80004005));
}
