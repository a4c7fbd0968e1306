using Proto;

namespace FakeAgent.FAActorSystem.Commads
{
    public class StopCommand
    {
        public PID? Sender { get; set; }
        public bool IsPreStop { get; set; } = true;
    }
}
