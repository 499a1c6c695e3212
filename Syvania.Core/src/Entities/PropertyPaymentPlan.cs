/*
 * One payment plan for a unit; a unit can hold several through its PaymentPlans collection.
 */
using Syvania.Core.Common;

namespace Syvania.Core.Entities;

public sealed class PropertyPaymentPlan : EntityBase
{
    public Guid PropertyUnitId { get; set; }
    public PropertyUnit? PropertyUnit { get; set; }
    /// <summary>
    /// Only the cash discount is nullable here, while PropertyUnit and PropertyReservation hold
    /// nullable copies of all four terms.
    /// </summary>
    public decimal DownPaymentPercent { get; set; }
    public int InstallmentPeriodMonths { get; set; }
    public int InstallmentIntervalMonths { get; set; } = 1;
    public decimal? CashDiscountPercent { get; set; }
}
