// Stand-in for NinjaTrader 8, the host (not rebuilt): the script base as the indicator uses it; SetState is how the host drives a script.
using System;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Chart;

namespace NinjaTrader.Data
{
	public class Bars
	{
	}
}

namespace NinjaTrader.NinjaScript
{
	public enum State { SetDefaults, Configure, DataLoaded, Historical, Realtime, Terminated }

	public abstract class NinjaScriptBase
	{
		public State State { get; private set; }
		public string Name { get; set; }
		public Instrument Instrument { get; set; }
		public double TickSize => Instrument.MasterInstrument.TickSize;
		public Data.Bars Bars { get; set; }
		public ChartControl ChartControl { get; set; }
		public ChartPanel ChartPanel { get; set; }
		public SharpDX.Direct2D1.RenderTarget RenderTarget { get; set; }

		public void SetState(State state)
		{
			State = state;
			OnStateChange();
		}

		// The Output window.
		public void Print(object value)
		{
			Console.WriteLine(value);
		}

		protected virtual void OnStateChange()
		{
		}

		protected virtual void OnBarUpdate()
		{
		}

		protected virtual void OnRender(ChartControl chartControl, ChartScale chartScale)
		{
		}
	}
}

namespace NinjaTrader.NinjaScript.Indicators
{
	public class Indicator : NinjaScriptBase
	{
		public bool IsOverlay { get; set; }
	}
}
