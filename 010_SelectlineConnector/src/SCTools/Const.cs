/*
 * Defines the fixed import identifier as a compile-time string constant.
 */
namespace SelectlineConnector.SCTools
{
  static class Const
  {
    public const string IMPORTKENNUNG = "SelectlineConnector";
  }
}
