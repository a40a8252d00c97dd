namespace Galmevo.EVLibrary
{
    /// <summary>
    /// SPInvalidation class allows implementing N grained Invalidation caused by design changes.
    /// </summary>
    public class SPInvalidationSet : BaseInvalidationSet
    {
        /// <summary>
        /// One bit per kind of dependent data. A bit that is on means that data needs
        /// recalculating, so 0 means nothing is stale.
        /// </summary>
        private ulong _Bits;
        /// <summary>
        /// Each flag is a distinct power of two so flags combine with OR without overlap. A new
        /// flag must use the next unused power (8388608) and stay below 2^64.
        /// </summary>
        private static ulong INVLD_COORDS_BIT               = 1;
        private static ulong INVLD_HOLEDATA_BIT             = 2;
        private static ulong INVLD_TIMING_BIT               = 4;
        private static ulong INVLD_SURFACES_BIT             = 8;
        private static ulong INVLD_STRATA_BIT               = 16;
        private static ulong INVLD_MATBOUNDS_BIT            = 32;
        private static ulong INVLD_SELECTION_BIT            = 64;
        private static ulong INVLD_LAYERS_BIT               = 128;
        private static ulong INVLD_LAYERPROPS_BIT           = 256;
        private static ulong INVLD_HOOKUP_BIT               = 512;
        private static ulong INVLD_DIPORDER_BIT             = 1024;
        private static ulong INVLD_LOADORDER_BIT            = 2048;
        private static ulong INVLD_QUANTITIES_BIT           = 4096;
        private static ulong INVLD_EBSTIMINGOBJ_BIT         = 8192;
        private static ulong INVLD_MARKOUT_BIT              = 16384;
        private static ulong INVLD_PROFILE_BIT              = 32768;
        private static ulong INVLD_INTERCEPTS_BIT           = 65536;
        private static ulong INVLD_ADDDELETE_BIT            = 131072;
        private static ulong INVLD_DRILLSURFS_BIT           = 262144;
        private static ulong INVLD_COMMONDELAY_BIT          = 524288;
        private static ulong INVLD_STRATA_SURF_BIT          = 1048576;
        private static ulong INVLD_VOLUME_BIT               = 2097152;
        private static ulong INVLD_PROFILEDIST_BIT          = 4194304;

        /// <summary>
        /// The shared instances below are mutable. Calling SetAll, ClearAll, Clear or Union on one
        /// of them changes it for every caller, so combine them into a new SPInvalidationSet
        /// instead.
        /// </summary>
        public static IInvalidationSet INVLD_ALL = new SPInvalidationSet(ulong.MaxValue);
        public static IInvalidationSet INVLD_NONE = new SPInvalidationSet((ulong)0);
        public static IInvalidationSet INVLD_LAYERS = new SPInvalidationSet(INVLD_LAYERS_BIT);
        public static IInvalidationSet INVLD_LAYERPROPS = new SPInvalidationSet(INVLD_LAYERPROPS_BIT);
        public static IInvalidationSet INVLD_SELECTION = new SPInvalidationSet(INVLD_SELECTION_BIT);
        public static IInvalidationSet INVLD_MATBOUNDS = new SPInvalidationSet(INVLD_MATBOUNDS_BIT);
        public static IInvalidationSet INVLD_EBSTIMINGOBJ = new SPInvalidationSet(INVLD_EBSTIMINGOBJ_BIT);
        public static IInvalidationSet INVLD_COORDS = new SPInvalidationSet(INVLD_COORDS_BIT);
        public static IInvalidationSet INVLD_HOLEDATA = new SPInvalidationSet(INVLD_HOLEDATA_BIT);
        public static IInvalidationSet INVLD_TIMING = new SPInvalidationSet(INVLD_TIMING_BIT);
        public static IInvalidationSet INVLD_HOOKUP = new SPInvalidationSet(INVLD_HOOKUP_BIT);
        public static IInvalidationSet INVLD_SURFACES = new SPInvalidationSet(INVLD_SURFACES_BIT);
        public static IInvalidationSet INVLD_STRATA = new SPInvalidationSet(INVLD_STRATA_BIT);
        public static IInvalidationSet INVLD_LOADORDER = new SPInvalidationSet(INVLD_LOADORDER_BIT);
        public static IInvalidationSet INVLD_DIPORDER = new SPInvalidationSet(INVLD_DIPORDER_BIT);
        public static IInvalidationSet INVLD_QUANTITIES = new SPInvalidationSet(INVLD_QUANTITIES_BIT);
        public static IInvalidationSet INVLD_MARKOUT = new SPInvalidationSet(INVLD_MARKOUT_BIT);
        public static IInvalidationSet INVLD_PROFILE = new SPInvalidationSet(INVLD_PROFILE_BIT);
        public static IInvalidationSet INVLD_INTERCEPTS = new SPInvalidationSet(INVLD_INTERCEPTS_BIT);
        public static IInvalidationSet INVLD_ADDDELETE = new SPInvalidationSet(INVLD_ADDDELETE_BIT);
        public static IInvalidationSet INVLD_DRILLSURFACES = new SPInvalidationSet(INVLD_DRILLSURFS_BIT);
        public static IInvalidationSet INVLD_COMMONDELAY = new SPInvalidationSet(INVLD_COMMONDELAY_BIT);
        public static IInvalidationSet INVLD_STRATA_SURF = new SPInvalidationSet(INVLD_STRATA_SURF_BIT);
        public static IInvalidationSet INVLD_VOLUME_CALC = new SPInvalidationSet(INVLD_VOLUME_BIT);
        public static IInvalidationSet INVLD_PROFILEDIST_CALC = new SPInvalidationSet(INVLD_PROFILEDIST_BIT);

        /// <summary>
        /// Invalidation set constructor;
        /// </summary>
        public SPInvalidationSet()
        {
            this._Bits = 0;
        }

        /// <summary>
        /// Invalidation set constructor from bits.
        /// </summary>
        /// <param name="bits">The bits.</param>
        public SPInvalidationSet(ulong bits)
        {
            this._Bits = bits;
        }

        /// <summary>
        /// Sets all bits in this set.
        /// </summary>
        public override void SetAll()
        {
            // Sets every bit, including the unnamed high ones, matching INVLD_ALL.
            this._Bits = ulong.MaxValue;
        }

        /// <summary>
        /// Clears all bits in set
        /// Used by classes that aren't interested in invalidation to clear the whole 
        /// invalidation set being sent to it as we don't want it repositing unnecessarily.
        /// </summary>
        public override void ClearAll()
        {
            this._Bits = 0;
        }

        /// <summary>
        /// Determines whether the specified invalidation set is invalid.
        /// </summary>
        /// <param name="mask">The mask.</param>
        /// <returns>
        ///   <c>true</c> if the specified mask is invalid; otherwise, <c>false</c>.
        /// </returns>
        public override bool IsInvalid(IInvalidationSet mask)
        {
            // The mask must be an SPInvalidationSet; any other IInvalidationSet makes the cast
            // yield null and the field access throw a NullReferenceException. True when any one
            // flag is shared, so INVLD_ALL matches every set that has at least one bit on.
            return (this._Bits & (mask as SPInvalidationSet)._Bits) != 0;
        }

        /// <summary>
        /// Removes the items in the mask from the Invalidation set.
        /// </summary>
        /// <param name="mask">The mask.</param>
        public override void Clear(IInvalidationSet mask)
        {
            // Removes only the mask's bits and leaves the rest untouched. For example, bits 0x6
            // (HOLEDATA and TIMING) cleared with INVLD_TIMING (0x4) leave 0x2.
            this._Bits &= ~(mask as SPInvalidationSet)._Bits;
        }

        /// <summary>
        /// Returns true if the set is valid. A set is considered valid if its bits are all off.
        /// </summary>
        /// <returns>A <see cref="bool"/> that is true if the set is valid and false otherwise</returns>
        public override bool IsValid()
        {
            // A set with even one bit on is not valid, whichever flag that bit is.
            return this._Bits == 0;
        }

        /// <summary>
        /// Unions the specified item.
        /// </summary>
        /// <param name="item">The item.</param>
        public override void Union(IInvalidationSet item)
        {
            // Same cast rule as IsInvalid: a non-SPInvalidationSet argument throws. Union is
            // idempotent, so adding the same flag twice has no further effect.
            this._Bits |= (item as SPInvalidationSet)._Bits;
        }

        /// <summary>
        /// Returns a string that represents the Invalidation set in its current state.
        /// </summary>
        /// <returns>A <see cref="string"/> containing the current invalidation set state represented in hex format.
        /// This can be used to test various states against predetermined masks.</returns>
        public override string ToString()
        {
            // X16 pads the value to 16 hex digits, so a set with only COORDS shows as
            // 0x0000000000000001. This keeps strings comparable by fixed width.
            return string.Format("Invld set 0x{0:X16}", this._Bits);
        }

        /// <summary>
        /// Returns whether a specified object is equal to the invalidation set.
        /// </summary>
        /// <param name="obj">An object to compare to the Invalidation set.</param>
        /// <returns><c>true</c> if <paramref name="obj"/> is an equal invalidation set and <c>false</c> otherwise.</returns>
        public override bool Equals(object obj)
        {
            SPInvalidationSet other = obj as SPInvalidationSet;
            // Equality compares the whole bit pattern, so a set is equal only to one with exactly
            // the same flags on, not to one that merely overlaps it.
            return other != null && this._Bits == other._Bits;
        }

        /// <summary>
        /// Gets hash code for invalidation set.
        /// </summary>
        /// <returns>An Int 32 of the hashcode for the invalidation set.</returns>
        public override int GetHashCode()
        {
            // Hashes the same bits that Equals compares, so equal sets hash alike and can be used
            // as dictionary keys. This only holds while the set is not mutated afterwards.
            return this._Bits.GetHashCode();
        }
    }
}
