namespace Ellatix.FmodApi.Studio;

/// <summary>
/// Flags that control Bank loading behavior
/// </summary>
[Flags]
public enum LoadBankFlags : uint
{
    /// <summary>
    /// Normal is 0; the other flags are separate bits.
    /// </summary>
    Normal = 0x00000000,  /* Standard behavior. */
    NonBlocking = 0x00000001,  /* Non-blocking behavior. Use Bank::getLoadingState to query the state of the load operation. */
    /// <summary>
    /// Decompressing uses more memory, in exchange for less decoding work at playback time.
    /// </summary>
    DecompressSamples = 0x00000002,  /* Decompress all compressed sample data from 

this bank.  Use _Bank::Bank\_LoadSampleData_ and _Bank::Bank\_UnloadSampleData_ to control sample data loading and unloading for this bank. */
    Unencrypted = 0x00000004,  /* Normally each file is expected to have encrypted data. This flag specifies the file is unencrypted and doesn't require decryption. */
}
