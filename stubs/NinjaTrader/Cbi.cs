// Stand-in for NinjaTrader 8, the host (not rebuilt): the account, its orders and positions as the indicator uses them.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace NinjaTrader.Cbi
{
	public enum MarketPosition { Flat, Long, Short }

	public enum OrderAction { Buy, BuyToCover, Sell, SellShort }

	public enum OrderType { Limit, Market, MIT, StopLimit, StopMarket }

	public enum OrderState { Accepted, Cancelled, CancelPending, CancelSubmitted, ChangePending, ChangeSubmitted, Filled, Initialized, PartFilled, Rejected, Submitted, TriggerPending, Unknown, Working }

	public enum ErrorCode { NoError, OrderRejected }

	public class MasterInstrument
	{
		public double PointValue { get; set; }
		public double TickSize { get; set; }

		// The price with as many decimals as the tick size has.
		public string FormatPrice(double price)
		{
			string tick = ((decimal)TickSize).ToString(CultureInfo.InvariantCulture);
			int decimals = tick.Contains(".") ? tick.Length - tick.IndexOf('.') - 1 : 0;
			return price.ToString("F" + decimals, CultureInfo.InvariantCulture);
		}
	}

	public class Instrument
	{
		public MasterInstrument MasterInstrument { get; set; }
	}

	public class Order
	{
		public Instrument Instrument { get; set; }
		public OrderAction OrderAction { get; set; }
		public OrderType OrderType { get; set; }
		public OrderState OrderState { get; set; }
		public double LimitPrice { get; set; }
		public double StopPrice { get; set; }
		public int Quantity { get; set; }

		public static bool IsTerminalState(OrderState state)
		{
			return state == OrderState.Filled || state == OrderState.Cancelled || state == OrderState.Rejected || state == OrderState.Unknown;
		}
	}

	public class Position
	{
		public Instrument Instrument { get; set; }
		public MarketPosition MarketPosition { get; set; }
		public double AveragePrice { get; set; }
		public int Quantity { get; set; }
	}

	public class OrderEventArgs : EventArgs
	{
		public Order Order { get; set; }
		public OrderState OrderState { get; set; }
		public DateTime Time { get; set; }
		public ErrorCode Error { get; set; }
		public string Comment { get; set; }
	}

	public class PositionEventArgs : EventArgs
	{
		public Position Position { get; set; }
		public MarketPosition MarketPosition { get; set; }
		public int Quantity { get; set; }
	}

	public class Account
	{
		public List<Order> Orders { get; } = new List<Order>();
		public List<Position> Positions { get; } = new List<Position>();
		public event EventHandler<OrderEventArgs> OrderUpdate;
		public event EventHandler<PositionEventArgs> PositionUpdate;

		// The host's part: an order reaches a new state.
		public void UpdateOrder(Order order, OrderState state)
		{
			order.OrderState = state;
			if (!Orders.Contains(order))
				Orders.Add(order);
			// Handlers run synchronously on the caller's thread, so the tests can assert right
			// after each update.
			OrderUpdate?.Invoke(this, new OrderEventArgs { Order = order, OrderState = state, Time = DateTime.Now });
		}

		// The host's part: a position changes.
		public void UpdatePosition(Position position, MarketPosition marketPosition, int quantity)
		{
			position.MarketPosition = marketPosition;
			position.Quantity = quantity;
			if (!Positions.Contains(position))
				Positions.Add(position);
			PositionUpdate?.Invoke(this, new PositionEventArgs { Position = position, MarketPosition = marketPosition, Quantity = quantity });
		}
	}
}
