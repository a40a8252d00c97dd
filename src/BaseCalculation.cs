/*
 * Wraps a derived class's DoCalculation with a stale-result flag. StartCalculation runs the
 * calculation and clears the flag only while the object is enabled; otherwise it just marks the
 * results invalid. Switching Enabled back on then runs the deferred calculation. The Force methods
 * run DoCalculation whatever Enabled holds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Galmevo.EVLibrary
{
	public abstract class BaseCalculation : ICalculation
	{
		protected bool _Invalid = false;

		public abstract IEntityOwner Owner { get; set; }

		public bool Invalid { get { return _Invalid; } }
		public bool Enabled
		{
			get { return _Enabled; }
			set
			{
				_Enabled = value;
				// Problems from this deferred run go into a new list that nothing keeps.
				if (_Invalid && _Enabled)  // dirty data and now availible ... so tell'm to recalc
					StartCalculation(new List<string>());
			}
		}

		public abstract void Update(IInvalidationSet mask, List<string> problems);

		public void ForceCalculationIfRequired()
		{
			if (_Invalid)
			{
				DoCalculation(new List<string>());
				_Invalid = false;
			}
		}

		public void ForceCalculation(List<string> problems)
		{
			DoCalculation(problems);
			_Invalid = false;
		}

		protected abstract void DoCalculation(List<string> problems);

		protected bool _Enabled = true;

		/// <summary>
		/// If DoCalculation throws, the flag keeps its previous value.
		/// </summary>
		protected virtual void StartCalculation(List<string> problems)
		{
			if (Debugger.IsAttached && !_Enabled)
				Console.WriteLine(String.Format("{0} disabled", GetType()));
			if (_Enabled)
			{
				DateTime start = DateTime.Now;
				DoCalculation(problems);
				if (Debugger.IsAttached)
					Console.WriteLine(String.Format("{0} completed {1}ms", GetType(), DateTime.Now.Subtract(start).TotalMilliseconds));
				_Invalid = false;
			}
			else
			{
				_Invalid = true;
			}
		}
	}
}
