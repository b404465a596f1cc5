/*
 * These tests use Payment, StockMovement and NumberingPolicy as plain objects. They check
 * allocation limits and statuses on a customer payment, and the sign rule for stock quantities.
 * They also check how a numbering policy formats its numbers, advances its sequence and rewinds
 * it.
 */
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Tests.Domain;

public class PaymentStockNumberingTests
{
    private static Payment NewPayment(decimal amount) => new(
        Guid.NewGuid(), PaymentType.CustomerPayment, "REG-1", new DateOnly(2026, 3, 1), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), amount, false);

    [Fact]
    public void Allocation_needs_a_validated_payment_and_stays_within_its_amount()
    {
        var payment = NewPayment(100m);
        // A payment that has not been validated accepts no allocation.
        Assert.Throws<DomainException>(() => payment.Allocate(Guid.NewGuid(), 10m));

        payment.Validate();
        payment.Allocate(Guid.NewGuid(), 60m);
        Assert.Equal(PaymentStatus.PartiallyAllocated, payment.Status);
        // After 60 of the 100 is allocated, 40 remains, so 41 is refused and 40 fills the payment.
        Assert.Throws<DomainException>(() => payment.Allocate(Guid.NewGuid(), 41m));
        payment.Allocate(Guid.NewGuid(), 40m);
        Assert.Equal(PaymentStatus.FullyAllocated, payment.Status);

        // Cancelling the 60 allocation drops the allocated amount to 40 and puts the status back
        // to partial.
        payment.CancelAllocation(payment.Allocations[0].Id);
        Assert.Equal(40m, payment.AllocatedAmount);
        Assert.Equal(PaymentStatus.PartiallyAllocated, payment.Status);

        payment.Cancel();
        // Once the payment is cancelled, cancelling an allocation leaves its status at Cancelled.
        payment.CancelAllocation(payment.Allocations[0].Id);
        Assert.Equal(PaymentStatus.Cancelled, payment.Status);
    }

    [Fact]
    public void Stock_movement_quantity_is_positive_except_for_adjustments()
    {
        // A negative quantity is refused for an Out movement but allowed for an Adjustment, whose
        // valuation uses the quantity's size: 2×5 = 10.
        Assert.Throws<DomainException>(() => new StockMovement(Guid.NewGuid(), new DateOnly(2026, 1, 1), StockMovementType.Out, Guid.NewGuid(), Guid.NewGuid(), -1m, 5m));
        var adjustment = new StockMovement(Guid.NewGuid(), new DateOnly(2026, 1, 1), StockMovementType.Adjustment, Guid.NewGuid(), Guid.NewGuid(), -2m, 5m);
        Assert.Equal(10m, adjustment.ValuationAmount);
    }

    [Fact]
    public void Numbering_expands_the_prefix_advances_and_rewinds_only_the_last_number()
    {
        // YYYY in the prefix becomes the year of the given date, and the sequence starts at 1,
        // padded to six digits.
        var policy = new NumberingPolicy(Guid.NewGuid(), NumberingType.CustomerInvoice, "FA-YYYY");
        var at = new DateTime(2026, 5, 1);
        Assert.Equal("FA-2026-000001", policy.NextNumber(at));
        Assert.True(policy.IsGeneratedFormat(policy.NextNumber(DateTime.Today)));

        // NextNumber only reads the coming number, while Advance consumes it. After two advances
        // the sequence stands at 3, so rewinding the first number fails. Rewinding the 000002
        // number, the last one issued, succeeds and sets the sequence back to 2.
        var issued = policy.NextNumber();
        policy.Advance();
        policy.Advance();
        Assert.False(policy.TryRewind(issued));
        Assert.True(policy.TryRewind(policy.NextNumber().Replace("000003", "000002")));
        Assert.Equal(2, policy.NextSequence);
        // Product numbering has ART as its default prefix.
        Assert.Equal("ART", NumberingType.Product.DefaultPrefix());
    }
}
