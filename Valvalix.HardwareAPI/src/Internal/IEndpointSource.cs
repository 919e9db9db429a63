using System.Collections.Generic;

namespace Valvalix.HardwareAPI.Internal
{
    /// <summary>
    /// Returns true when the endpoint together with its reported info should be accepted.
    /// </summary>
    public delegate bool DeviceEvaluator(IEndpoint endpoint, DeviceInfo deviceInfo);

    /// <summary>
    /// Records where device info came from; Mixed means some fields came from the cache and some
    /// from the endpoint.
    /// </summary>
    public enum DeviceInfoSource 
        : byte
    {
        None = 0,

        Cache,

        Endpoint,

        Mixed
    }

    /// <summary>
    /// Bit flags meant to be combined; Any is the same as setting both Endpoint and Cache.
    /// </summary>
    public enum DeviceQueryFlags
        : byte
    {
        Endpoint = 1 << 0,

        Cache = 1 << 1,

        Any = Endpoint | Cache,

        /// <summary>
        /// Force and ForceExtended are separate bits, so the basic and extended queries can each be
        /// forced on their own.
        /// </summary>
        Force = 1 << 2,

        ForceExtended = 1 << 3,

        DontUpdateCache = 1 << 4,

        /// <summary>
        /// Skip the query for extended device information, if supported.
        /// </summary>
        SkipExtended = 1 << 5
    }

    public enum DeviceQueryResult
    {
        None,

        Found,

        FoundWithExtendedInfo
    }

    public interface IEndpointSource
    {
        string addressNamespace { get; }

        IEnumerable<IEndpoint> GetEndpoints();

        bool IsValid(string address);

        bool IsAvailable(string address);

        bool TryGetEndpoint(string address, out IEndpoint endpoint);
    }

    public interface IEndpointSource<TEndpoint>
        : IEndpointSource
    {
        /// <summary>
        /// Hides the non-generic GetEndpoints, so callers holding the base interface get IEndpoint
        /// items instead.
        /// </summary>
        new IEnumerable<TEndpoint> GetEndpoints();

        /// <summary>
        /// Returns a value indicating whether the specified address is a valid endpoint address of supported endpoint type.
        /// </summary>
        bool TryGetEndpoint(string address, out TEndpoint endpoint);
    }
}
