/*
 * Append-only indexed store that keeps items in fixed-size arrays and adds a new array when the
 * last one fills, so growth never copies earlier items. An index maps to an array and a slot by
 * dividing by the block size. Serialization writes the arrays and counters under fixed keys, and
 * the deserializing constructor restores the last array as the append target.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace NetFSTools
{
  [Serializable]
  public class PooledStorage<CLS>: ISerializable
  {
    uint __PoolBlockSize;
    List<CLS[]> __PoolItems;
    int __ItemsCount;
    CLS[] __ActiveBlock;
    int __ActiveBlockItemCount;

    /// <summary>
    /// A block size of zero makes every AddItem throw, because each new block is then empty.
    /// </summary>
    public PooledStorage(uint PoolBlockSize)
    {
      __PoolBlockSize = PoolBlockSize;
      __ItemsCount = 0;
      __PoolItems = new List<CLS[]>();

      __ActiveBlock = new CLS[__PoolBlockSize];
      __PoolItems.Add(__ActiveBlock);
      __ActiveBlockItemCount = 0;
    }

    public int AddItem(CLS Item)
    {
      // A new block is allocated only when the current one is full.
      if ((uint)__ActiveBlockItemCount >= __PoolBlockSize)
      {
        __ActiveBlock = new CLS[__PoolBlockSize];
        __PoolItems.Add(__ActiveBlock);
        __ActiveBlockItemCount = 0;
      }

      __ActiveBlock[__ActiveBlockItemCount++] = Item;
      __ItemsCount++;

      // Returns the new item's index, which equals Count before the call.
      return __ItemsCount - 1;
    }

    public CLS this[int index]
    {
      get
      {
        if (index < __ItemsCount)
        {
          // With blocks of 1000, index 2500 is slot 500 of block 2.
          int blockIndex = (int)(index / (int)__PoolBlockSize);
          int indexInBlock = (int)(index % (int)__PoolBlockSize);
          
          return __PoolItems[blockIndex][indexInBlock];
        }
        else
          throw new IndexOutOfRangeException();
      }

      set
      {
        if (index < __ItemsCount)
        {
          int blockIndex = (int)(index / (int)__PoolBlockSize);
          int indexInBlock = (int)(index % (int)__PoolBlockSize);

          __PoolItems[blockIndex][indexInBlock] = value;
        }
        else
          throw new IndexOutOfRangeException();
      }
    }

    public int Count
    {
      get
      {
        return __ItemsCount;
      }
    }

    public IEnumerable<CLS> EnumItems()
    {
      // The item count is re-read on every step, so items added during enumeration are also
      // yielded.
      for (int i = 0; i < __ItemsCount; i++)
        yield return this[i];
    }

    // Custom, optimized serialization for this huge structure:

    public PooledStorage(SerializationInfo information, StreamingContext context)
    {
      __PoolItems = (List<CLS[]>)information.GetValue("items", typeof(List<CLS[]>));
      __PoolBlockSize = information.GetUInt32("blksz");
      __ItemsCount = information.GetInt32("count");
      __ActiveBlockItemCount = information.GetInt32("actsz");

      // The last block is the one AddItem appends to, and actsz restores how full it is.
      __ActiveBlock = __PoolItems[__PoolItems.Count - 1];
    }

    public void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      // Key names must match the ones read by the deserializing constructor.
      info.AddValue("blksz", __PoolBlockSize);
      info.AddValue("items", __PoolItems);
      info.AddValue("count", __ItemsCount);
      info.AddValue("actsz", __ActiveBlockItemCount);
    }
  }

}
