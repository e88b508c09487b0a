/*
 * Names six protocol kinds, numbered from zero in the order listed.
 */
namespace MelbeBex.Common.Protocol
{
  public enum ProtocolTypes
  {
    OBD,
    DieselMax,
    Parallel,
    Blink,
    DTC,
    GWM,
  }
}
