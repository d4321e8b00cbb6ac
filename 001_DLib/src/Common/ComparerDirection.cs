/*
 * Sort direction values: Ascending is -1 and Descending is 1.
 */
namespace DLib.Common
{
  public enum ComparerDirection { Ascending = -1, Descending = 1 }
}
