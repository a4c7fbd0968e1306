/*
 * Supervisor decision that logs every failure reason and answers Restart for every failing actor,
 * whatever the exception.
 */
using Ascon.CSC.Common;
using Proto;

namespace FakeAgent.Core;

public static class AgentSupervisorStrategy
{
    public static SupervisorDirective Decide(PID pid, Exception reason)
    {
        CommonData.LogError("AgentSupervisor.Decide", reason);
        return SupervisorDirective.Restart;
    }
}
