using System.Runtime.InteropServices;

namespace Calmebex.Protection;

/// Consults the local resolver through <c>dnsapi.dll</c> without sending any query over the network, so only local entries such as <c>hosts</c> answer.
public static partial class LocalResolver
{
    private const ushort TypeA = 0x0001;
    /// <c>DNS_QUERY_NO_WIRE_QUERY</c>: does not transmit anything.
    private const uint NoWireQuery = 0x00000010;
    private const int FreeRecordList = 1;

    [LibraryImport("dnsapi.dll", EntryPoint = "DnsRecordListFree")]
    private static partial void DnsRecordListFree(nint list, int freeType);

    [LibraryImport("dnsapi.dll", EntryPoint = "DnsQuery_W", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int DnsQuery(string name, ushort type, uint options, nint extra, out nint results, nint reserved);

    /// Addresses A known by the local resolver. Returns an empty array when the host has no entry or the query fails.
    public static System.Net.IPAddress[] QueryA(string host)
    {
        // The no-wire flag limits the answer to local sources such as hosts and the cache; any
        // nonzero status is treated as no entry.
        int status = DnsQuery(host, TypeA, NoWireQuery, nint.Zero, out nint list, nint.Zero);
        if (status != 0 || list == nint.Zero)
        {
            return Array.Empty<System.Net.IPAddress>();
        }

        try
        {
            var addresses = new List<System.Net.IPAddress>();
            // DNS_RECORD header: next pointer, name pointer, type, data length, flags, TTL and reserved, then Data.
            // The IPv4 address lies in the first four bytes of Data.
            int dataOffset = IntPtr.Size * 2 + 16;
            // The first field of each record is the next pointer, so reading at offset 0 walks the
            // list until null.
            for (nint entry = list; entry != nint.Zero; entry = Marshal.ReadIntPtr(entry))
            {
                // The type field directly follows the two pointers.
                ushort type = (ushort)Marshal.ReadInt16(entry, IntPtr.Size * 2);
                if (type != TypeA)
                {
                    continue;
                }

                int address = Marshal.ReadInt32(entry, dataOffset);
                // The address is kept in network byte order, so the bytes of the int read on a
                // little-endian machine go to IPAddress in the right order.
                addresses.Add(new System.Net.IPAddress(BitConverter.GetBytes(address)));
            }

            return addresses.ToArray();
        }
        finally
        {
            // The list comes from dnsapi and is returned to it even when reading a record throws.
            DnsRecordListFree(list, FreeRecordList);
        }
    }
}
