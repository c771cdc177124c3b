/*
 * Draws a label beside each active order on the chart's instrument, showing the order price's
 * distance from the open position's average price in points, ticks and currency. When the
 * indicator reaches Historical with a chart, WPF_Init runs on the chart dispatcher. It finds the
 * Chart Trader control and its account selector, and SetAccount loads that account's active orders
 * and position, then subscribes to the account's order and position events. Those handlers keep
 * _orders and _position current from another thread. OnRender copies the list under a lock and
 * draws each label. On termination the subscriptions are removed through SetAccount(null).
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using NinjaTrader.NinjaScript;
using NinjaTrader.Data;
#endregion

namespace NinjaTrader.NinjaScript.Indicators.ixvivik_studio
{
	[CategoryOrder("Visible Info", 10)]
	public partial class OrderPnlLabels : Indicator
	{
		// WPF
		private bool _init;

		// PARAMETERS
		[Display(GroupName = "Visible Info", Order = 10, Name="Show Range in Points")]
		public bool VisibleInfoRangePoints { get; set; }
		[Display(GroupName = "Visible Info", Order = 20, Name="Show Range in Ticks")]
		public bool VisibleInfoRangeTicks { get; set; }
		[Display(GroupName = "Visible Info", Order = 30, Name="Show $ Amount")]
		public bool VisibleInfoAmount { get; set; }
		[Display(GroupName = "Visual", Order = 1, Name="Marker shift (px)")]
		public float MarkerShift { get; set; }

		/// <summary>
		/// Gates both PrintDebug overloads; while false they return without printing.
		/// </summary>
		private bool					_debugInfo;
		
		// INTERNAL
		private Account					_account;
		/// <summary>
		/// Active orders on this chart's instrument for the selected account; SetAccount and the
		/// order handler write it and OnRender reads it, so every access locks on the list itself.
		/// </summary>
		private List<Order>				_orders;
		/// <summary>
		/// Null when there is no account or the position is flat; the field is only ever replaced
		/// whole, never changed in place.
		/// </summary>
		private Position				_position;
		
		// WPF
		private ChartTab					_chartTab;
		private Gui.Chart.Chart				_chartWindow;
		private ChartTrader					_chartTrader;
		private AccountSelector				_chartTraderAccountSelector;

		protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Name = "OrderPnlLabels";
				IsOverlay = true;
				VisibleInfoRangePoints = true;
				VisibleInfoRangeTicks = true;
				VisibleInfoAmount = true;
				MarkerShift = 0;
			}
			else if (State == State.Configure)
			{
				_orders = new List<Order>();
			}
			else if (State == State.Historical)
			{
				// Chart controls exist only when there is a chart; _init makes sure the setup is
				// queued only once.
				if (ChartControl != null && !_init)
				{
					_init = true;
					ChartControl.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(WPF_Init));
				}
			}
			else if (State == State.Terminated)
			{
				// Cleanup is queued only if setup was, and runs on the dispatcher like the setup
				// it undoes.
				if (_init)
					ChartControl.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(WPF_Cleanup));
			}
		}

		protected override void OnBarUpdate()
		{
			
		}

		/// <summary>
		/// A tracked order is dropped once it reaches a terminal state, and an untracked one is
		/// added only while active, so a terminal update for an order never seen is ignored.
		/// </summary>
		private void OnAccountOrderUpdate(object sender, OrderEventArgs e)
		{
			if (e.Order.Instrument != Instrument)
				return;
			
			PrintDebug(e.Time, string.Format("{0}",
				$"OnOrderUpdate === {e.Order}" 
				));
			
			if (e.Error != ErrorCode.NoError)
				PrintDebug(e.Time, string.Format("{0}",
								$"OnOrderUpdate === ERROR: {e.Error} comment: {e.Comment}" 
								));
		
			/* ORDERS */			
			if (_orders.Contains(e.Order))
			{
				if (Order.IsTerminalState(e.OrderState))
				{
					PrintDebug(e.Time, string.Format("{0}",
						$"OnOrderUpdate === Remove from list {e.Order}"
					));
					
					lock (_orders)
						_orders.Remove(e.Order);
				}
			}
			else if (IsActiveOrder(e.Order))
			{
				PrintDebug(e.Time, string.Format("{0}",
					$"OnOrderUpdate === Add to list {e.Order}"
				));
				
				lock (_orders)
					_orders.Add(e.Order);
			}
		}
		
		private void OnAccountPositionUpdate(object sender, PositionEventArgs e)
		{
			if (e.Position.Instrument != Instrument)
				return;
			
			PrintDebug(string.Format("{0}",
				$"OnPositionUpdate === {e.Position}"
			));

			// Clearing the position makes GetOrderText return empty text, so no labels are drawn
			// while flat.
			if (e.MarketPosition == MarketPosition.Flat || e.Quantity == 0)
				// FLAT
				_position = null;
			else
				// UPDATE
				_position = e.Position;

		}
		
		protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
		{
            if (Bars is null || ChartControl is null)
                return;
			
			base.OnRender(chartControl, chartScale);
			
			// Stays null until WPF_Init has run on the dispatcher, or if the Chart Trader control
			// was not found.
			if (_chartTrader == null)
				return;
			
			// The previous mode is restored at the end of the method.
			AntialiasMode oldAntialiasMode = RenderTarget.AntialiasMode;
			RenderTarget.AntialiasMode = AntialiasMode.PerPrimitive;
			
			var targetBrush = _chartTrader.Properties.ProfitTarget.Brush.ToDxBrush(RenderTarget);
			
			var targetTextBrush = GetContrastTextBrush(_chartTrader.Properties.ProfitTarget.Brush).ToDxBrush(RenderTarget);
			var stopBrush = _chartTrader.Properties.StopLoss.Brush.ToDxBrush(RenderTarget);
			
			var stopTextBrush = GetContrastTextBrush(_chartTrader.Properties.StopLoss.Brush).ToDxBrush(RenderTarget);
			var borderBrush = GetContrastTextBrush(chartControl.Properties.ChartBackground).ToDxBrush(RenderTarget);
			
			var tf = chartControl.Properties.LabelFont.ToDirectWriteTextFormat();
			tf.ParagraphAlignment = ParagraphAlignment.Center;
			tf.TextAlignment = SharpDX.DirectWrite.TextAlignment.Trailing;
			
			// Right edge of the labels: the panel width minus OrderDisplayBarLength percent of it,
			// plus MarkerShift; e.g. width 1000, length 20 and shift 0 give 800.
			var rightX = ChartPanel.W - (ChartPanel.W * _chartTrader.Properties.OrderDisplayBarLength * 0.01f) + MarkerShift;

			// Order updates change the list on another thread, so a copy taken under the lock is drawn.
			Order[] orders;
			lock (_orders)
				orders = _orders.ToArray();

			foreach (var o in orders)
			{
				// The copy can hold orders that became inactive since their last event, so each
				// order's state is checked again.
				if (!IsActiveOrder(o))
					continue;

				var text = GetOrderText(o);
				
				// Empty when there is no position, when the order would add to the position, or
				// when all three Visible Info options are off.
				if (text == "")
					continue;
				
				var txt = new TextLayout(Core.Globals.DirectWriteFactory, text, tf, ChartPanel.W, ChartPanel.H);
				// Text ends 3 px left of rightX.
				var left = rightX - 3f - txt.Metrics.Width;
				
				// Uses the limit price when set, otherwise the stop price, and centres the label
				// on it vertically.
				float y = chartScale.GetYByValue(o.LimitPrice > 0 ? o.LimitPrice : o.StopPrice) - txt.Metrics.Height / 2f;
							
				// Pads 3 px left and right, 2 px above and 1 px below the text.
				var rect = new SharpDX.RectangleF(
					left - 3f,
					y - 2f,
					txt.Metrics.Width + 6f,
					txt.Metrics.Height + 3f);
				
				// Limit orders use the profit-target colour and all other orders use the stop-loss
				// colour, each with black or white text picked for contrast.
				RenderTarget.FillRectangle(rect, o.OrderType == OrderType.Limit ? targetBrush : stopBrush);
				RenderTarget.DrawText(text, tf, rect, o.OrderType == OrderType.Limit ? targetTextBrush : stopTextBrush);

				// The border gets black or white, whichever contrasts with the chart background.
				RenderTarget.DrawRectangle(rect, borderBrush);
				txt.Dispose();
			}
			
			targetBrush.Dispose();
			targetTextBrush.Dispose();
			stopBrush.Dispose();
			stopTextBrush.Dispose();
			borderBrush.Dispose();
			
			tf.Dispose();

			RenderTarget.AntialiasMode = oldAntialiasMode;
		}

		/// <summary>
		/// Non-solid brushes fall back to white; e.g. pure yellow (255,255,0) gives
		/// (76.2+149.7)/255 ≈ 0.886, so black text.
		/// </summary>
		private System.Windows.Media.Brush GetContrastTextBrush(System.Windows.Media.Brush background)
		{
			var brush = background as System.Windows.Media.SolidColorBrush;
			if (brush == null)
				return Brushes.White;

			Color bgColor = brush.Color;
			// относительная яркость (Rec. 601)
			double luminance = (0.299 * bgColor.R + 0.587 * bgColor.G + 0.114 * bgColor.B) / 255.0;

			// светлый фон -> чёрный текст, тёмный фон -> белый текст
			return luminance > 0.5 ? Brushes.Black : Brushes.White;
		}


		string GetPositionString()
		{
			return "";
		}

		/// <summary>
		/// Builds the label text; amount is positive when filling the order at its price would be a
		/// profit. E.g. long at 100.00 with a sell limit at 101.50 for 2 contracts, point value 50
		/// and tick 0.25 gives amount 1.5, 6 ticks and money 150.
		/// </summary>
		string GetOrderText(Order o)
		{
			// Position updates arrive on another thread, so the position is read once.
			var position = _position;

			if (position == null)
				return "";

			double amount = 0;

			string ret = "";

			// A long position shows only sell-side orders, because a buy order would add to the
			// position rather than close it.
			if (position.MarketPosition == MarketPosition.Long)
			{
				if (o.OrderAction == OrderAction.Buy || o.OrderAction == OrderAction.BuyToCover)
					return ret;
				
				amount = (o.LimitPrice > 0 ? o.LimitPrice : o.StopPrice) - position.AveragePrice;
			}
			else if (position.MarketPosition == MarketPosition.Short)
			{
				if (o.OrderAction == OrderAction.Sell || o.OrderAction == OrderAction.SellShort)
					return ret;

				amount = position.AveragePrice - (o.LimitPrice > 0 ? o.LimitPrice : o.StopPrice);
			}

			// Scales by the order's own quantity, not the position's.
			double money = amount * o.Quantity * Instrument.MasterInstrument.PointValue;
			
			if (VisibleInfoRangePoints)
				ret += $"{(amount > 0 ? "+" : "-")}{Instrument.MasterInstrument.FormatPrice(Math.Abs(amount))}P";

			if (VisibleInfoRangeTicks)
				ret += $"{(ret.Length <= 0 ? "" : " ")}{(amount > 0 ? "+" : "-")}{(int)Math.Round(Math.Abs(amount) / TickSize)}T";

			if (VisibleInfoAmount)
				ret += $"{(ret.Length <= 0 ? "" : " ")}{(amount > 0 ? "+" : "-")}{Core.Globals.FormatCurrency(Math.Abs(money))}";
			
			return ret;
		}

		/// <summary>
		/// Covers the states in which an order can still fill or change; every other state makes it
		/// inactive.
		/// </summary>
		bool IsActiveOrder(Order order)
		{
			return (order.OrderState == OrderState.Initialized || order.OrderState == OrderState.Accepted || order.OrderState == OrderState.ChangePending || order.OrderState == OrderState.PartFilled || order.OrderState == OrderState.TriggerPending || order.OrderState == OrderState.Working);
		}

		private void PrintDebug(DateTime time, string text)
		{
			if (!_debugInfo)
				return;
			
				Print($"[{Name}] {time.ToString("yyyy.MM.dd HH:mm:ss")} : " + text);
		}

		/// <summary>
		/// For position updates, which supply no time here, so the timestamp is shown as
		/// placeholders.
		/// </summary>
		private void PrintDebug(string text)
		{
			if (!_debugInfo)
				return;
			
				Print($"[{Name}] ####.##.## ##:##:## : " + text);
		}
		
		private void WPF_Init()
		{
			// CHART WINDOW
			// set ChartTrader to always be shown for accessing buttons
			ChartHelper.SetChartTraderVisibility(ChartControl, ChartTraderVisibility.Visible);
				
			// Runs after Chart Trader is made visible, so its controls can be looked up by name.
			CreateWPFControls();
		}

		private void CreateWPFControls()
		{
			_chartWindow = ChartControl.OwnerChart;
			// The lookups and the as casts give null if a control is missing or of another type.
			_chartTrader = _chartWindow.FindFirst("ChartWindowChartTraderControl") as ChartTrader;
			_chartTraderAccountSelector = _chartWindow.FindFirst("ChartTraderControlAccountSelector") as AccountSelector;
			_chartTraderAccountSelector.SelectionChanged += OnAccountSelectionChanged;
			SetAccount(_chartTraderAccountSelector.SelectedAccount);
		}

		private void OnAccountSelectionChanged(object sender, EventArgs e)
		{
			SetAccount(_chartTraderAccountSelector.SelectedAccount);
		}

		// Follows the account: its active orders and open position on this instrument, then its updates.
		private void SetAccount(Account account)
		{
			// Unsubscribes from the previous account first, so its events stop changing the order
			// list and position.
			if (_account != null)
			{
				_account.OrderUpdate -= OnAccountOrderUpdate;
				_account.PositionUpdate -= OnAccountPositionUpdate;
			}

			_account = account;
			// Old state is cleared before the new account is loaded, and also when the account is
			// null.
			lock (_orders)
				_orders.Clear();
			_position = null;

			if (_account == null)
				return;

			lock (_orders)
				_orders.AddRange(_account.Orders.Where(o => o.Instrument == Instrument && IsActiveOrder(o)));
			// Takes the first non-flat position on this instrument, or null if there is none.
			_position = _account.Positions.FirstOrDefault(p => p.Instrument == Instrument && p.MarketPosition != MarketPosition.Flat);

			// Subscribes only after the initial load.
			_account.OrderUpdate += OnAccountOrderUpdate;
			_account.PositionUpdate += OnAccountPositionUpdate;
		}

		private void WPF_Cleanup()
		{
			DisposeWPFControls();
		}

		private void DisposeWPFControls()
		{
			_chartTraderAccountSelector.SelectionChanged -= OnAccountSelectionChanged;
			// Passing null unsubscribes the account events and clears the orders and position.
			SetAccount(null);
		}
	}
}
