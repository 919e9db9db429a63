/*
 * Keeps device data per endpoint in four tables: the response header code, the basic device info,
 * the extended device info and where the info came from. A QueryHandle gathers one query handle
 * from each table and releases them together. The handles are taken in a fixed order and pushed on
 * a stack, so any release, whether after a failure in the constructor or on dispose, runs in
 * reverse order. Each call to GetQueryHandle makes a new handle that the caller must dispose.
 */
using System;
using System.Collections.Generic;
using Valvalix.HardwareAPI.Interop;
using Valvalix.HardwareAPI.Protocol.V3;
using Valvalix.HardwareAPI.Runtime;
using Valvalix.HardwareAPI.Runtime.Generated;
using Newtonsoft.Json;

namespace Valvalix.HardwareAPI.Internal
{
  public class DeviceDatabase : Database
  {
    /// <summary>
    /// Lazily created on first access without locking; two threads reading it at the same moment
    /// may each build an instance, but only the first one published is kept and returned.
    /// </summary>
    public static DeviceDatabase defaultInstance => System.Threading.LazyInitializer.EnsureInitialized(ref s_DefaultInstance);
    static DeviceDatabase s_DefaultInstance;

    public struct Schema
    {
      public Table<IEndpoint, Runtime.Generated.HeaderCode> responseHeaderCode;
      public Table<IEndpoint, DeviceInfo> deviceInfo;
      public Table<IEndpoint, ExtendedDeviceInfo> extendedDeviceInfo;
      public Table<IEndpoint, DeviceInfoSource> source;
    }

    public Schema schema => m_Schema;
    Schema m_Schema;

    public DeviceDatabase()
    {
      m_Schema = new Schema()
      {
        responseHeaderCode = new Table<IEndpoint, Runtime.Generated.HeaderCode>(),
        deviceInfo = new Table<IEndpoint, DeviceInfo>(),
        extendedDeviceInfo = new Table<IEndpoint, ExtendedDeviceInfo>(),
        source = new Table<IEndpoint, DeviceInfoSource>(),
      };
    }

    /// <summary>
    /// Every call takes fresh handles on all four tables, so dispose each one to release them.
    /// </summary>
    public QueryHandle GetQueryHandle() => new QueryHandle(m_Schema);

    public class QueryHandle : Runtime.Disposable
    {
      /// <summary>
      /// The handles are kept in the order they were taken, so popping releases them last-taken
      /// first.
      /// </summary>
      Stack<IDisposable> m_QueryHandles;

      public Table<IEndpoint, Runtime.Generated.HeaderCode>.QueryHandle responseHeaderCode { private set; get; }
      public Table<IEndpoint, DeviceInfo>.QueryHandle deviceInfo { private set; get; }
      public Table<IEndpoint, ExtendedDeviceInfo>.QueryHandle extendedDeviceInfo { private set; get; }
      public Table<IEndpoint, DeviceInfoSource>.QueryHandle source { private set; get; }
      
      internal QueryHandle(Schema schema)
      {
        m_QueryHandles = new Stack<IDisposable>();

        try
        {
          // Each handle is pushed as soon as it is taken, so a failure on a later table still
          // releases the earlier ones.
          m_QueryHandles.Push(responseHeaderCode = schema.responseHeaderCode.GetQueryHandle());
          m_QueryHandles.Push(deviceInfo = schema.deviceInfo.GetQueryHandle());
          m_QueryHandles.Push(extendedDeviceInfo = schema.extendedDeviceInfo.GetQueryHandle());
          m_QueryHandles.Push(source = schema.source.GetQueryHandle());
        }
        catch (Exception e)
        {
          DisposeQueryHandles();
          throw e;
        }
      }

      void DisposeQueryHandles()
      {
        // Release order is source, extendedDeviceInfo, deviceInfo, then responseHeaderCode.
        while (m_QueryHandles.Count > 0)
        {
          var disposable = m_QueryHandles.Pop();
          disposable.Dispose();
        }
      }

      protected override void PerformDispose()
      {
        try
        {
          DisposeQueryHandles();
        }
        finally
        {
          // The base dispose runs even if releasing a table handle throws.
          base.PerformDispose();
        }
      }
    }
  }
}
