// STAND-IN, not a real payment terminal. The booth's pay step (FeatureType.PayPerPlay) asks a card
// reader or coin acceptor for the price through IPaymentProvider; no such billing device or service can
// be had here. This stand-in always answers unpaid: Begin reports that nothing was taken, and it never
// publishes EventType.PaymentAccepted by itself. Only a test's own call to Accept makes it accept.
namespace FennoRa;

/// <summary>Stand-in for the booth's payment terminal; it answers unpaid.</summary>
internal sealed class PaymentTerminal : IPaymentProvider
{
    private readonly EventBus bus;

    public PaymentTerminal(EventBus bus) => this.bus = bus;

    /// <summary>The amount the last pay step asked for, in cents; 0 before any.</summary>
    public int AmountCents { get; private set; }

    /// <summary>Takes the price and answers unpaid: no money is taken here.</summary>
    public bool Begin(int amountCents)
    {
        AmountCents = amountCents;
        return false;
    }

    /// <summary>For a test only: the guest paid, as a real terminal would report it on the bus.</summary>
    public void Accept() => bus.Publish(EventType.PaymentAccepted, AmountCents.ToString());
}
