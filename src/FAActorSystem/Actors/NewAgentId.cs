/*
 * Message carrying a new agent ID; an unset ID stays an empty string.
 */
namespace FakeAgent.FAActorSystem.Actors
{
    public class NewAgentId
    {
        public string AgentId = string.Empty;      
    }
}
