/*
 * Sender kinds named by this enum: Command, Scheduler and Monitor.
 */
namespace FakeAgent.FAActorSystem.Actors;


public enum SenderEnum
{
    Command,
    Scheduler,
    Monitor
}
