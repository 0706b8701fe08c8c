/*
 * Parses raw SimConnect receive packets for one airport facility request into the airport record
 * plus its taxi points, parkings, paths and names. Accept is fed one packet at a time and returns
 * true only when this request's end packet arrives. It throws on a quit or exception packet, on
 * malformed or inconsistent data, and on more than 80,100 packets. The airport record fixes the
 * expected list counts and the unique id that children must belong to, and children are stored by
 * list index. Complete, called after the end packet, requires every list to be gap-free and of the
 * announced size, and requires at least one routable edge.
 */
namespace FlightDeck;

using System.Buffers.Binary;
using System.Text;

internal sealed class TaxiFacilityPackets
{
    /// <summary>
    /// Caps every count read from a packet, which bounds the arrays that Ordered allocates.
    /// </summary>
    private const int MaxList = 20_000;
    private const uint ExceptionPacket = 1, QuitPacket = 3, FacilityData = 28, FacilityEnd = 29;
    private const uint AirportType = 0, TaxiPointType = 14, TaxiParkingType = 15;
    private const uint TaxiPathType = 16, TaxiNameType = 17;

    private string airport;
    private uint request;
    private readonly Dictionary<int, TaxiPoint> points;
    private readonly Dictionary<int, TaxiParking> parkings;
    private readonly Dictionary<int, TaxiPath> paths;
    private readonly Dictionary<int, string> names;
    private AirportRow root;
    /// <summary>
    /// Parent list id taken from the first child record; every later child must carry the same id.
    /// </summary>
    private uint? parent;
    private bool ended;
    private int packets;

    public TaxiFacilityPackets(string airport, uint request)
    {
        this.airport = airport;
        this.request = request;
        points = [];
        parkings = [];
        paths = [];
        names = [];
    }

