using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Galmevo.Utils.IO;
using Galmevo.Utils.UndoManager;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// A triangle of a triangulation held as indices only. v[1..3] are the vertex indices in
    /// anticlockwise plan order and e[1..3] the neighbouring triangles, where e[i] lies across the
    /// side from v[i] to v[Inc3[i]] (-1 when there is none); slot 0 of both arrays is unused. A
    /// negative vertex index is a super-triangle corner, so a triangle using one is not valid.
    /// </summary>
    [XSerializable]
    public class BaseTriangle : IXmlSerializable, ICloneable
    {
        public const int STATE_DEFAULT = 0;
        public const int STATE_HIDDEN = 1;

        public int[] v = new int[4];
        public int[] e = new int[4];
        protected int _State = STATE_DEFAULT;
        /// <summary>
        /// False whenever a vertex has changed since the derived class cached its plane values.
        /// </summary>
        protected bool _CalcsDone;

        public BaseTriangle()
        {
        }

        public int State
        {
            get { return _State; }
        }

        public void AssignValues(int v1, int v2, int v3, int e1, int e2, int e3, int state)
        {
            v[1] = v1;
            v[2] = v2;
            v[3] = v3;
            e[1] = e1;
            e[2] = e2;
            e[3] = e3;
            _State = state;
            _CalcsDone = false;
        }

        public int GetV(int i)
        {
            return v[i];
        }

        public int GetE(int i)
        {
            return e[i];
        }

        public void GetAllV(out int v1, out int v2, out int v3)
        {
            v1 = v[1];
            v2 = v[2];
            v3 = v[3];
        }

        public virtual void SetV(int i, int v1)
        {
            v[i] = v1;
        }

        public void SetE(int i, int e1)
        {
            e[i] = e1;
        }

        /// <summary>
        /// Side (1..3) whose neighbour is triIndex, or 0 when triIndex is not a neighbour.
        /// </summary>
        public int SideOf(int triIndex)
        {
            if (e[1] == triIndex) return 1;
            if (e[2] == triIndex) return 2;
            if (e[3] == triIndex) return 3;
            return 0;
        }

        /// <summary>
        /// Slot (1..3) holding vertex index vertex, or 0.
        /// </summary>
        public int SlotOf(int vertex)
        {
            if (v[1] == vertex) return 1;
            if (v[2] == vertex) return 2;
            if (v[3] == vertex) return 3;
            return 0;
        }

        public bool HasSuperVertex()
        {
            return v[1] < 0 || v[2] < 0 || v[3] < 0;
        }

        /// <summary>
        /// Valid means not hidden and not attached to a super-triangle corner.
        /// </summary>
        public bool IsValid()
        {
            return _State != STATE_HIDDEN && !HasSuperVertex();
        }

        public void Hide()
        {
            _State = STATE_HIDDEN;
        }

        /// <summary>
        /// The first vertex that is a data point, or -1 when all three are super corners.
        /// </summary>
        public int FirstValidVertex()
        {
            for (int i = 1; i <= 3; i++)
            {
                if (v[i] >= 0)
                    return v[i];
            }
            return -1;
        }

        #region IXmlSerializable
        public XmlSchema GetSchema()
        {
            return null;
        }

        public virtual void ReadXml(XmlReader reader)
        {
            XmlExtendedReader r = reader as XmlExtendedReader;
            r.ReadArray("v", ref v);
            r.ReadArray("e", ref e);
            _State = r.ReadInt("State", STATE_DEFAULT);
            _CalcsDone = false;
        }

        public virtual void WriteXml(XmlWriter writer)
        {
            XmlExtendedWriter w = writer as XmlExtendedWriter;
            w.WriteArray("v", v);
            w.WriteArray("e", e);
            w.WriteValue("State", _State);
        }
        #endregion

        #region ICloneable
        public virtual object Clone()
        {
            BaseTriangle result = new BaseTriangle();
            result.AssignData(this, AssignDataType.Copy);
            return result;
        }

        public virtual void AssignData(object anObj, AssignDataType assignType)
        {
            BaseTriangle other = anObj as BaseTriangle;
            if (other == null)
                throw new ArgumentException("Attempted AssignData from non BaseTriangle object");
            Array.Copy(other.v, v, 4);
            Array.Copy(other.e, e, 4);
            _State = other._State;
            _CalcsDone = false;
        }
        #endregion
    }
}
