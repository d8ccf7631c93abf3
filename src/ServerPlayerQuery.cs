/*
 * Asks a game server over UDP for its player count with the Source engine info query, returning
 * null when no reply arrives within 750 ms or the reply can't be parsed. A 9-byte challenge reply
 * makes it resend the query once with the challenge appended. Cancellation by the caller still
 * propagates as an exception.
 */
using System.Net;
using System.Net.Sockets;

namespace BrireZa.Core;

internal static class ServerPlayerQuery
{
    private static readonly byte[] InfoRequest = [
        0xff, 0xff, 0xff, 0xff, .. "TSource Engine Query\0"u8];

    public static async Task<int?> ReadCountAsync(IPEndPoint endpoint, CancellationToken ct) { using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct); linked.CancelAfter(TimeSpan.FromMilliseconds(750)); var token = linked.Token; try { using var client = new UdpClient(AddressFamily.InterNetwork); client.Client.Bind(new IPEndPoint(IPAddress.Any, 0)); client.Connect(endpoint); await client.SendAsync(InfoRequest, token).ConfigureAwait(false); var reply = (await client.ReceiveAsync(token).ConfigureAwait(false)).Buffer; if (reply.Length == 9 && IsReply(reply, 0x41)) { var request = InfoRequest.Concat(reply.AsSpan(5, 4).ToArray()).ToArray(); await client.SendAsync(request, token).ConfigureAwait(false); reply = (await client.ReceiveAsync(token).ConfigureAwait(false)).Buffer; } return ReadCount(reply); } catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; } catch (SocketException) { ct.ThrowIfCancellationRequested(); return null; } }

    /// <summary>
    /// A reply starts with the same four 0xFF bytes as the request, followed by a one-byte type.
    /// </summary>
    private static bool IsReply(ReadOnlySpan<byte> reply, byte type) => reply.Length >= 5 && reply[..4].SequenceEqual(InfoRequest.AsSpan(0, 4)) && reply[4] == type;

    private static int? ReadCount(ReadOnlySpan<byte> reply)
    {
        if (reply.Length < 6 || !IsReply(reply, 0x49)) return null;
        // Skips the four-byte header, the type byte and the protocol byte.
        var rest = reply[6..];
        // Steps past four zero-terminated strings in turn, failing if any terminator is missing.
        for (var i = 0; i < 4; i++)
        {
            var stop = rest.IndexOf((byte)0);
            if (stop < 0) return null;
            rest = rest[(stop + 1)..];
        }
        // A two-byte field follows the strings, so rest[2] is the player count byte.
        return rest.Length >= 10 ? rest[2] : null;
    }
}
