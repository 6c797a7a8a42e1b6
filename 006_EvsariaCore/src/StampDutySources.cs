namespace Evsaria.Core;

/// <summary>The refund corrections a stamp-duty row can come from (StampDuty.Source).</summary>
public enum StampDutySource
{
    CustomerRefundPhysicalReversal,
    CustomerRefundPhysicalCorrection
}
