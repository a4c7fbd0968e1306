/*
 * Operating systems the agent distinguishes: Windows and Linux.
 */
namespace FakeAgent.Enums;

public enum OSEnums
{
    Windows,
    Linux
}
