/*
 * A PolylineClass whose two constructors both set UseOwnStates, UnSelectable and Immobile, so
 * every instance starts out unselectable and immovable.
 */
using System.Xml.Serialization;
using OpenTK.Graphics.OpenGL;

using Galmevo.Utils.IO;

using Galmevo.Utils;
using Galmevo.Utils.UndoManager;
using Galmevo.Utils.Drawing;
using Galmevo.Utils.Drawing.OpenGL;
using Galmevo.Utils.Drawing.DirectX;

using Galmevo.EVLibrary.Forms;
using Galmevo.EVLibrary.Classes;

namespace Galmevo.EVLibrary.Entities
{
	public class StaticPolylineClass : PolylineClass
	{
		public StaticPolylineClass()
		{
            UseOwnStates = true;
            UnSelectable = true;
            Immobile = true;
		}
		
		public StaticPolylineClass(PolylineClassType atype)
			: base(atype)
		{
            UseOwnStates = true;
            UnSelectable = true;
            Immobile = true;
		}
	}
}