    public bool Accept(ReadOnlySpan<byte> packet)
    {
        // The header's first word must equal the span length. Once the end packet has been
        // accepted, every further call throws.
        if (ended || ++packets > 80_100 || packet.Length < 12
            || U32(packet, 0) != packet.Length)
            throw new InvalidDataException("机场设施包数量或长度无效。");
        switch (U32(packet, 8)) {
            case QuitPacket:
                throw new InvalidOperationException("机场设施读取期间模拟器已退出。");
            case ExceptionPacket:
                throw new InvalidOperationException("模拟器拒绝机场设施请求。"
                    + (packet.Length >= 16 ? " SDK " + U32(packet, 12) : ""));
            case FacilityEnd:
                if (packet.Length < 16) throw new InvalidDataException("机场设施结束包不完整。");
                // End packets for other requests are ignored.
                if (U32(packet, 12) != request) return false;
                ended = true;
                return true;
            case FacilityData: break;
            default: return false;
        }
        // Data packets carry a 40-byte header: request 12, unique id 16, parent list 20, record
        // type 24, index marker 28, index 32, list total 36.
        if (packet.Length < 40) throw new InvalidDataException("机场设施包不完整。");
        if (U32(packet, 12) != request) return false;
        var type = U32(packet, 24);
        var unique = U32(packet, 16);
        var list = U32(packet, 20);
        var data = packet[40..];
        // Accepted once, only with list 0 and only when the 8-byte name matches the requested
        // airport. It holds latitude and longitude doubles at 8 and 16 and the four list counts at
        // 24 through 36.
        if (type == AirportType) {
            if (root != null || data.Length < 40 || list != 0
                || !Name(data[..8]).Equals(airport, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("机场设施回包与所选机场不一致。");
            var lat = BinaryPrimitives.ReadDoubleLittleEndian(data[8..]);
            var lon = BinaryPrimitives.ReadDoubleLittleEndian(data[16..]);
            if (!double.IsFinite(lat) || Math.Abs(lat) > 89.9
                || !double.IsFinite(lon) || Math.Abs(lon) > 180)
                throw new InvalidDataException("机场设施中心坐标无效。");
            root = new AirportRow(unique, lat, lon, Count(data, 24), Count(data, 28), Count(data, 32),
                Count(data, 36));
            return false;
        }
        // Child records must have the value 1 at offset 28 and an index below their list total.
        if (U32(packet, 28) != 1) throw new InvalidDataException("机场设施子项缺少列表索引。");
        var index = Count(packet, 32);
        var total = Count(packet, 36);
        if (index >= total || parent is uint previous && previous != list)
            throw new InvalidDataException("机场设施子项索引不一致。");
        parent = list;
        // Children that arrive before the airport record skip these checks; Complete still
        // enforces their counts and parent.
        if (root is { } row) {
            // An unknown record type yields -1, which never equals a non-negative total, so it
            // throws here and also through the false branch below.
            var expected = type switch {
                TaxiPointType => row.Points,
                TaxiParkingType => row.Parkings,
                TaxiPathType => row.Paths,
                TaxiNameType => row.Names,
                _ => -1
            };
            if (total != expected || list != row.UniqueId)
                throw new InvalidDataException("机场设施子项不属于所选机场。");
        }
        // A record that is too short, or a duplicate index, yields false and throws.
        bool stored = type switch {
            TaxiPointType when data.Length >= 12 =>
                points.TryAdd(index, new TaxiPoint(Position(data), I32(data, 8))),
            TaxiParkingType when data.Length >= 20 => parkings.TryAdd(index,
                new TaxiParking(Position(data), I32(data, 8), I32(data, 12), I32(data, 16))),
            TaxiPathType when data.Length >= 20 => paths.TryAdd(index,
                new TaxiPath(I32(data, 0), I32(data, 4), I32(data, 8), I32(data, 12),
                    F32(data, 16))),
            TaxiNameType when data.Length >= 32 =>
                names.TryAdd(index, Name(data[..32])), _ => false
        };
        if (!stored) throw new InvalidDataException("机场设施子项格式有误或重复。");
        return false;
    }

    public TaxiNavigation Complete()
    {
        if (!ended || root is not { } row
            || parent is uint owner && owner != row.UniqueId)
            throw new InvalidDataException("没有取得所选机场的完整设施。");
        var navigation = new TaxiNavigation(airport, row.Latitude, row.Longitude,
            Ordered(points, row.Points), Ordered(parkings, row.Parkings), Ordered(paths, row.Paths),
            Ordered(names, row.Names));
        if (!navigation.Edges.Any(edge => edge.Routable))
            throw new InvalidDataException("该机场未返回可连通的滑行道。");
        return navigation;
    }

    private static T[] Ordered<T>(Dictionary<int, T> items, int count)
    {
        // Matching the count is not enough on its own: with count 3 and keys 0, 1 and 3, index 2
        // is missing and the method throws.
        if (items.Count != count) throw new InvalidDataException("机场设施列表未完整返回。");
        var result = new T[count];
        for (var i = 0; i < count; i++)
            if (!items.TryGetValue(i, out result[i]))
                throw new InvalidDataException("机场设施列表索引存在缺口。");
        return result;
    }

    private static string Name(ReadOnlySpan<byte> source)
    {
        var end = source.IndexOf((byte)0);
        var text = Encoding.ASCII.GetString(end < 0 ? source : source[..end]).Trim();
        // Any character other than an ASCII letter, a digit, a space or a hyphen turns the whole
        // name into an empty string.
        return text.All(c => char.IsAsciiLetterOrDigit(c) || c is ' ' or '-') ? text : "";
    }

    private static TaxiPosition Position(ReadOnlySpan<byte> data)
        => new(F32(data, 0), F32(data, 4));

    private static int Count(ReadOnlySpan<byte> data, int offset)
    {
        var value = U32(data, offset);
        if (value > MaxList) throw new InvalidDataException("机场设施列表超出支持范围。");
        return (int)value;
    }

    private static uint U32(ReadOnlySpan<byte> data, int offset)
        => BinaryPrimitives.ReadUInt32LittleEndian(data[offset..]);

    private static int I32(ReadOnlySpan<byte> data, int offset)
        => BinaryPrimitives.ReadInt32LittleEndian(data[offset..]);

    private static float F32(ReadOnlySpan<byte> data, int offset)
        => BinaryPrimitives.ReadSingleLittleEndian(data[offset..]);

    private sealed record AirportRow(uint UniqueId, double Latitude, double Longitude,
        int Points, int Parkings, int Paths, int Names);
}
