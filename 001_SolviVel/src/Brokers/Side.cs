/*
 * Order direction, and the four order types a broker order can take.
 */
namespace SolviVel.Brokers;

public enum Side { Buy, Sell }
public enum BrokerOrderType { Market, Limit, StopMarket, StopLimit }
