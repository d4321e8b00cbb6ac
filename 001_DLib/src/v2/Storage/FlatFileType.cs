/*
 * Three flat file kinds: values, positions and ids, numbered 0 to 2.
 */
namespace DLib.v2.Storage
{
  public enum FlatFileType
  {
    Values = 0,
    Positions = 1,
    Ids = 2
  }
}
