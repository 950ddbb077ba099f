/*
 * Carries a server's answer to a join request: acceptance, a text, a dedicated flag, the player
 * list and the universe. The sending constructor turns the universe into bytes through XmlHelper
 * and the universe serializer, and MemoryPack writes those bytes Brotli-compressed. The receiver
 * rebuilds the universe from them on the first read of UniverseData.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using DORDEREN;
using Ellatix.Logging;
using MemoryPack;
using MemoryPack.Compression;

namespace DORDEREN.Networking.Messages;

[MemoryPackable]
public partial class JoinGameResponseMessage : GameMessage
{
    public delegate void ExecuteHandler(JoinGameResponseMessage message);

    public static event ExecuteHandler MessageExecutionHandler;

    public bool Accepted;

    [BrotliStringFormatter(CompressionLevel.Fastest, 22, 134217728)]
    public string Message;

    public bool IsDedicated;

    public List<KeyValuePair<ClientId, PlayerInfo>> Players;

    [MemoryPackInclude]
    [BrotliFormatter(CompressionLevel.Fastest, 22, 134217728)]
    private byte[] _data;

    private UniverseData _universeData;

    [MemoryPackIgnore]
    public UniverseData UniverseData
    {
        get
        {
            if (_universeData != null)
            {
                return _universeData;
            }
            // Instances built by MemoryPack hold only _data, so the universe is parsed here once
            // and cached; a sender-built instance returns the object it was given.
            _universeData = UniverseData.LoadFrom(new BinaryReader(new MemoryStream(_data)));
            return _universeData;
        }
    }

    [MemoryPackConstructor]
    protected JoinGameResponseMessage()
        : base(GameMessageId.JoinGameResponse)
    {
    }

    public JoinGameResponseMessage(bool accepted, string message, UniverseData universeData)
        : base(GameMessageId.JoinGameResponse)
    {
        Accepted = accepted;
        Message = message;
        _universeData = universeData;
        using (MemoryStream data = new MemoryStream())
        {
            _data = XmlHelper.SerializeWithoutNaN(GameSaves.UniverseSerializer, universeData, data, false).ToArray();
        }
    }

    public override void Execute()
    {
        // Does nothing when no handler is subscribed.
        MessageExecutionHandler?.Invoke(this);
    }
}
