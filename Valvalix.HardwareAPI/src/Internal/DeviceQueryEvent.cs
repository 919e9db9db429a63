/*
 * An immutable value that reports the outcome of one device query. It holds the exploring agent,
 * the query flags and the info source. A found result also carries the response header code and
 * device info, and optionally extended info, whether the cache was written, and response times.
 * None builds an event with only the first three fields. The public constructor builds a found
 * event, choosing between Found and FoundWithExtendedInfo by whether extended info was supplied.
 */
using System;
using System.Collections.Generic;
using Valvalix.HardwareAPI.Interop;
using Valvalix.HardwareAPI.Protocol.V3;
using Valvalix.HardwareAPI.Runtime.Generated;

namespace Valvalix.HardwareAPI.Internal
{
  public struct DeviceQueryEvent
  {
    public static DeviceQueryEvent None(EndpointExplorer.Agent agent, DeviceQueryFlags flags, DeviceInfoSource source) => new DeviceQueryEvent(agent, flags, source, DeviceQueryResult.None);

    public EndpointExplorer.Agent agent => m_Agent;
    readonly EndpointExplorer.Agent m_Agent;

    public DeviceQueryFlags flags => m_QueryFlags;
    readonly DeviceQueryFlags m_QueryFlags;

    public DeviceInfoSource source => m_Source;
    readonly DeviceInfoSource m_Source;

    public DeviceQueryResult result => m_Result;
    readonly DeviceQueryResult m_Result;

    public Runtime.Generated.HeaderCode responseHeaderCode => m_ResponseHeaderCode;
    readonly Runtime.Generated.HeaderCode m_ResponseHeaderCode;

    public DeviceInfo deviceInfo => m_DeviceInfo;
    readonly DeviceInfo m_DeviceInfo;

    public ExtendedDeviceInfo? extendedDeviceInfo => m_ExtendedDeviceInfo;
    readonly ExtendedDeviceInfo? m_ExtendedDeviceInfo;

    public bool didWriteToCache => m_DidWriteToCache;
    readonly bool m_DidWriteToCache;

    /// <summary>
    /// True only for the two found results, so None counts as negative.
    /// </summary>
    public bool wasPositive => result == DeviceQueryResult.Found || result == DeviceQueryResult.FoundWithExtendedInfo;

    public IReadOnlyList<TimeSpan> responseTimes => m_ResponseTimes;
    readonly IReadOnlyList<TimeSpan> m_ResponseTimes;

    /// <summary>
    /// Sets every readonly field to an empty value, so the other constructors only assign what they
    /// supply.
    /// </summary>
    DeviceQueryEvent(EndpointExplorer.Agent agent, DeviceQueryFlags flags, DeviceInfoSource source)
    {
      m_Agent = agent;
      m_QueryFlags = flags;
      m_Source = source;

      m_Result = DeviceQueryResult.None;
      m_ResponseHeaderCode = default;
      m_DeviceInfo = default;
      m_ExtendedDeviceInfo = default;
      m_DidWriteToCache = false;
      m_ResponseTimes = null;
    }

    DeviceQueryEvent(EndpointExplorer.Agent agent, DeviceQueryFlags flags, DeviceInfoSource source, DeviceQueryResult result)
      : this(agent, flags, source)
    {
      m_Result = result;
    }

    public DeviceQueryEvent(EndpointExplorer.Agent agent, DeviceQueryFlags flags, DeviceInfoSource source, Runtime.Generated.HeaderCode responseHeaderCode, DeviceInfo deviceInfo, ExtendedDeviceInfo? extendedDeviceInfo = default, bool didWriteToCache = false, List<TimeSpan> responseTimes = null)
      : this(agent, flags, source)
    {
      // For example, extendedDeviceInfo = null gives Found, and any value gives
      // FoundWithExtendedInfo.
      m_Result = extendedDeviceInfo.HasValue ? DeviceQueryResult.FoundWithExtendedInfo : DeviceQueryResult.Found;
      m_ResponseHeaderCode = responseHeaderCode;
      m_DeviceInfo = deviceInfo;
      m_ExtendedDeviceInfo = extendedDeviceInfo;
      m_DidWriteToCache = didWriteToCache;
      // The caller's list is kept as given, not copied, and stays null when none is passed.
      m_ResponseTimes = responseTimes;
    }
  }
}
