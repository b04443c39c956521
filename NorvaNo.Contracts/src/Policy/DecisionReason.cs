/*
 * Policy outcomes and risk levels; an unset value reads as Allow or Low, and RiskLevel values rise
 * from 0 to 3.
 */
namespace NorvaNo.Contracts.Policy;

public enum PolicyOutcome { Allow, RequireApproval, Deny }
public enum RiskLevel { Low, Medium, High, Critical }
