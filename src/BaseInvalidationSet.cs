namespace Galmevo.EVLibrary
{
	/// <summary>
	/// Provides an invalidation set/bit mask which can be extended and operated on
	/// by methods of this class.
	/// 
	/// Use object creation mechanism to specify the default state of the mask.
	/// Subclasses should provide a Union method with its own type of object.
	/// </summary>
	public abstract class BaseInvalidationSet : IInvalidationSet
	{
		/// <summary>
		/// Sets all bits to true (this = all)
		/// </summary>
		public abstract void SetAll();

		/// <summary>
		/// Sets all bits to false
		/// </summary>
		public abstract void ClearAll();

		/// <summary>
		/// Tests is this is invalid according to a mask
		/// </summary>
		/// <param name="mask">the mask being tested</param>
		/// <returns>true/false</returns>
		/// <remarks>If any true bits in this are also true in mask returns true, otherwise false</remarks>
		public abstract bool IsInvalid(IInvalidationSet mask);

		/// <summary>
		/// Clears bits in this according to mask
		/// </summary>
		/// <param name="mask">the mask being tested</param>
		public abstract void Clear(IInvalidationSet mask);

		/// <summary>
		/// Is this object valid?
		/// A true valid mask indicates perfect display and ready for selection, false indicates otherwise
		/// </summary>
		/// <returns>true/false. True = valid</returns>
		public abstract bool IsValid();

		/// <summary>
		/// Unions itself with a property mask to produce a new mask.
		/// </summary>
		/// <param name="item">the mask to union with</param>
		public abstract void Union(IInvalidationSet item);

		/// <summary>
		/// Union itself with a collection of masks.
		/// </summary>
		/// <param name="items">param array of masks to union with</param>
		public virtual void Union(params IInvalidationSet[] items)
		{
			// Applies each mask in turn; an empty array leaves this unchanged.
			foreach (var m in items)
				Union(m);
		}

		/// <summary>
		/// Tests if this is invalid according to a param list of masks.
		/// </summary>
		/// <param name="mask">params list of masks to compare to this with</param>
		/// <returns>true/false</returns>
		public virtual bool IsInvalid(params IInvalidationSet[] mask)
		{
			// True as soon as any mask overlaps this; an empty array gives false.
			foreach (var m in mask)
				if (this.IsInvalid(m))
					return true;
			return false;
		}

	}
}
