namespace DLib
{
  /// <summary>
  /// Padding and invalid markers use the all-ones value of each width, so they can never be a real
  /// index or size.
  /// </summary>
  public static class Const
  {
    public const byte PADDING_VALUE = (byte)255;
    public const uint PADDING_VALUE_UINT = (uint)4294967295;
    public const ulong PADDING_VALUE_ULONG = (ulong)18446744073709551615;
    public const uint INVALID_BLOCK_INDEX = (uint)4294967295;
    public const uint INVALID_SIZE = (uint)4294967295;
    public const long ICF_INVALID_BLOCK_INDEX = -1;
    public const string SERVICE_NAME = "esmproc.exe";
  }
}
