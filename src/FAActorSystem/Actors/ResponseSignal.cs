/*
 * Empty message class; only its type carries meaning to receivers.
 */
namespace FakeAgent.FAActorSystem.Actors
{
    public class ResponseSignal
    {
    }
}
