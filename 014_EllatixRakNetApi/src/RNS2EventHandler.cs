namespace Ellatix.RakNetApi;

/// <summary>
/// Native socket event handler, only ever seen through a pointer.
/// </summary>
public struct RNS2EventHandler;
