/*
 * Sends one request and returns the parsed reply over the underlying byte stream. The request
 * writer is looked up by the header code the caller passes in, and the response reader by the
 * header byte that actually arrives. For this reason both tables must be loaded before SendReceive
 * is called.
 */
using System.IO;


namespace Valvalix.HardwareAPI.Runtime
{
  public class GenericConnection
    : ProtocolDefinedConnection
  {
    private IMessageReader[] m_MessageReaderTable;
    private IMessageWriter[] m_MessageWriterTable;


    public GenericConnection(Stream stream, int bufferLength)
      : base(stream, bufferLength) {}


    public void LoadMessageReaderTable(IMessageReader[] table)
    { m_MessageReaderTable = table; }

    public void LoadMessageWriterTable(IMessageWriter[] table)
    { m_MessageWriterTable = table; }


    public TResponseData SendReceive<TRequestData, TResponseData>(byte headerCode, in TRequestData requestData)
      where TRequestData : struct
      where TResponseData : struct
    {
      WriteHeaderByte(headerCode);

      var                      requestWriter = m_MessageWriterTable[headerCode] as IMessageWriter<TRequestData>;
      requestWriter.Write(sendStreamWriter, requestData);
      Send();

      int bufferIndex = 0;
      // The received header byte is stored at receive-buffer index 0, so the data bytes that
      // follow are read starting at offset 1.
      headerCode      = ReceiveHeaderByte(bufferIndex);
      bufferIndex     = 1;

      ReceiveDataBytes(bufferIndex);

      var responseReader = m_MessageReaderTable[headerCode] as IMessageReader<TResponseData>;
      responseReader.Read(receiveStreamReader, out var responseData);

      return responseData;
    }
  }
}
