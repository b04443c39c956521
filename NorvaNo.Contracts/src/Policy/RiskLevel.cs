/*
 * Four risk levels numbered 0 to 3 from Low to Critical, so numeric comparison ranks them.
 */
namespace NorvaNo.Contracts.Policy;

public enum RiskLevel
{
    Low,

    Medium,

    High,

    Critical,
}
