/*
 * Guard methods that return silently when their check holds and otherwise throw a specific
 * exception. The exception types are defined here too, and their messages embed the header code,
 * byte counts and a caller-chosen label for the kind of message.
 */
using System;

using Valvalix.HardwareAPI.Protocol;


namespace Valvalix.HardwareAPI.Runtime
{
  public static class Assert
  {
    /// <summary>
    /// Throws only when required exceeds maximum, so data that exactly fills the buffer passes.
    /// With maximum 64, required 64 passes and required 65 throws.
    /// </summary>
    public static void DataBytesWillFitInBuffer
    (byte headerCode, int maximum, int required, string messageClass = "Message")
    { if (required > maximum) throw new DataBytesOutOfRangeException(headerCode, maximum, required, messageClass); }

    /// <summary>
    /// Accepts any length at or above minimum, so only data shorter than minimum throws.
    /// </summary>
    public static void MessageLengthIsSufficient
    (int minimum, int actual, string messageClass = "Message")
    { if (actual < minimum) throw new InsufficientMessageLengthException(minimum, actual, messageClass); }


    /// <summary>
    /// A null type is what a header-code table holds for a code with no defined message, so null
    /// here means the code is unknown.
    /// </summary>
    public static void MessageTypeIsDefined
    (byte headerCode, MessageType messageType, string messageClass = "Message")
    { if (messageType is null) throw new MessageTypeNotFoundException(headerCode, messageClass); }

    public static void ResponseTypeIsExpected
    (byte expected, byte actual)
    { if (actual != expected) throw new ResponseTypeException(expected, actual); }
  }


  public class DataBytesOutOfRangeException
    : Exception
  {
    /// <summary>
    /// The X4 format pads the byte to four hex digits, so header code 0x1F prints as 0x001F.
    /// </summary>
    public DataBytesOutOfRangeException(byte headerCode, int maximum, int required, string messageClass)
      : base($"{messageClass} type 0x{headerCode:X4} requires {required} bytes of data, "
           + $"but the allocated buffer can only hold {maximum}.")
    {
    }
  }

  public class InsufficientMessageLengthException
    : Exception
  {
    public InsufficientMessageLengthException(int minimum, int actual, string messageClass)
      : base($"{messageClass} length mismatch. Expected at least {minimum} bytes of data, got {actual}.")
    {
    }
  }

  public class MessageTypeNotFoundException
    : Exception
  {
    public MessageTypeNotFoundException(byte headerCode, string messageClass)
      : base($"{messageClass} type not found for header code 0x{headerCode:X4}.")
    {
    }
  }

  public class ResponseTypeException
    : Exception
  {
    public ResponseTypeException(byte expected, byte actual)
      : base($"Unexpected response header. Expected 0x{expected:X4} bytes of data, got 0x{actual:X4}.")
    {
    }
  }
}
