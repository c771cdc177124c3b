// Stand-in for NinjaTrader 8, the host (not rebuilt): the chart, Chart Trader and the drawing helpers the indicator calls. Drawing runs only inside NinjaTrader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Tools;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;

namespace NinjaTrader.Core
{
	public static class Globals
	{
		private static SharpDX.DirectWrite.Factory _directWriteFactory;

		public static SharpDX.DirectWrite.Factory DirectWriteFactory => _directWriteFactory ?? (_directWriteFactory = new SharpDX.DirectWrite.Factory());

		public static string FormatCurrency(double value)
		{
			return value.ToString("C2", CultureInfo.GetCultureInfo("en-US"));
		}
	}
}

namespace NinjaTrader.Gui
{
	public class CategoryOrderAttribute : Attribute
	{
		/// <summary>
		/// The category and order passed here are ignored, so this stub attribute has no effect; in
		/// NinjaTrader it sets the order in which property categories appear in the indicator's
		/// property grid.
		/// </summary>
		public CategoryOrderAttribute(string category, int order)
		{
		}
	}

	public class Stroke
	{
		public System.Windows.Media.Brush Brush { get; set; }
	}

	public static class DxExtensions
	{
		public static SharpDX.Direct2D1.Brush ToDxBrush(this System.Windows.Media.Brush brush, RenderTarget renderTarget)
		{
			var color = ((System.Windows.Media.SolidColorBrush)brush).Color;
			return new SolidColorBrush(renderTarget, new SharpDX.Mathematics.Interop.RawColor4(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f));
		}
	}
}

namespace NinjaTrader.Gui.Tools
{
	public class SimpleFont
	{
		public string Family { get; set; } = "Arial";
		public float Size { get; set; } = 12;

		public TextFormat ToDirectWriteTextFormat()
		{
			return new TextFormat(Core.Globals.DirectWriteFactory, Family, Size);
		}
	}

	public class AccountSelector
	{
		private Account _selectedAccount;

		public event EventHandler SelectionChanged;

		public Account SelectedAccount
		{
			get { return _selectedAccount; }
			set
			{
				if (_selectedAccount == value)
					return;
				_selectedAccount = value;
				SelectionChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}
}

namespace NinjaTrader.Gui.Chart
{
	public enum ChartTraderVisibility { Collapsed, Visible, VisibleCollapsed }

	public class ChartControlProperties
	{
		public System.Windows.Media.Brush ChartBackground { get; set; }
		public SimpleFont LabelFont { get; set; }
	}

	public class ChartControl
	{
		public ChartControlProperties Properties { get; set; }
		public Chart OwnerChart { get; set; }
		public Dispatcher Dispatcher { get; } = Dispatcher.CurrentDispatcher;
	}

	public class ChartScale
	{
		public double MaxValue { get; set; }
		public double MinValue { get; set; }
		public int Height { get; set; }

		public int GetYByValue(double value)
		{
			return (int)((MaxValue - value) / (MaxValue - MinValue) * Height);
		}
	}

	public class ChartPanel
	{
		public int W { get; set; }
		public int H { get; set; }
	}

	// The chart window: its controls by automation id.
	public class Chart
	{
		public Dictionary<string, object> Controls { get; } = new Dictionary<string, object>();
		public ChartTraderVisibility ChartTraderVisibility { get; set; }

		public object FindFirst(string automationId)
		{
			object control;
			Controls.TryGetValue(automationId, out control);
			return control;
		}
	}

	public class ChartTab
	{
	}

	public class ChartTraderProperties
	{
		public Stroke ProfitTarget { get; set; }
		public Stroke StopLoss { get; set; }
		public int OrderDisplayBarLength { get; set; }
	}

	public class ChartTrader
	{
		public ChartTraderProperties Properties { get; set; }
	}

	public static class ChartHelper
	{
		public static void SetChartTraderVisibility(ChartControl chartControl, ChartTraderVisibility visibility)
		{
			chartControl.OwnerChart.ChartTraderVisibility = visibility;
		}
	}
}
