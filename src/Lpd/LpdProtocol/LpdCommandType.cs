/*
 * LPD command kinds stored in one byte; NONE, at 0, is the default value.
 */
namespace PrintServer.Lpd.LpdProtocol
{

  public enum LpdCommandType : byte
  {
    NONE = 0,
    PRINTJOB = 1,
    LPR = 2,
    LPQShort = 3,
    LPQLong = 4,
    LPRM = 5,
  }
}
