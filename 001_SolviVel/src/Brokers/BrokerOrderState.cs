/*
 * Lists the states a broker can report for an order.
 */
namespace SolviVel.Brokers;

public enum BrokerOrderState { Working, PartFilled, Filled, Cancelled, Rejected, Activated }
