/*
 * Shows an already formatted chat line on each receiving machine by writing it to the default info
 * log.
 */
using System.Buffers;
using Ellatix.Logging;
using MemoryPack;

namespace DORDEREN.Networking.Messages;

/// <inheritdoc />
[MemoryPackable]
public partial class DisplayChatMessage: GameMessage
{
    /// <summary>
    ///     Message to display.
    /// </summary>
    [BrotliStringFormatter]
    public string Message;
    
    /// <inheritdoc />
    [MemoryPackConstructor]
    protected DisplayChatMessage()
    {
        
    }

    /// <inheritdoc />
    public DisplayChatMessage(string message) : base(GameMessageId.FilteredChatMessage)
    {
        Message = message;
    }

    /// <inheritdoc />
    public override void Execute()
    {
        // Logged only if set, so a null line produces no output.
        if (Message != null) DefaultCategory.Log.Info(Message);
    }
}
