/*
 * Turns the out-parameter Select into a nullable result, which is null when Select reports no
 * match for the key.
 */
namespace Valvalix.HardwareAPI.Runtime
{
  public static class QueryHandleExtensions
  {
    public static TValue? Select<TKey, TValue>(this Database.Table<TKey, TValue>.QueryHandle queryHandle, TKey key)
      where TValue : struct
    => queryHandle.Select(key, out TValue value) ? value : default(TValue?);
  }
}
