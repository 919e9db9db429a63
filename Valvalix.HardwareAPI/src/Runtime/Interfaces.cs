/*
 * Declares the contracts the runtime is built on. A bus exposes a stream, and readers and writers
 * move one message's fields through a BinaryReader or BinaryWriter. Controllers update a state
 * struct from a connection, and a loop carries duration, frequency and pause settings.
 */
using System;
using System.IO;


namespace Valvalix.HardwareAPI.Runtime
{
  public interface IMessageBus : IDisposable
  {
    Stream stream { get; }
  }

  public interface IMessageReader
  {
    void Read(in BinaryReader reader);
  }

  public interface IMessageReader<T>
    : IMessageReader
  {
    T data
    { get; }

    void Read(in BinaryReader reader, out T data);
  }

  public interface IMessageWriter
  {
    void Write(in BinaryWriter writer);
  }

  public interface IMessageWriter<T>
    : IMessageWriter
  {
    T data
    { get; set; }

    void Write(in BinaryWriter writer, in T data);
  }

  public interface IController
  {
  }

  public interface IController<TConnection, TState>
    : IController, IDisposable
    where TConnection : IMessageBus
    where TState      :  struct
  {
    /// <summary>
    /// State is passed by ref, so the controller changes the caller's struct in place rather than a
    /// copy.
    /// </summary>
    void Update(in TConnection connection, ref TState state);
  }


  public interface ILoop
  {
    System.TimeSpan defaultDuration { get; }
    System.TimeSpan    minDuration { get; }
    System.TimeSpan    maxDuration { get; }
    System.TimeSpan       duration { get; set; }

    double targetFrequency { get; set; }
    double actualFrequency { get; }

    bool paused { get; set; }

    bool Diff(ref long loops);
  }
}
