/*
 * Wraps an array to expose only indexing and length, without copying it. Equality compares the
 * array reference, not its contents.
 */
namespace Valvalix.HardwareAPI.Runtime
{
  public struct ReadOnlyArray<T>
  {
	  private T[] m_Array;

	  public T this[int index] => m_Array[index];
	  public int Length => m_Array.Length;


	  public ReadOnlyArray(params T[] array) => m_Array = array;

	  public override bool Equals(object obj) => obj is ReadOnlyArray<T> other && m_Array == other.m_Array;

	  public override int GetHashCode() => m_Array.GetHashCode();
  }
}
