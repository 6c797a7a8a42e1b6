/*
 * Implements IFaultProbe with a Hit that does nothing for any stage.
 */
namespace Evsaria.Application;

public sealed class NoFault : IFaultProbe
{
    public void Hit(string stage) { } // no-op
}
