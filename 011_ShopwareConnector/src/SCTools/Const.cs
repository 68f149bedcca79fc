/*
 * Holds one shared string constant in a static class.
 */
namespace ShopwareConnector.SCTools
{
  /// <summary>
    /// Kenn-/Konstanten
    /// </summary>
    static class Const
    {
    /// <summary>
    /// As a const, callers compile this value in directly.
    /// </summary>
    public const string MARKTPLATZKENNUNG = "ShopwareConnector";
  }
}
