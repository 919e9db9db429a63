/*
 * Finds hardware endpoints, asks each one for its device information, and keeps the results in
 * per-endpoint agents and in a shared device database. An EndpointExplorer owns one Group for each
 * registered endpoint source. A Group's Scan creates an Agent for every address found in the
 * system cache or offered by the source, and reuses any agent already held for that endpoint. Each
 * Agent answers a poll from its own fields, from the system cache read through a
 * SystemInformationReader, or by connecting and exchanging discovery messages, and then raises
 * poll events. The explorer handles each group's onPollCache and onPollEndpoint events by writing
 * accepted results into the database. Public members take disposedMutex before the object's own
 * mutex, and every poll runs under the agent's mutex, so an agent handles one query at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valvalix.HardwareAPI.Interop;
using Valvalix.HardwareAPI.Runtime;
using Valvalix.HardwareAPI.Runtime.Generated;

namespace Valvalix.HardwareAPI.Internal
{
    // long-lived and thread-safe, handles caching
    public sealed partial class EndpointExplorer : EndpointEventScope
    {
        public partial class Agent : EndpointEventScope, IFaultable
        {
            /// <summary>
            /// Default wait in milliseconds. Endpoint requests add 100 ms on top, so with this
            /// default each message exchange gets 1100 ms before it counts as unanswered.
            /// </summary>
            internal const int DEFAULT_TIMEOUT_MS = 1000;
            /// <summary>
            /// Passed to WithDefault at the top of Poll, which gives the fallback used when the
            /// caller's flags leave the choice open.
            /// </summary>
            internal const DeviceQueryFlags DEFAULT_FLAGS = DeviceQueryFlags.Any;

            /// <summary>
            /// Null for agents built with the public constructor, which passes no group.
            /// </summary>
            public Group group { get; }
            public IEndpoint endpoint { get; }

            public System.Exception exception { get; }

            /// <summary>
            /// The disposal lock is taken first. After disposal the field is read without the agent
            /// mutex. Before disposal the mutex makes the read wait for any poll in progress, so it
            /// sees the value that poll leaves behind.
            /// </summary>
            public DeviceInfoSource source
            {
            	get
            	{
            		lock (disposedMutex)
            		{
            			if (disposed)
            				return m_Source;

	            		lock (m_Mutex)
	            			return m_Source;
	            	}
	            }
	        }

            /// <summary>
            /// Header code of the last accepted answer, whether it came from the cache or from the
            /// device. It stays null until a poll succeeds. Reads use the same locking as source.
            /// </summary>
            public HeaderCode? responseHeaderCode
            {
            	get
            	{
            		lock (disposedMutex)
            		{
            			if (disposed)
            				return m_ResponseHeaderCode;

	            		lock (m_Mutex)
	            			return m_ResponseHeaderCode;
	            	}
	            }
	        }

            /// <summary>
            /// Both internal poll paths test HasValue on the backing field to answer an unforced
            /// poll from memory, without touching the cache or the device.
            /// </summary>
            public DeviceInfo? deviceInfo
            {
            	get
            	{
            		lock (disposedMutex)
            		{
            			if (disposed)
            				return m_DeviceInfo;

	            		lock (m_Mutex)
	            			return m_DeviceInfo;
	            	}
	            }
	        }

            /// <summary>
            /// Only a successful read assigns the backing field. A later failed extended exchange
            /// therefore leaves an earlier value in place, because the catch blocks set only the
            /// output.
            /// </summary>
            public ExtendedDeviceInfo? extendedDeviceInfo
            {
            	get
            	{
            		lock (disposedMutex)
            		{
            			if (disposed)
            				return m_ExtendedDeviceInfo;

	            		lock (m_Mutex)
	            			return m_ExtendedDeviceInfo;
	            	}
	            }
	        }

	        /// <summary>
	        /// Unlike the other accessors, this one skips the disposal lock and always takes the
	        /// agent mutex. It is null until an endpoint poll succeeds, and after that holds one
	        /// elapsed time per answered request, in send order.
	        /// </summary>
	        public IReadOnlyList<TimeSpan> responseTimes
	        {
	        	get
	        	{
	        		lock (m_Mutex)
	        			return m_ResponseTimes;
	        	}
	        }

            private HeaderCode? m_ResponseHeaderCode;
            private DeviceInfo? m_DeviceInfo;
            private ExtendedDeviceInfo? m_ExtendedDeviceInfo;

            /// <summary>
            /// Bits are added with |= and nothing here clears them. After a cache hit and a device
            /// answer it carries both Cache and Endpoint.
            /// </summary>
            private DeviceInfoSource m_Source;

            /// <summary>
            /// Each successful endpoint poll replaces this list; it is never appended to.
            /// </summary>
            private List<TimeSpan> m_ResponseTimes;

            private SystemInformationReader m_SystemInformationReader;

            /// <summary>
            /// Serialises polls and state reads on this agent. Wherever both locks are held, it is
            /// taken after disposedMutex.
            /// </summary>
            private object m_Mutex;

            /// <summary>
            /// The group and token go to the EndpointEventScope base. GetOrCreateAgent is the
            /// caller that passes the group's token here.
            /// </summary>
            internal Agent(
            	Group group,
            	IEndpoint endpoint,
            	SystemInformationReader systemInformationReader,
            	CancellationToken cancellationToken)
            	: base(group, cancellationToken)
            {
                this.group = group;
                this.endpoint = endpoint;

                this.m_SystemInformationReader = systemInformationReader;

                this.m_Mutex = new object();
            }

            /// <summary>
            /// Builds a standalone agent with no group, the default system-information reader, and
            /// a token that never cancels.
            /// </summary>
            public Agent(IEndpoint endpoint)
            	: this(
            		null,
            		endpoint,
            		SystemInformationReader.defaultReader,
            		CancellationToken.None)
            { }

            /// <summary>
            /// Returns true with an open connection that the caller must dispose. On false the
            /// caller gets no open connection, and any connection object that was created has
            /// already been disposed.
            /// </summary>
            private bool PingInternal(out IConnection connection)
            {
            	// Ensure disposal in case of exception
                connection = null;

                try
                {
					// 1. Connect
                    connection = endpoint.Connect();
					// 2. Did connect succeed?
					//    This ensures all checks are performed immediately regardless
					//    of lazy loading. A connection that did not open is disposed
					//    here, so only an open one reaches the caller.
					if (connection.status == ConnectionStatus.Open)
						return true;
					// Disposing here keeps a connection that did not open from leaking, because
					// PollEndpointInternal takes ownership only after a true result.
					connection.Dispose();
					connection = null;
					return false;
                }
                catch (Exception e)
                {
                	// Connect has failed, meaning the device is unavailable.
                	// Cleanup
                	connection?.Dispose();
                	// Any exception from Connect or from reading status counts as an unavailable
                	// device and is not rethrown.
                	return false;
                }
            }

            // Try to connect to the endpoint.
            // On success returns a new connection to the endpoint.
            public bool Ping(out IConnection connection)
            {
                // The connection is handed over open and the agent does not keep it, so the caller
                // must dispose it.
                lock (disposedMutex)
                {
                    ThrowIfDisposed();

                    lock (m_Mutex)
                        return PingInternal(out connection);
                }
            }
            // Try to connect to the endpoint.
            public bool Ping()
            {
            	lock (disposedMutex)
            	{
            		ThrowIfDisposed();

            		lock (m_Mutex)
            		{
		                // Only reachability matters here, so any returned connection is closed at
		                // once.
		                bool pingResult = PingInternal(out IConnection disposeConn);
		                disposeConn?.Dispose();
		                return pingResult;
		            }
		        }
            }

            /// <summary>
            /// Tries memory first, then the system cache. On a cache hit it copies the entry into
            /// the agent's fields and sets the Cache source bit. The caller must hold m_Mutex. With
            /// force set, only the memory step is skipped and the system cache is still read, so
            /// force never reaches the device from here.
            /// </summary>
            private bool PollCacheInternal(
            	out HeaderCode responseHeaderCode,
            	out DeviceInfo deviceInfo,
            	out ExtendedDeviceInfo? extendedDeviceInfo,
            	bool force)
            {
				// 1. Is the GUID already in cache?
            	if (!force && m_DeviceInfo.HasValue)
            	{
            		// Both fill paths assign m_DeviceInfo and m_ResponseHeaderCode together, so a
            		// present device info comes with a header code here.
            		responseHeaderCode = m_ResponseHeaderCode.Value;
            		deviceInfo = m_DeviceInfo.Value;
            		extendedDeviceInfo = m_ExtendedDeviceInfo;
            		
            		return true;
            	}
				
				// 2. Check if cache contains important device info
				if (InteropUtility.TryGetCacheEntry(
					m_SystemInformationReader,
					endpoint,
					out CacheEntry cacheEntry))
				{
					// The cached value is cast to HeaderCode. The only filtering by code happens
					// later, in WriteToDatabase.
					responseHeaderCode = (HeaderCode)cacheEntry.responseHeaderCode;
					m_ResponseHeaderCode = responseHeaderCode;

					deviceInfo = cacheEntry.deviceInfo;
					m_DeviceInfo = deviceInfo;

					extendedDeviceInfo = cacheEntry.extendedDeviceInfo;
					m_ExtendedDeviceInfo = extendedDeviceInfo;

					// Combined with |= so that an earlier Endpoint bit survives.
					m_Source |= DeviceInfoSource.Cache;
					return true;
				}

				// Placeholders for a miss; callers go by the return value, not these.
				responseHeaderCode = default;
				deviceInfo = default;
				extendedDeviceInfo = default;
				return false;
			}

            /// <summary>
            /// Raises OnPollCache and then OnPoll on both a hit and a miss, so listeners see every
            /// attempt. A miss carries an empty event from DeviceQueryEvent.None. The event's
            /// source is Cache even when the answer came from memory.
            /// </summary>
            public bool PollCache(
            	out DeviceQueryEvent evt,
            	bool force = false,
            	int millisecondsTimeout = DEFAULT_TIMEOUT_MS)
            {
            	lock (disposedMutex)
            	{
            		ThrowIfDisposed();

            		lock (m_Mutex)
            		{
		            	// The Cache flag records the kind of request in the event. Force is only a
		            	// marker here; the actual bypass is the force argument passed below.
		            	var flags = DeviceQueryFlags.Cache;
		            	if (force)
		            		flags |= DeviceQueryFlags.Force;
		            	
		            	if (PollCacheInternal(
		            		out var responseHeaderCode,
		            		out var deviceInfo,
		            		out var extendedDeviceInfo,
		            		force))
		            	{
		            		evt = new DeviceQueryEvent(
		            			this,
		            			flags,
		            			DeviceInfoSource.Cache,
		            			responseHeaderCode,
		            			deviceInfo,
		            			extendedDeviceInfo);
		            		RaiseOnPollCache(evt);
		            		RaiseOnPoll(evt);
		            		return true;
		            	}
		            	else
		            	{
			            	evt = DeviceQueryEvent.None(
			            		this,
			            		flags,
			            		DeviceInfoSource.Cache);
		            		RaiseOnPollCache(evt);
		            		RaiseOnPoll(evt);
		            		return false;
			            }
			        }
			    }
            }
            /// <summary>
            /// Runs the synchronous poll through the scope's Run helper and discards the event, so
            /// only the hit or miss result reaches the task. PollCache checks disposal again when
            /// the work runs.
            /// </summary>
            public Task<bool> PollCacheAsync(
            	bool force = false,
            	CancellationToken cancellationToken = default,
            	int millisecondsTimeout = DEFAULT_TIMEOUT_MS)
            {
            	lock (disposedMutex)
            	{
            		ThrowIfDisposed();
					
					return Run(
						t => PollCache(out _, force, DEFAULT_TIMEOUT_MS),
						cancellationToken);
				}
			}

            /// <summary>
            /// Blocks until the system-cache write finishes or the token cancels. The write itself
            /// runs with CancellationToken.None, so cancelling stops only the wait. A cancelled
            /// wait throws OperationCanceledException, which PollEndpointInternal turns into a
            /// failed poll even though the fields already hold the new device info.
            /// </summary>
            private void WriteToCache(
            	CancellationToken cancellationToken,
            	HeaderCode responseHeaderCode,
            	DeviceInfo deviceInfo,
            	ExtendedDeviceInfo? extendedDeviceInfo)
            {
            	Run(
            		t => InteropUtility.SetCacheEntry(
            			endpoint,
            			responseHeaderCode,
            			deviceInfo,
            			extendedDeviceInfo),
            		CancellationToken.None)
            		.Wait(cancellationToken);
            }

            /// <summary>
            /// Runs the request under a token linked to the caller's and waits up to
            /// millisecondsTimeout. The stopwatch reading is added to elapsed only when the result
            /// arrives in time. Example: PollEndpointInternal passes millisecondsTimeout + 100, so
            /// with the 1000 ms default a request still running at 1100 ms throws
            /// OperationCanceledException and adds no entry.
            /// </summary>
            private T Timeout<T>(
            	Func<CancellationToken, T> request,
            	CancellationToken cancellationToken,
            	int millisecondsTimeout,
            	IList<TimeSpan> elapsed)
            {
                // Started inside the task, so the reading covers the request itself and not the
                // time spent queued by Run.
                var sw = new System.Diagnostics.Stopwatch();

                CancellationTokenSource source =
					CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                var task = Run(
                	t => { try { sw.Start(); return request(t); } finally { sw.Stop(); } },
                	source.Token);
                // The linked source is released when the request ends, which can be after a
                // timeout has already thrown from here.
                task.ContinueWith(_ => source.Dispose());

                try
                {
					// A timed-out task keeps running. A faulted task rethrows wrapped in
					// AggregateException; a lone WriteException is unwrapped below so that the
					// caller's WriteException handler sees it, and other faults leave still
					// wrapped.
					if (task.Wait(millisecondsTimeout))
					{
						elapsed.Add(sw.Elapsed);
						return task.Result;
					}

                    // Thrown outside the task, so it is not wrapped and goes straight to the
                    // caller's OperationCanceledException handler.
                    throw new OperationCanceledException("The device did not respond in the allowed time.");
                }
                catch (AggregateException e)
                {
                	// Unwrap single exception type
                    if (e.InnerExceptions.Count == 1
                    	&& e.InnerExceptions[0] is WriteException we)
                       throw we;
                    
                    // May throw System.AggregateException
                    throw e;
                }
            }

            /// <summary>
            /// Connects, then sends a wake-up request unless skipStandard is set, then sends two
            /// extended requests unless skipExtended is set. It stores the results in the agent's
            /// fields and, if asked, in the system cache. The caller must hold m_Mutex. A timeout
            /// or WriteException on the wake-up step fails the whole poll, while the same failure
            /// on an extended step only leaves the extended info null. The one shown call with
            /// skipStandard set comes after a successful cache or memory read.
            /// </summary>
            private bool PollEndpointInternal(
            	CancellationToken cancellationToken,
            	out HeaderCode responseHeaderCode,
            	out DeviceInfo deviceInfo,
            	out ExtendedDeviceInfo? extendedDeviceInfo,
            	bool force,
            	bool writeToCache,
            	bool skipStandard,
            	bool skipExtended,
            	out bool didWriteToCache,
            	int millisecondsTimeout,
            	out List<TimeSpan> responseTimes)
            {
				// 1. Is the GUID already in cache?
            	if (!force && m_DeviceInfo.HasValue)
            	{
            		// An answer from memory opens no connection and writes no cache. Its response
            		// times are those of the last endpoint poll, which stay null if the data only
            		// ever came from the cache.
            		responseHeaderCode = m_ResponseHeaderCode.Value;
            		deviceInfo = m_DeviceInfo.Value;
            		extendedDeviceInfo = m_ExtendedDeviceInfo;
            		didWriteToCache = false;
            		responseTimes = m_ResponseTimes;

            		return true;
            	}

				// 2. Open connection
            	if (PingInternal(out IConnection connection))
            	{
					// The bus and the connection are disposed on every exit from this block,
					// including the returns from the catch blocks.
					using (connection)
					using (var messageBus = new DiscoveryMessageBus(connection.stream, millisecondsTimeout))
					{
						// Example: a full poll adds three entries. With skipExtended it adds at
						// most one, and with skipStandard plus the extended requests it adds two.
						responseTimes = new List<TimeSpan>(skipExtended ? 1 : 3);

		                try
		                {
							if (skipStandard)
							{
			                    // Reuses the stored values, so no wake-up request is sent and no
			                    // response time is added for it.
			                    responseHeaderCode = m_ResponseHeaderCode.Value;
			                    deviceInfo = m_DeviceInfo.Value;
			                }
			                else
			                {
								// 3. Send DeviceWakeupReq and await DeviceWakeupResp
			                    DiscoveryUtility.IngestDeviceWakeupResponse(
			                    	Timeout(
			                    		messageBus.SendDeviceWakeupRequest,
			                    		cancellationToken,
			                    		millisecondsTimeout + 100,
			                    		responseTimes),
			                    	out responseHeaderCode,
			                    	out deviceInfo);

				                // The fields update as soon as the wake-up answer is read, before
				                // the extended steps. A later failure in this method still leaves
				                // these values stored.
				                m_ResponseHeaderCode = responseHeaderCode;
				                m_DeviceInfo = deviceInfo;
				                m_Source |= DeviceInfoSource.Endpoint;
				            }

				            if (!skipExtended)
				            {
					            // Both extended answers must arrive. If the firmware request fails
					            // after the device-id request succeeded, nothing extended is
					            // stored, though the first request's time stays in the list.
					            try
					            {
					            	ExtendedDeviceInfo extendedInfo;
								    extendedInfo.deviceId = Timeout(
								    		messageBus.SendDeviceIdExtRequest,
							            	cancellationToken,
							            	millisecondsTimeout + 100,
							            	responseTimes).deviceId;
								    extendedInfo.firmwareVersionId = Timeout(
								    		messageBus.SendFirmwareVersionExtRequest,
							            	cancellationToken,
							            	millisecondsTimeout + 100,
							            	responseTimes).firmwareVersionId;
								    extendedDeviceInfo = extendedInfo;
								    m_ExtendedDeviceInfo = extendedDeviceInfo;
								}
								// Extended info not supported
								catch (OperationCanceledException e)
								{
									// A timeout here is taken to mean the device has no extended
									// support, not that the poll failed.
									extendedDeviceInfo = null;
								}
								catch (WriteException e)
								{
									extendedDeviceInfo = null;
								}
							}
							else
							{
								extendedDeviceInfo = null;
							}

							// The cache receives the extended info as resolved above, which may be
							// null, so a device without extended support is cached with standard
							// info only.
							if (writeToCache)
							{
								WriteToCache(
									cancellationToken,
									responseHeaderCode,
									deviceInfo,
									extendedDeviceInfo);
								didWriteToCache = true;
							}
							else
							{
								didWriteToCache = false;
							}

							// Kept for the responseTimes property and for later unforced polls.
							m_ResponseTimes = responseTimes;

		                    return true;
		                }
		                // Request failed, return false
		                catch (OperationCanceledException e)
		                {
		                	// Reached from a wake-up timeout, a cancelled cache-write wait or a
		                	// cancelled caller token. The times collected so far are dropped.
		                	responseHeaderCode = default;
		                	deviceInfo = default;
		                	extendedDeviceInfo = default;

		                	didWriteToCache = false;
		                	responseTimes = null;

		                    return false;
		                }
		                // Request failed, return false
		                catch (WriteException e)
		                {
		                	responseHeaderCode = default;
		                	deviceInfo = default;
		                	extendedDeviceInfo = default;

		                	didWriteToCache = false;
		                	responseTimes = null;

		                    return false;
		                }
		            }
		        }
		        
		        // The connection could not be opened, and the fields keep their previous values.
		        responseHeaderCode = default;
            	deviceInfo = default;
            	extendedDeviceInfo = default;

            	didWriteToCache = false;
            	responseTimes = null;

            	return false;
			}

            // Send the DeviceWakeUpRequest over the endpoint.
            // Upon success, the response will be cached.
            public bool PollEndpoint(
            	CancellationToken cancellationToken,
            	out DeviceQueryEvent evt,
            	bool force = false,
            	bool writeToCache = true,
            	bool skipExtended = false,
            	int millisecondsTimeout = DEFAULT_TIMEOUT_MS)
            {
            	lock (disposedMutex)
            	{
            		ThrowIfDisposed();

            		lock (m_Mutex)
            		{
						// Force and DontUpdateCache mirror the arguments, so listeners can tell
						// how the data was obtained.
						var flags = DeviceQueryFlags.Endpoint;
		            	if (force)
		            		flags |= DeviceQueryFlags.Force;
		            	if (!writeToCache)
		            		flags |= DeviceQueryFlags.DontUpdateCache;
		            	
		            	// skipStandard is false here, so the wake-up exchange always runs unless
		            	// memory answers.
		            	if (PollEndpointInternal(
		            		cancellationToken,
		            		out var responseHeaderCode,
		            		out var deviceInfo,
		            		out var extendedDeviceInfo,
		            		force,
		            		writeToCache,
		            		false,
		            		skipExtended,
		            		out var didUpdateCache,
		            		millisecondsTimeout,
		            		out var responseTimes))
		            	{
		            		// didUpdateCache tells listeners whether the system cache was written;
		            		// it stays false for an answer from memory.
		            		evt = new DeviceQueryEvent(
		            			this,
		            			flags,
		            			DeviceInfoSource.Endpoint,
		            			responseHeaderCode,
		            			deviceInfo,
		            			extendedDeviceInfo,
		            			didUpdateCache,
		            			responseTimes);
		            		RaiseOnPollEndpoint(evt);
		            		RaiseOnPoll(evt);
		            		return true;
		            	}
		            	else
		            	{
			            	evt = DeviceQueryEvent.None(
			            		this,
			            		flags,
			            		DeviceInfoSource.Endpoint);
		            		// On failure the empty event goes through RaiseOnPollCache, not
		            		// RaiseOnPollEndpoint, so the explorer's OnPollCache handler receives
		            		// it.
		            		RaiseOnPollCache(evt);
		            		RaiseOnPoll(evt);
		            		return false;
		            	}
		            }
		        }
            }
            /// <summary>
            /// skipExtended is fixed to false. The token that Run supplies, not cancellationToken
            /// itself, is what reaches PollEndpoint.
            /// </summary>
            public Task<bool> PollEndpointAsync(
            	bool force = false,
            	bool writeToCache = true,
            	CancellationToken cancellationToken = default,
            	int millisecondsTimeout = DEFAULT_TIMEOUT_MS)
            {
            	lock (disposedMutex)
            	{
            		ThrowIfDisposed();
				
					return Run(
						t =>
							PollEndpoint(
								t,
								out _,
								force,
								writeToCache,
								false,
								millisecondsTimeout),
						cancellationToken);
					}
			}

			// Handles caching logic
			public bool Poll(
            	CancellationToken cancellationToken,
            	out DeviceQueryEvent evt,
            	DeviceQueryFlags flags = DeviceQueryFlags.Any,
            	int millisecondsTimeout = DEFAULT_TIMEOUT_MS)
            {
            	// Handle DEFAULT_FLAGS
            	flags = flags.WithDefault(Agent.DEFAULT_FLAGS);

            	// Poll decodes the flags under both locks and picks a path from the bits under the
            	// Any mask. The full mask combines cache and device, while Endpoint or Cache alone
            	// use one route. Any other combination throws.
            	lock (disposedMutex)
            	{
            		ThrowIfDisposed();

            		lock (m_Mutex)
            		{
						// Decode flags
						var readForce =     (flags & DeviceQueryFlags.Force)           == DeviceQueryFlags.Force;
						var readSkipExt =   (flags & DeviceQueryFlags.SkipExtended)    == DeviceQueryFlags.SkipExtended;
						// True when DontUpdateCache is absent, so
						// it is passed straight through as the writeToCache argument.
						var writeToCache =  (flags & DeviceQueryFlags.DontUpdateCache) != DeviceQueryFlags.DontUpdateCache;
						var readForceExt =  (flags & DeviceQueryFlags.ForceExtended)   == DeviceQueryFlags.ForceExtended;

						// ForceExtended asks for the extended requests and SkipExtended forbids
						// them, so setting both is rejected before any work starts.
						if (readForceExt && readSkipExt)
							throw new Exception("The flags ForceExtended and SkipExtended cannot be set simultaneously.");

						switch (flags & DeviceQueryFlags.Any)
            			{
            				// Perform cache query and if extended info is not present also poll extended
            				case DeviceQueryFlags.Any:
            				{
            					bool didUpdateCache = false;
            					// readForce skips only the memory step here, so a forced Any poll
            					// still accepts the system cache before going to the device.
            					if (PollCacheInternal(
			            			out var cachedResponseHeaderCode,
			            			out var cachedDeviceInfo,
			            			out var cachedExtendedDeviceInfo,
			            			readForce))
			            		{
			            			// Initialize event with source = cache.
			            			var source = DeviceInfoSource.Cache;
					            	// This first event reports the cache read alone, and
					            	// OnPollCache receives it even when a top-up follows.
					            	evt = new DeviceQueryEvent(
					            		this,
					            		flags,
					            		DeviceInfoSource.Cache,
					            		cachedResponseHeaderCode,
					            		cachedDeviceInfo,
					            		cachedExtendedDeviceInfo);
					            	RaiseOnPollCache(evt);

			            			// If extended data does not exist in cache, or ForceExtended is set, poll
			            			// endpoint, unless SkipExtended is set.
					            	if (!readSkipExt && (readForceExt || !cachedExtendedDeviceInfo.HasValue))
					            	{
										// The return value is ignored. If the top-up fails,
										// cachedExtendedDeviceInfo becomes null and the poll still
										// succeeds with the standard info. readSkipExt is always
										// false at this point, so the extended requests are sent.
										PollEndpointInternal(
					            			cancellationToken,
					            			out _,
					            			out _,
					            			out cachedExtendedDeviceInfo,
					            			true, // Force query - we've already checked the cache
					            			writeToCache,
					            			true, // Skip standard - We already have this info from cache
					            			readSkipExt,
					            			out didUpdateCache,
					            			millisecondsTimeout,
					            			out var responseTimes);

					            		// Mixed means the standard info came from cache or memory
					            		// and the extended info from the device. Only the final
					            		// OnPoll event carries it.
					            		source = DeviceInfoSource.Mixed;
					            		// This event's response times cover only the extended
					            		// requests, because the wake-up step was skipped.
					            		evt = new DeviceQueryEvent(
					            			this,
					            			flags,
					            			DeviceInfoSource.Endpoint,
					            			cachedResponseHeaderCode,
					            			cachedDeviceInfo,
					            			cachedExtendedDeviceInfo,
					            			false,
					            			responseTimes);
					            		RaiseOnPollEndpoint(evt);
					            	}

					            	// The final event has no response times or cache-update flag.
					            	// It combines the stored standard info with whatever extended
					            	// info is now held.
					            	evt = new DeviceQueryEvent(
					            		this,
					            		flags,
					            		source,
					            		cachedResponseHeaderCode,
					            		cachedDeviceInfo,
					            		cachedExtendedDeviceInfo);
					            	RaiseOnPoll(evt);
					            	return true;
			            		}

			            		// If cache fails, poll endpoint
			            		if (PollEndpointInternal(
			            			cancellationToken,
			            			out var endpointResponseHeaderCode,
			            			out var endpointDeviceInfo,
			            			out cachedExtendedDeviceInfo,
			            			readForce,
			            			writeToCache,
			            			false,
			            			readSkipExt,
			            			out didUpdateCache,
			            			millisecondsTimeout,
			            			out var endpointResponseTimes))
			            		{
			            			// Reached only after memory and the system cache both missed
			            			// or were bypassed, so this data is the device's own answer.
			            			evt = new DeviceQueryEvent(
			            				this,
			            				flags,
			            				DeviceInfoSource.Endpoint,
			            				endpointResponseHeaderCode,
			            				endpointDeviceInfo,
			            				cachedExtendedDeviceInfo,
			            				didUpdateCache,
			            				endpointResponseTimes);
			            			RaiseOnPollEndpoint(evt);
			            			RaiseOnPoll(evt);
							    	return true;
			            		}

			            		// Both cache and endpoint failed, invalid state
			            		evt = DeviceQueryEvent.None(
				            		this,
				            		flags,
				            		DeviceInfoSource.Mixed);
			            		// The empty event carries source Mixed because both routes were
			            		// tried.
			            		RaiseOnPollCache(evt);
								RaiseOnPoll(evt);
			            		return false;
            				}
            				case DeviceQueryFlags.Endpoint:
            				{
			            		// Without Force, an agent that already holds device info answers
			            		// from memory, so an Endpoint poll does not always reach the
			            		// device. ForceExtended has no effect in this branch.
			            		if (PollEndpointInternal(
			            			cancellationToken,
			            			out var endpointResponseHeaderCode,
			            			out var endpointDeviceInfo,
			            			out var extendedDeviceInfo,
			            			readForce,
			            			writeToCache,
			            			false,
			            			readSkipExt,
			            			out var didUpdateCache,
			            			millisecondsTimeout,
			            			out var endpointResponseTimes))
			            		{
			            			evt = new DeviceQueryEvent(
			            				this,
			            				flags,
			            				DeviceInfoSource.Endpoint,
			            				endpointResponseHeaderCode,
			            				endpointDeviceInfo,
			            				extendedDeviceInfo,
			            				didUpdateCache,
			            				endpointResponseTimes);
			            			RaiseOnPollEndpoint(evt);
			            			RaiseOnPoll(evt);
							    	return true;
			            		}

			            		// Endpoint failed, invalid state
			            		evt = DeviceQueryEvent.None(
				            		this,
				            		flags,
				            		DeviceInfoSource.Endpoint);
			            		RaiseOnPollCache(evt);
								RaiseOnPoll(evt);
			            		return false;
            				}
            				case DeviceQueryFlags.Cache:
            				{
            					// SkipExtended and ForceExtended are ignored here, and the
            					// extended info is whatever memory or the cache holds.
            					if (PollCacheInternal(
            						out var responseHeaderCode,
            						out var deviceInfo,
            						out var extendedDeviceInfo,
            						readForce))
            					{
			            			evt = new DeviceQueryEvent(
		            					this,
					            		flags,
					            		DeviceInfoSource.Cache,
					            		responseHeaderCode,
					            		deviceInfo,
					            		extendedDeviceInfo);
		            				RaiseOnPollCache(evt);
									RaiseOnPoll(evt);
			            			return true;
			            		}

			            		// Cache failed, invalid state
			            		evt = DeviceQueryEvent.None(
				            		this,
				            		flags,
				            		DeviceInfoSource.Cache);
			            		RaiseOnPollCache(evt);
								RaiseOnPoll(evt);
			            		return false;
            				}
            				default:
            					throw new Exception("Invalid poll type.");
            			}
            		}
            	}
            }
            /// <summary>
            /// Only the success result reaches the task, while the event still goes to the raised
            /// handlers.
            /// </summary>
            public Task<bool> PollAsync(
            	DeviceQueryFlags flags = DeviceQueryFlags.Any,
            	CancellationToken cancellationToken = default,
            	int millisecondsTimeout = DEFAULT_TIMEOUT_MS)
            {
            	lock (disposedMutex)
            	{
            		ThrowIfDisposed();
				
					return Run(
						t =>
							Poll(t, out _, flags, millisecondsTimeout),
						cancellationToken);
				}
			}

			/// <summary>
			/// Lets internal callers reach the interface's Fault by casting to IFaultable.
			/// </summary>
			internal void Fault(Exception exception)
			{
				((IFaultable)this).Fault(exception);
			}
        }

        /// <summary>
        /// Keeps one agent per endpoint for a single endpoint source. Agents are created by Scan,
        /// and no shown code removes them before disposal.
        /// </summary>
        public class Group : EndpointEventScope
        {
            public readonly EndpointExplorer owner;
            public readonly IEndpointSource source;

            /// <summary>
            /// Because this is an iterator, its locks are taken when enumeration starts and held
            /// until it ends or the enumerator is disposed. A caller looping over agents therefore
            /// blocks Scan on the same group.
            /// </summary>
            public IEnumerable<Agent> agents
            {
            	get
            	{
            		lock (disposedMutex)
            		{
	            		if (disposed)
	            		{
							foreach (var agent in m_Agents.Values)
								yield return agent;

	            			yield break;
	            		}

						lock (m_AgentsMutex)
						{
							foreach (var agent in m_Agents.Values)
								yield return agent;
						}
					}
				}
			}

            private SystemInformationReader m_SystemInformationReader;

            protected object m_AgentsMutex;
            /// <summary>
            /// Keyed by IEndpoint, so endpoints from the cache and from the live source share an
            /// agent only when the endpoint type's equality treats them as equal.
            /// </summary>
            private Dictionary<IEndpoint, Agent> m_Agents;

            internal Group(
            	EndpointExplorer owner,
            	IEndpointSource source,
            	SystemInformationReader systemInformationReader,
            	CancellationToken cancellationToken)
            	: base(owner, cancellationToken)
            {
                this.owner = owner;
                this.source = source;
                this.m_SystemInformationReader = systemInformationReader;

                m_AgentsMutex = new object();
                m_Agents = new Dictionary<IEndpoint, Agent>();
            }

            /// <summary>
            /// The caller must hold m_AgentsMutex. It returns true only when a new agent was added,
            /// and in both cases it yields the agent for the endpoint.
            /// </summary>
            private bool GetOrCreateAgent(IEndpoint endpoint, out Agent agent)
            {
				if (!m_Agents.TryGetValue(endpoint, out agent))
	            {
	                // A new agent gets the group's reader and token.
	                agent = new Agent(this, endpoint, m_SystemInformationReader, token);
	                m_Agents.Add(endpoint, agent);
	                return true;
	            }

				return false;
			}

            /// <summary>
            /// Returns the agents created by this call and every agent seen in this scan, in
            /// discovery order. Example: an endpoint found both in the cache and among the open
            /// endpoints appears twice in agents but once in created. Agents from earlier scans
            /// that are not found now stay in the group but appear in neither list.
            /// </summary>
            public (List<Agent> created, List<Agent> agents) Scan()
        	{
            	lock (disposedMutex)
            	{
            		ThrowIfDisposed();

	            	lock (m_AgentsMutex)
	            	{
	            		var created = new List<Agent>();
	            		var agents = new List<Agent>();

			            // Read all ports for this source if cached
			            var cacheKeys = InteropUtility.GetCachedKeysForNamespace(source.addressNamespace);
			            foreach (var address in cacheKeys)
			            {
			                // Cached keys that the source rejects get no agent.
			                if (!source.IsValid(address))
			                    continue;

			                // Built from the namespace and address, so it can key the same
			                // dictionary as live endpoints.
			                var endpoint = ConnectionUtility.GetEndpoint(
			                    source.addressNamespace,
			                    address);
			                if (GetOrCreateAgent(endpoint, out var agent))
			                	created.Add(agent);
			                agents.Add(agent);
			            }
			            
			            // Read all ports for this source if open
			            foreach (var endpoint in source.GetEndpoints())
			            {
			                if (GetOrCreateAgent(endpoint, out var agent))
			                	created.Add(agent);
			                agents.Add(agent);
			            }

			            return (created, agents);
			        }
			    }
            }

            /// <summary>
            /// Disposes every agent, then the base scope in finally, so the base still runs if an
            /// agent's disposal throws. The agents getter takes m_AgentsMutex again on the same
            /// thread, which Monitor allows because its locks are reentrant.
            /// </summary>
            protected override void PerformDispose()
            {
            	try
            	{
            		lock (m_AgentsMutex)
            		{
		            	foreach (var agent in this.agents)
		            		agent.Dispose();
		            }
		        }
		        finally
		        {
			        base.PerformDispose();
			    }
            }
        }

        public static EndpointExplorer defaultExplorer
        {
        	get
        	{
        		// The check is not locked, so two threads racing on first use can each build an
        		// explorer, but only the first one published is kept and handed out.
        		if (s_DefaultExplorer == null)
				{
					// Built with the default device database and with the default serial source
					// registered.
					var explorer = new EndpointExplorer(DeviceDatabase.defaultInstance);
					explorer.RegisterSource<SerialEndpoint>(
						SerialEndpointSource.defaultSource);
					Interlocked.CompareExchange(ref s_DefaultExplorer, explorer, null);
				}
				return s_DefaultExplorer;
			}
		}

        private static EndpointExplorer s_DefaultExplorer;

        public DeviceDatabase database { get; }

        /// <summary>
        /// Holds m_Mutex for the whole enumeration, so looping over groups blocks RegisterSource
        /// and scans until the loop ends.
        /// </summary>
        public IEnumerable<Group> groups
        {
        	get
        	{
        		lock (m_Mutex)
        		{
        			foreach (var group in this.m_Groups.Values)
        				yield return group;
        		}
        	}
        }

        private object m_Mutex;
        /// <summary>
        /// RegisterSource keeps three maps in step, keyed by source type, by address namespace and
        /// by source instance.
        /// </summary>
        private Dictionary<Type, IEndpointSource> m_SourcesByType;
        private Dictionary<string, IEndpointSource> m_SourcesByAddressNamespace;
        private Dictionary<IEndpointSource, Group> m_Groups;

        public EndpointExplorer(DeviceDatabase database)
        {
            this.database = database;

            m_Mutex = new object();
            m_SourcesByType = new Dictionary<Type, IEndpointSource>();
            m_SourcesByAddressNamespace = new Dictionary<string, IEndpointSource>();
            m_Groups = new Dictionary<IEndpointSource, Group>();
        }

        ~EndpointExplorer()
        {
            Dispose();
        }

        /// <summary>
        /// Records an accepted poll result in the database under the agent's endpoint. Events whose
        /// header code is neither of the two wake-up responses, or whose model number is not 1, 2
        /// or 4, are dropped.
        /// </summary>
        private void WriteToDatabase(DeviceQueryEvent evt, DeviceInfoSource source)
        {
        	// Only accept real devices
        	if (    evt.responseHeaderCode != HeaderCode.DeviceWakeupResp
             &&     evt.responseHeaderCode != HeaderCode.DeviceWakeupIceResp)
             return;

        	// Example: a wake-up response with model number 3 passes the header check but is
        	// rejected here.
        	if (    evt.deviceInfo.modelNumber != 4
             &&     evt.deviceInfo.modelNumber != 2
             &&     evt.deviceInfo.modelNumber != 1)
             return;

            // Add or update the new state
            using (var queryHandle = database.GetQueryHandle())
            {
                // Standard info is always overwritten. Extended info is written only when the
                // event has it, so an event without it keeps the stored entry.
                queryHandle.responseHeaderCode.InsertOrUpdate(evt.agent.endpoint,
                                                              evt.responseHeaderCode);
                queryHandle.deviceInfo.InsertOrUpdate(evt.agent.endpoint, evt.deviceInfo);

                if (evt.extendedDeviceInfo.HasValue)
                {
                    queryHandle.extendedDeviceInfo.InsertOrUpdate(
                    	evt.agent.endpoint,
                        evt.extendedDeviceInfo.Value);
                }

				// The stored source is the union of the old and new bits, so an endpoint seen
				// first through the cache and then from the device ends up with both.
				if (queryHandle.source.Select(evt.agent.endpoint, out var dbSource))
					source |= dbSource;
				queryHandle.source.InsertOrUpdate(evt.agent.endpoint, source);
            }
        }

        private void OnPollCache(DeviceQueryEvent result)
        {
        	// The source argument comes from which event fired, not from the event's own source
        	// field.
        	WriteToDatabase(result, DeviceInfoSource.Cache);
        }

        private void OnPollEndpoint(DeviceQueryEvent result)
        {
        	WriteToDatabase(result, DeviceInfoSource.Endpoint);
        }

        /// <summary>
        /// Scans every group and starts one Task.Run per agent, returning the tasks without
        /// waiting. The callback runs on the worker thread after each poll, including failed polls.
        /// If Poll throws, as it does for conflicting flags, the task faults and the callback is
        /// not called.
        /// </summary>
        private Task<bool>[] ScanAndPollInternal(
            DeviceQueryFlags flags,
            CancellationToken cancellationToken = default,
            DeviceQueryEventHandler callback = null,
         	int millisecondsTimeoutPerAgent = Agent.DEFAULT_TIMEOUT_MS)
        {
            var tasks = new List<Task<bool>>();

            lock (m_Mutex)
            {
                // Scan's returned lists are ignored. The agents property is iterated instead, and
                // it also holds agents from earlier scans that were not found this time.
                foreach (var group in m_Groups.Values)
                {
                    // Look for devices in den
                    group.Scan();

                    foreach (var agent in group.agents)
                    {
                        // Task.Run gets no token, so cancellation reaches the poll only through
                        // the argument.
                        var task =
                            Task.Run( // Listens to device, responds with DeviceWakeupResponse.
                                () =>
                                {
                                    var result = agent.Poll(
                                        cancellationToken,
                                        out var evt,
                                        flags,
                                        millisecondsTimeoutPerAgent);
                                    
                                    callback?.Invoke(evt);
                                    return result;
                                });
                        tasks.Add(task);
                    }
                }
            }
            
            return tasks.ToArray();
        }

        /// <summary>
        /// Waits for every poll or until the token cancels. A cancelled wait is swallowed and
        /// leaves the polls running. A faulted poll comes out of WaitAll as an AggregateException,
        /// which is not caught here.
        /// </summary>
        public void ScanAndPoll(
            CancellationToken cancellationToken = default,
            DeviceQueryFlags flags = DeviceQueryFlags.Any,
            DeviceQueryEventHandler callback = null,
         	int millisecondsTimeoutPerAgent = Agent.DEFAULT_TIMEOUT_MS)
        {
        	lock (disposedMutex)
        	{
            	ThrowIfDisposed();

				try
	            {
	                var tasks = ScanAndPollInternal(
	                    flags,
	                    cancellationToken,
	                    callback,
	                    millisecondsTimeoutPerAgent);
	                // Cancelling stops only this wait; running polls learn of it through the same
	                // token passed to Poll.
	                Task.WaitAll(tasks, cancellationToken);
	            }
	            catch (OperationCanceledException)
	            {
	                // Expected, noop
	            }
            }
        }
        /// <summary>
        /// Returns the running tasks, holding the disposal lock only while they are started.
        /// </summary>
        public Task<bool>[] ScanAndPollAsync(
            CancellationToken cancellationToken = default,
            DeviceQueryFlags flags = DeviceQueryFlags.Any,
            DeviceQueryEventHandler callback = null,
         	int millisecondsTimeoutPerAgent = Agent.DEFAULT_TIMEOUT_MS)
        {
        	lock (disposedMutex)
        	{
            	ThrowIfDisposed();

	            return ScanAndPollInternal(
	                flags,
	                cancellationToken,
	                callback,
	                millisecondsTimeoutPerAgent);
	        }
        }

        /// <summary>
        /// A default token cannot cancel, so a plain source is made instead of linking to it.
        /// Either way, the caller owns the result and must dispose it.
        /// </summary>
        private CancellationTokenSource GetLinkedTokenSource(CancellationToken cancellationToken)
        {
        	if (cancellationToken != default(CancellationToken))
        		return CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        	else
        		return new CancellationTokenSource();
        }

        /// <summary>
        /// Limits the whole scan to millisecondsTimeout, then cancels the linked source whether the
        /// wait finished or ran out. Example: with 500 ms here and the default per-agent timeout, a
        /// silent device's request, allowed 1100 ms, is still pending when the source cancels.
        /// </summary>
        public void ScanAndPoll(
            int millisecondsTimeout,
            CancellationToken cancellationToken = default,
            DeviceQueryFlags flags = DeviceQueryFlags.Any,
            DeviceQueryEventHandler callback = null,
         	int millisecondsTimeoutPerAgent = Agent.DEFAULT_TIMEOUT_MS)
        {
        	lock (disposedMutex)
        	{
            	ThrowIfDisposed();

	            var source = GetLinkedTokenSource(cancellationToken);
	            cancellationToken = source.Token;
	            
            	try
            	{
	                var tasks = ScanAndPollInternal(
	                    flags,
	                    cancellationToken,
	                    callback,
	                    millisecondsTimeoutPerAgent);
	                Task.WaitAll(tasks, millisecondsTimeout);
	            }
	            catch (OperationCanceledException)
	            { }
	            
	            // Cancellation reaches pending polls through the linked token; the source is then
	            // disposed, which releases its registration on the caller's token.
	            source.Cancel();
	            source.Dispose();
            }
        }
        /// <summary>
        /// Behaves like the millisecondsTimeout overload, with the limit given as a TimeSpan.
        /// </summary>
        public void ScanAndPoll(
            TimeSpan timeout,
            CancellationToken cancellationToken = default,
            DeviceQueryFlags flags = DeviceQueryFlags.Any,
            DeviceQueryEventHandler callback = null,
         	int millisecondsTimeoutPerAgent = Agent.DEFAULT_TIMEOUT_MS)
        {
        	lock (disposedMutex)
        	{
            	ThrowIfDisposed();

				var source = GetLinkedTokenSource(cancellationToken);
	            cancellationToken = source.Token;

	            try
            	{
	                var tasks = ScanAndPollInternal(
	                    flags,
	                    cancellationToken,
	                    callback,
	                    millisecondsTimeoutPerAgent);
	                Task.WaitAll(tasks, timeout);
	            }
	            catch (OperationCanceledException)
	            { }
            
	            source.Cancel();
	            source.Dispose();
            }
        }

        /// <summary>
        /// Allows one source per runtime type. The group is created with the explorer's token, and
        /// its cache and endpoint events are wired to the database writer. A second source of
        /// another type with the same namespace makes Dictionary.Add throw ArgumentException before
        /// any map changes.
        /// </summary>
        public void RegisterSource<TAddress>(IEndpointSource<TAddress> source)
        {
        	if (source == null)
        		throw new ArgumentNullException(nameof(source));

			// Keyed by the instance's runtime type, not by TAddress.
			var type = source.GetType();

			lock (disposedMutex)
			{
				ThrowIfDisposed();

				lock (m_Mutex)
				{
	            	if (!this.m_SourcesByType.ContainsKey(type))
		            {
		                var group = new Group(
		                	this,
		                	source,
		                	SystemInformationReader.defaultReader,
		                	token);
		                group.onPollCache += OnPollCache;
		                group.onPollEndpoint += OnPollEndpoint;
		                
		                this.m_SourcesByAddressNamespace.Add(
							source.addressNamespace,
							source);
		                this.m_SourcesByType.Add(type, source);
		                this.m_Groups.Add(source, group);
		            }
		            else
		            {
		                throw new InvalidOperationException(
						"A source of type " + type.Name + " has already been registered.");
		            }
		        }
		    }
		}
        
        /// <summary>
        /// Looks up the exact type TSource, so a registered subclass is not found by asking for its
        /// base. The cast always succeeds because the stored key is TSource itself.
        /// </summary>
        public bool TryGetSource<TSource>(out TSource source) where TSource : class, IEndpointSource
        {
			var type = typeof(TSource);

			lock (disposedMutex)
			{
				ThrowIfDisposed();

				lock (m_Mutex)
				{
		            if (m_SourcesByType.TryGetValue(type, out var endpointSource))
		            {
		            	source = endpointSource as TSource;
		                return true;
		            }
		            
		            source = default;
		            return false;
		        }
		    }
        }

        public bool TryGetSourceForNamespace(string addressNamespace, out IEndpointSource source)
        {
			lock (disposedMutex)
			{
				ThrowIfDisposed();

				lock (m_Mutex)
        			return this.m_SourcesByAddressNamespace.TryGetValue(
						addressNamespace,
						out source);
			}
		}

        /// <summary>
        /// As an iterator, its ThrowIfDisposed check and locks run on the first MoveNext, not at
        /// the call, and the locks stay held until enumeration ends.
        /// </summary>
        public IEnumerable<IEndpointSource> GetSources()
        {
			lock (disposedMutex)
			{
				ThrowIfDisposed();

				lock (m_Mutex)
				{
            		foreach (var source in this.m_SourcesByType.Values)
            			yield return source;
            	}
            }
        }

        /// <summary>
        /// Finds the group by source instance, so another instance of a registered type is not
        /// found.
        /// </summary>
        public bool TryGetGroupFor<TAddress>(
            IEndpointSource<TAddress> source,
            out Group group)
        {
			lock (disposedMutex)
			{
				ThrowIfDisposed();

				lock (m_Mutex)
            		return this.m_Groups.TryGetValue(source, out group);
            }
		}

        /// <summary>
        /// Calls Dispose on every group, then disposes the base scope in finally, so the base still
        /// runs if a group throws.
        /// </summary>
        protected override void PerformDispose()
        {
        	try
        	{
            	lock (m_Mutex)
            	{
	                foreach (var group in this.m_Groups.Values)
	                    group.Dispose();
	            }
	        }
	        finally
	        {
		        base.PerformDispose();
		    }
        }
    }
}
