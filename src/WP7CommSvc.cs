/*
 * Relays requests and responses between desktop clients and phone clients through per-connection
 * queues held in one shared service instance. A phone registers with Connect, keyed by its remote
 * address and port, then polls GetRequest for queued work and returns results with SendResponse.
 * The desktop side pushes work with AddRequestToPool and collects results with
 * GetResponseFromPool. Each Session pairs a request queue and a response queue with auto-reset
 * events, so a reader waiting on an empty queue wakes when an item is pushed. Phone calls refresh
 * a session's idle time, and RemoveDeadSessions, run before the pool and listing calls, drops
 * sessions idle longer than SessionIdleTimeout.
 */
using System;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Syndication;
using System.Threading;
using System.Collections.Generic;
using System.Linq;

namespace Jallero.HandySafe.WP7CommSvc
{
    /// <summary>
    /// Single instance mode is what lets the host accept the pre-built Instance object, so every
    /// call shares one _sessions dictionary; AddressFilterMode.Any accepts messages whose To
    /// address does not match the endpoint address.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, AddressFilterMode = AddressFilterMode.Any)]
    public class WP7CommSvc : IWP7CommSvc
    {
        #region Constructors
        /// <summary>
        /// Private, so the only instance is the one created through Instance.
        /// </summary>
        WP7CommSvc()
        {
        }
        #endregion

