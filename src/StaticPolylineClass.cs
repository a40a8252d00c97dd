/*
 * A PolylineClass variant that each constructor marks as using its own states, unselectable and
 * immobile; the parameterised constructor also passes the type to the base.
 */
using Galmevo.Utils.UndoManager;
using Galmevo.WinForms;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// StaticPolylineClass - PolylineClass 
    /// </summary>
    public class StaticPolylineClass : PolylineClass
    {
        public StaticPolylineClass () 
        { 
            this.UseOwnStates = true;
            this.UnSelectable = true;
            this.Immobile = true;
        }

        public StaticPolylineClass(PolylineClassType atype)
            : base(atype)
        {
            this.UseOwnStates = true;
            this.UnSelectable = true;
            this.Immobile = true;
        }
    }
}
