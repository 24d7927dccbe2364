/*
 * The two roles in a Noise handshake and the reasons a decrypt can fail, where None means no
 * failure.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Channels;
using RALRAREX.Networking.Internal;

namespace RALRAREX.Networking.Security;

public enum NoiseRole
{
    Initiator,
    Responder
}

public enum NoiseDecryptFailureReason
{
    None,
    NotEstablished,
    PayloadTooShort,
    NonceReusedOrOutOfOrder,
    AuthFailed
}