        #region Singleton
        static WP7CommSvc _instance = null;
        static readonly object _instanceLock = new object();
        public static WP7CommSvc Instance
        {
            get
            {
                // The lock makes the lazy creation happen once even when several threads read
                // Instance at the same time.
                lock (_instanceLock)
                {
                    if (_instance == null)
                    {
                        _instance = new WP7CommSvc();
                    }
                }
                return _instance;
            }
        }
        #endregion
        #region Public methods
        string CurrentSession
        {
            get
            {
                MessageProperties prop = OperationContext.Current.IncomingMessageProperties;
                RemoteEndpointMessageProperty endpoint = prop[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
                return String.Format("{0}:{1}", endpoint.Address, endpoint.Port);
            }
        }
        Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        /// <summary>
        /// Milliseconds: 40000 is 40 seconds; GetResponseFromPool waits 40000 / 5 = 8000 ms per
        /// pass.
        /// </summary>
        int SessionIdleTimeout = 40000;

        public void Dummy() { }
        public void Connect()
        {
            var session = CurrentSession;
            // The new Session's idle clock starts at construction, so a phone that never calls
            // GetRequest or SendResponse expires 40 seconds after Connect.
            _sessions.SafeAdd(session, new Session(session));
            System.Diagnostics.EventLog.WriteEntry(WindowsSvc.WinServiceName, String.Format("WP7 communication session(id={0}) created.", session), System.Diagnostics.EventLogEntryType.Information);
        }
        public void Disconnect()
        {
            var session = CurrentSession;
            _sessions.SafeRemove(session);
            System.Diagnostics.EventLog.WriteEntry(WindowsSvc.WinServiceName, String.Format("WP7 communication session(id={0}) closed. active sessions = {1}", session, _sessions.Keys.Count), System.Diagnostics.EventLogEntryType.Information);
        }

        public Request GetRequest()
        {
            var session = _sessions.SafeGet(CurrentSession);
            // Each phone poll refreshes the idle time, which keeps the session from being purged
            // by RemoveDeadSessions.
            session.ResetIdleTimer();
            // A zero timeout checks the queue once and returns null at once when it is empty, so
            // the phone polls instead of blocking.
            return session.PopRequest(0);
        }

        public void SendResponse(Response response)
        {
            var session = _sessions.SafeGet(CurrentSession);
            session.ResetIdleTimer();
            session.PushResponse(response);
        }

        public void AddRequestToPool(Request request)
        {
            // Purging before the lookup removes a session idle past the timeout before the request
            // is looked up.
            RemoveDeadSessions();
            var session = _sessions.SafeGet(request.Session);
            session.PushRequest(request);
        }

        /// <summary>
        /// Each pass purges expired sessions and then waits up to 8000 ms for a response. With wait
        /// set, it repeats until a response arrives; without it, it returns null after one empty
        /// 8000 ms wait.
        /// </summary>
        public Response GetResponseFromPool(string session, bool wait)
        {
            Response res;
            do
            {
                RemoveDeadSessions(); 
                res = _sessions.SafeGet(session).PopResponse(SessionIdleTimeout/5);
            } while (res == null && wait);
            return res;
        }

        public ICollection<string> GetAvailableSessions()
        {
            RemoveDeadSessions();
            lock (_sessions)
            {
                // Returns a copy of the keys taken under the lock, so the caller can enumerate it
                // while sessions are added or removed.
                return _sessions.Keys.ToArray();
            }
        }
        #endregion
        #region Non-public methods

        class Session
        {
            string _sessionId;

            Queue<Request> _requests = new Queue<Request>();
            Queue<Response> _responses = new Queue<Response>();
            /// <summary>
            /// Auto-reset events release one waiter per Set and then reset themselves.
            /// </summary>
            EventWaitHandle _requestsUpdated = new AutoResetEvent(false);
            EventWaitHandle _responsesUpdated = new AutoResetEvent(false);

            /// <summary>
            /// Time of last activity, set at construction and by ResetIdleTimer.
            /// </summary>
            DateTime _idleTimer = DateTime.Now;
            public Session(string id)
            {
                _sessionId = id;
            }

            public string SessionId
            {
                get
                {
                    return _sessionId;
                }
            }

            /// <summary>
            /// Time elapsed since the last reset; for example, a reset 45 seconds ago gives 45000
            /// ms, which exceeds the 40000 ms limit.
            /// </summary>
            public TimeSpan IdleTimer
            {
                get
                {
                    lock (_requests)
                    {
                        return DateTime.Now.Subtract(_idleTimer);
                    }
                }
            }

            /// <summary>
            /// Checks the queue under its lock and dequeues if it can. Otherwise, with a nonzero
            /// timeout, it waits on the event and retries after a signal, and it returns null once
            /// a wait times out.
            /// </summary>
            public Request PopRequest(int millisecondsTimeout)
            {
                do
                {
                    lock (_requests)
                    {
                        if (_requests.Count > 0)
                        {
                            var request = _requests.Dequeue();
                            // Setting the event after a dequeue passes the wake-up on, so another
                            // waiter rechecks the queue for remaining items.
                            _requestsUpdated.Set();
                            return request;
                        }
                    }
                } while (millisecondsTimeout != 0 && _requestsUpdated.WaitOne(millisecondsTimeout));
                return null;
            }

            public void PushRequest(Request request)
            {
                lock (_requests)
                {
                    _requests.Enqueue(request);
                    _requestsUpdated.Set();
                }
            }


            /// <summary>
            /// Same loop as PopRequest, applied to the response queue and its event.
            /// </summary>
            public Response PopResponse(int millisecondsTimeout)
            {
                do
                {
                    lock (_responses)
                    {
                        if (_responses.Count > 0)
                        {
                            var response = _responses.Dequeue();
                            _responsesUpdated.Set();
                            return response;
                        }
                    }
                } while (millisecondsTimeout != 0 && _responsesUpdated.WaitOne(millisecondsTimeout));
                return null;
            }

            public void PushResponse(Response response)
            {
                lock (_responses)
                {
                    _responses.Enqueue(response);
                    _responsesUpdated.Set();
                }
            }

            public void ResetIdleTimer()
            {
                _idleTimer = DateTime.Now;
            }
        }

        void RemoveDeadSessions()
        {
            System.Diagnostics.EventLog.WriteEntry(WindowsSvc.WinServiceName, "RemoveDeadSessions", System.Diagnostics.EventLogEntryType.Information);

            lock (_sessions)
            {
                // Iterating over a copy of the keys allows entries to be removed inside the loop
                // without invalidating the enumeration.
                foreach (var sessionId in _sessions.Keys.ToArray())
                {
                    var session = _sessions[sessionId];
                    if (session.IdleTimer.TotalMilliseconds > SessionIdleTimeout)
                    {
                        _sessions.Remove(sessionId);
                        System.Diagnostics.EventLog.WriteEntry(WindowsSvc.WinServiceName, String.Format("WP7 communication session(id={0}) timeout. active sessions = {1}", sessionId, _sessions.Keys.Count), System.Diagnostics.EventLogEntryType.Information);
                    }
                }
            }
        }
        #endregion
    }
}
