/*
 * Splits a list into consecutive chunks of at most size items, keeping order; e.g. 7 items with
 * size 3 give chunks of 3, 3 and 1, and an empty list gives no chunks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace dorvefen.crossplatform.core.extensions.List
{
  public static class ListExtensions
  {
    public static List<List<T>> Split<T>(this List<T> list, int size)
    {
      List<List<T>> splittedList = new List<List<T>>();
      for (int i = 0; i < list.Count; i += size)
      {
        splittedList.Add(list.GetRange(i, Math.Min(size, list.Count - i)));
      }

      return splittedList;
    }
  }
}
