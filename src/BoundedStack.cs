/*
 * Fixed-capacity last-in-first-out stack. Push fills slots upward from zero and Pop returns the
 * newest item; both throw once the stack is full or empty.
 */
using System;

public sealed class BoundedStack<T>
{
	private T[] items;

	private int count;

	public BoundedStack(int capacity)
	{
		items = new T[capacity];
	}

	public int Size()
	{
		return count;
	}

	public void Push(T item)
	{
		if (count >= items.Length)
		{
			throw new Exception(StringTable.GetUnsigned(328280008));
		}
		items[count] = item;
		count++;
	}

	public T Pop()
	{
		if (count > 0)
		{
			// Decrement first so that count indexes the current top item.
			count--;
			return items[count];
		}
		throw new Exception(StringTable.GetUnsigned(328280021));
	}
}
