/*
 * Runs the OrderPnlLabels indicator against stub host objects and checks its private state and
 * text through reflection. The constructor builds the shared fixture: an account holding a long
 * position of 2 at 100.00, a working sell stop at 99.50, and a working order on a different
 * instrument. It also builds a chart that exposes Chart Trader and the account selector by
 * automation id. Start walks the indicator through the host states up to Historical and then
 * drains the dispatcher. Each test then drives account, position and selector events and reads the
 * private _orders, _position and GetOrderText members.
 */
using System;
using System.Reflection;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators.ixvivik_studio;
using Xunit;

public class OrderPnlLabelsTests
{
	private readonly Instrument _instrument = new Instrument { MasterInstrument = new MasterInstrument { PointValue = 50, TickSize = 0.25 } };
	private readonly Account _account = new Account();
	private readonly AccountSelector _selector = new AccountSelector();
	private readonly Chart _chart = new Chart();
	private readonly Position _position;
	private readonly Order _stop;

	// An account with a long 2 at 100.00, a working sell stop at 99.50 and a working order on another instrument.
	public OrderPnlLabelsTests()
	{
		_position = new Position { Instrument = _instrument, AveragePrice = 100 };
		_account.UpdatePosition(_position, MarketPosition.Long, 2);
		_stop = MakeOrder(OrderAction.Sell, OrderType.StopMarket, 0, 99.5);
		_account.UpdateOrder(_stop, OrderState.Working);
		// This order uses a different Instrument object, so the indicator must leave it out; the
		// first test expects only _stop.
		_account.UpdateOrder(new Order { Instrument = new Instrument(), OrderAction = OrderAction.Sell, StopPrice = 10 }, OrderState.Working);
		_selector.SelectedAccount = _account;
		// These two ids are what Chart.FindFirst answers, so the indicator can reach Chart Trader
		// and the account selector through the chart.
		_chart.Controls["ChartWindowChartTraderControl"] = new ChartTrader();
		_chart.Controls["ChartTraderControlAccountSelector"] = _selector;
	}

	private Order MakeOrder(OrderAction action, OrderType type, double limitPrice, double stopPrice)
	{
		return new Order { Instrument = _instrument, OrderAction = action, OrderType = type, LimitPrice = limitPrice, StopPrice = stopPrice, Quantity = 2 };
	}

	// As NinjaTrader starts an indicator on a chart.
	private OrderPnlLabels Start()
	{
		// The ChartControl takes Dispatcher.CurrentDispatcher, which is the test thread's
		// dispatcher, so Pump runs any work the indicator posts to it.
		var indicator = new OrderPnlLabels { Instrument = _instrument, ChartControl = new ChartControl { OwnerChart = _chart } };
		foreach (var state in new[] { State.SetDefaults, State.Configure, State.DataLoaded, State.Historical })
			indicator.SetState(state);
		Pump();
		return indicator;
	}

	/// <summary>
	/// Queues a Background-priority item that ends the frame, then runs the dispatcher loop until
	/// that item runs. Anything queued earlier at the same or higher priority therefore runs before
	/// Pump returns.
	/// </summary>
	private static void Pump()
	{
		var frame = new DispatcherFrame();
		Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
		Dispatcher.PushFrame(frame);
	}

	private static object Field(OrderPnlLabels indicator, string name)
	{
		// GetField gives null for a name that is not a private instance field of OrderPnlLabels,
		// and the chained GetValue then throws a NullReferenceException.
		return typeof(OrderPnlLabels).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(indicator);
	}

	[Fact]
	public void FollowsTheSelectedAccountsOrdersAndPosition()
	{
		var indicator = Start();
		Assert.Equal(ChartTraderVisibility.Visible, _chart.ChartTraderVisibility);
		Assert.Equal(new[] { _stop }, Field(indicator, "_orders"));
		Assert.Same(_position, Field(indicator, "_position"));

		var limit = MakeOrder(OrderAction.Sell, OrderType.Limit, 101, 0);
		// The accepted limit is added, the filled stop is dropped, and a flat position clears
		// _position.
		_account.UpdateOrder(limit, OrderState.Accepted);
		_account.UpdateOrder(_stop, OrderState.Filled);
		_account.UpdatePosition(_position, MarketPosition.Flat, 0);
		Assert.Equal(new[] { limit }, Field(indicator, "_orders"));
		Assert.Null(Field(indicator, "_position"));

		var other = new Account();
		var otherStop = MakeOrder(OrderAction.Buy, OrderType.StopMarket, 0, 102);
		other.UpdateOrder(otherStop, OrderState.Accepted);
		// After the switch, only the new account's orders count, and later events on the old
		// account are ignored.
		_selector.SelectedAccount = other;
		_account.UpdateOrder(MakeOrder(OrderAction.Sell, OrderType.Limit, 103, 0), OrderState.Working);
		Assert.Equal(new[] { otherStop }, Field(indicator, "_orders"));

		// Once the indicator is Terminated, further events and selector changes must leave _orders
		// empty.
		indicator.SetState(State.Terminated);
		Pump();
		other.UpdateOrder(MakeOrder(OrderAction.Buy, OrderType.Limit, 98, 0), OrderState.Working);
		_selector.SelectedAccount = _account;
		Assert.Equal(new Order[0], Field(indicator, "_orders"));
	}

	[Fact]
	public void LabelsExitOrdersByTheirDistanceFromThePosition()
	{
		var indicator = Start();
		Func<Order, string> text = o => (string)typeof(OrderPnlLabels).GetMethod("GetOrderText", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(indicator, new object[] { o });
		var sellLimit = MakeOrder(OrderAction.Sell, OrderType.Limit, 101.25, 0);
		var buyLimit = MakeOrder(OrderAction.BuyToCover, OrderType.Limit, 99, 0);

		// With tick 0.25 and point value 50, the stop is 99.50 - 100.00 = -0.50 points against the
		// long, which is -0.50 / 0.25 = -2 ticks and -0.50 × 50 × 2 = -$50.00.
		Assert.Equal("-0.50P -2T -$50.00", text(_stop));
		Assert.Equal("+1.25P +5T +$125.00", text(sellLimit));
		// A buy order does not close a long position, so it gets no label.
		Assert.Equal("", text(buyLimit));

		// Each of these flags drops only its own part of the text and keeps the order of the rest.
		indicator.VisibleInfoRangePoints = false;
		Assert.Equal("-2T -$50.00", text(_stop));
		indicator.VisibleInfoRangePoints = true;
		indicator.VisibleInfoRangeTicks = false;
		Assert.Equal("-0.50P -$50.00", text(_stop));
		indicator.VisibleInfoRangeTicks = true;
		indicator.VisibleInfoAmount = false;
		Assert.Equal("-0.50P -2T", text(_stop));
		indicator.VisibleInfoAmount = true;

		_account.UpdatePosition(_position, MarketPosition.Short, 2);
		// Against a short position the sign flips: 100.00 - 99.00 = +1.00 points, which is +4
		// ticks and 1.00 × 50 × 2 = +$100.00.
		Assert.Equal("+1.00P +4T +$100.00", text(buyLimit));
		Assert.Equal("", text(sellLimit));

		_account.UpdatePosition(_position, MarketPosition.Flat, 0);
		Assert.Equal("", text(buyLimit));
	}
}
