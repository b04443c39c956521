/*
 * Holds one pricing row: a provider, its bare model id, and that model's pricing.
 */
namespace NorvaNo.Bootstrap.Core.Environment;

public sealed record PricingEntry(string Provider, string ModelId, ModelPricing Pricing);
