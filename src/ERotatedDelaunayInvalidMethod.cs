/*
 * Defines an exception whose message always starts with a shared resource text. A caller's message
 * is appended after " - ", and any inner exception is kept as the cause.
 */
using System;
using System.Windows.Forms;

namespace Galmevo.EVLibrary
{
	public class ERotatedDelaunayInvalidMethod : Exception
	{
		public ERotatedDelaunayInvalidMethod() : base(Properties.strResources.stRotatedDelaunayException) { }
		/// <summary>
		/// For example, message "x" gives the resource text followed by " - x".
		/// </summary>
		public ERotatedDelaunayInvalidMethod(string message) : base(string.Format("{0} - {1}", Properties.strResources.stRotatedDelaunayException, message)) { }
		public ERotatedDelaunayInvalidMethod(string message, Exception inner) : base(string.Format("{0} - {1}", Properties.strResources.stRotatedDelaunayException, message), inner) { }
	}
}
