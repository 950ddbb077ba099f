/*
 * A TextureException for KTX failures, optionally carrying the library error code; it is null when
 * no code is given.
 */
using Ellatix.KtxApi;

namespace Ellatix.TextureApi.Ktx;

public class KtxTextureException : TextureException
{
    public KtxTextureException(string message, KtxErrorCode? errorCode = null) : base(message)
    {
        ErrorCode = errorCode;
    }

    public KtxErrorCode? ErrorCode { get; }
}
