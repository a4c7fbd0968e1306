/*
 * Retries delivery of one COMMANDRESPONSE to a given PID until a matching reply arrives or the
 * attempt limit is reached, then stops itself. The constructor keeps the response and the retry
 * settings, Started schedules the first ResponseSignal one second later, and each ResponseSignal
 * sends a clone of the response with RequestAsync. After each attempt the interval grows by a
 * factor of 1.5 and the next signal is scheduled. Stopping cancels the pending timer token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ascon.CSC.Grpc;
using FakeAgent.Helpers;
using NLog;
using Proto;
using Proto.Timers;

namespace FakeAgent.FAActorSystem.Actors
{
    /// <summary>
    /// Each instance handles a single response and keeps its own attempt counter and backoff
    /// interval across the ResponseSignal messages it sends to itself.
    /// </summary>
    public class ResponseActor : IActor
    {
        private PID _sender;
        private int _tryCount;
        private COMMANDRESPONSE _response;


        /// <summary>
        /// Kept whole; only the COMMANDRESPONSE extracted from it is resent.
        /// </summary>
        private MessageEnvelope _messageEnvelope;
        private Logger _logger;
        private string _agentId;
        public FASeparateFileLogger FileLogger { get; set; }
        /// <summary>
        /// Holds only the most recent SendOnce token, so Cancel affects just the latest scheduled
        /// signal.
        /// </summary>
        private CancellationTokenSource _token;
        private int _tryMax = 20;
        private int _secInterval = 10;
        private Scheduler scheduler;
        public ResponseActor(PID sender, MessageEnvelope messageEnvelope, int secInterval, int tryMax, string agentId, Logger logger = null)
        {
            _logger = logger;
            _agentId = agentId;
            _messageEnvelope = messageEnvelope;
            if (messageEnvelope.Message is COMMANDRESPONSE response)
            {
                _response = response;
            }
            _sender = sender;

            _tryMax = tryMax;
            // Intervals of 2 seconds or less are raised to 3, so the first retry waits at least
            // ceil(1.5*3) = 5 seconds.
            _secInterval = secInterval <= 2 ? 3 : secInterval;
        }

        public async Task ReceiveAsync(IContext context)
        {
            switch (context.Message)
            {
                case Started:
                    scheduler = new Scheduler(context);
                    // The first attempt goes out one second after start instead of immediately.
                    _token = scheduler.SendOnce(TimeSpan.FromSeconds(1), context.Self, new ResponseSignal());

                    FileLogger?.WriteInfo($"Actor {nameof(ResponseActor)} is Started");
                    break;
                case Stopping:
                    _token.Cancel();
                    _logger?.Info($"Actor {nameof(ResponseActor)} is Stopping");
                    FileLogger?.WriteInfo($"Actor {nameof(ResponseActor)} is Stopping");
                    break;
                case COMMANDRESPONSE comresp:
                    FileLogger?.WriteInfo($"COMMANDRESPONSE");
                    break;
                case ResponseSignal response:
                    try
                    {
                        _tryCount++;
                        FileLogger?.WriteInfo($"Отправка в монитор... {_tryCount}");
                        // A clone is sent on each attempt, so the stored response is never handed
                        // to the receiver itself.
                        var monitorResponse = await context.RequestAsync<COMMANDRESPONSE>(_sender, _response.Clone());
                        FileLogger?.WriteInfo($"Ответ: {monitorResponse.GetType().Name}");
                        if (monitorResponse != null)
                        {
                            // Delivery counts as confirmed only when both the task id and this
                            // agent's id match; once _tryCount reaches _tryMax, any non-null reply
                            // also ends the retries.
                            if ((monitorResponse.TaskId == _response.TaskId && monitorResponse.AgentId == _agentId) || _tryCount >= _tryMax)
                            {
                                _token.Cancel();
                                context.Stop(context.Self);
                                FileLogger?.WriteInfo($"Подтверждение доставки COMMANDRESPONSE; monitorResponse.TaskId = {monitorResponse.TaskId}");
                            }
                        }
                        else
                        {
                            _token = scheduler.SendOnce(TimeSpan.FromSeconds(_secInterval), context.Self, new ResponseSignal());
                            _secInterval = (int)Math.Ceiling(1.5f * _secInterval);
                        }

                    }
                    catch (TimeoutException ex)
                    {
                        // On a timeout below the limit nothing else happens here; the shared code
                        // after the catch blocks schedules the next attempt.
                        if (_tryCount >= _tryMax)
                        {
                            _logger?.Warn($"Response to monitor timeout after {_tryMax} attempts");
                            FileLogger?.WriteInfo($"Response to monitor timeout after {_tryMax} attempts");
                            context.Stop(context.Self);
                        }
                        else
                        {
                            FileLogger?.WriteInfo($"Заходим на следующую попытку...");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.Error($"Response monitor error: {ex.Message}");
                        FileLogger?.WriteInfo($"Response monitor error: {ex.Message}");
                        if (_tryCount >= _tryMax)
                        {
                            context.Stop(context.Self);
                        }
                    }

                    // Backoff grows geometrically with rounding up: 10 becomes 15, then 23 (22.5),
                    // then 35 (34.5) seconds.
                    _secInterval = (int)Math.Ceiling(1.5f * _secInterval);
                    _token = scheduler.SendOnce(TimeSpan.FromSeconds(_secInterval), context.Self, new ResponseSignal());
                    break;
                default:
                    break;
            }

        }
    }
}
