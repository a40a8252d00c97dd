/*
 * Exposes a set of BaseEntity through the non-generic IList interface by casting each object
 * argument to BaseEntity and passing it to the set's own Add, Contains and Remove.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galmevo.EVLibrary
{
	/// <summary>
	/// Conforms a HashSet of BaseEntity to the IList interface so it can be used with the PropertyGrid
	/// </summary>
	public class HashSetCollection : HashSet<BaseEntity>, System.Collections.IList
	{
		public int Add(object value)
		{
			// The cast throws InvalidCastException for a value of another type, and adding an
			// entity already in the set leaves the set unchanged.
			base.Add((BaseEntity)value);
			return 0;
		}

		public bool Contains(object value)
		{
			return base.Contains((BaseEntity)value);
		}

		public int IndexOf(object value)
		{
			return 0;
		}

		public void Insert(int index, object value)
		{
			// The set keeps no order, so the index is ignored and the value goes through Add.
			Add((BaseEntity)value);
		}

		public bool IsFixedSize
		{
			get { return false; }
		}

		public bool IsReadOnly
		{
			get { return false; }
		}

		public void Remove(object value)
		{
			base.Remove((BaseEntity)value);
		}

		public void RemoveAt(int index)
		{
			throw new NotImplementedException();
		}

		public object this[int index]
		{
			get{throw new NotImplementedException();}
			set{throw new NotImplementedException();}
		}

		public void CopyTo(Array array, int index)
		{
			throw new NotImplementedException();
		}

		public bool IsSynchronized
		{
			get { throw new NotImplementedException(); }
		}

		public object SyncRoot
		{
			get { throw new NotImplementedException(); }
		}
	}
}
