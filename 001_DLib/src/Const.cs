/*
 * Shared constants: padding and invalid markers equal the largest value of their type, while ICF
 * block indexes use -1.
 */
namespace DLib
{
  public static class Const
  {
    public const byte PADDING_VALUE = 255;
    public const uint PADDING_VALUE_UINT = 4294967295;
    public const ulong PADDING_VALUE_ULONG = 18446744073709551615;
    public const uint INVALID_BLOCK_INDEX = 4294967295;
    public const uint INVALID_SIZE = 4294967295;
    public const long ICF_INVALID_BLOCK_INDEX = -1;
    public const string SERVICE_NAME = "esmproc.exe";
  }
}
