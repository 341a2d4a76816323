/*
 * Capability levels a control-pipe client can hold; Viewer is first, so it is the default value.
 */
namespace Prirelix.Edge.Service.ControlPipe
{
    internal enum ControlPipeClientCapability
    {
        Viewer,
        Operator,
        Administrator,
    }
}
