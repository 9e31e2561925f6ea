/*
 * Defines the set of states an outbox item can hold.
 */
namespace FennoRa;

public enum OutboxStatus { Waiting, Done, NeedsFix, Failed, Held }
