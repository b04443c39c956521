namespace NorvaNo.Bootstrap.Core.Walkthroughs;

public sealed class InvalidWalkthroughDefinitionException : Exception
{
    public InvalidWalkthroughDefinitionException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Static validation for <see cref="WalkthroughDefinition" />: enforces the
/// required-field and value rules before a definition is written to disk
/// or handed off to the walkthrough helper process.
/// </summary>
public static class WalkthroughValidation
{
    /// <summary>
    /// Validates <paramref name="definition" />:
    /// <list type="bullet">
    /// <item> <c>id</c>, <c>title</c> required, non-empty </item>
    /// <item> <c>steps</c> required, length >= 1 </item>
    /// <item> each step: <c>id</c>, <c>title</c> required, non-empty </item>
    /// <item> a step's <c>link</c> (if present): <c>url</c> required, non-empty, and
    /// must parse via <see cref="Uri" /> as absolute with an
    /// <see cref="Uri.Scheme" /> of <c>http</c> or <c>https</c> </item>
    /// <item> an <c>input</c>'s <c>kind</c> must be exactly "text" or "secret" </item>
    /// <item> an <c>input</c>'s <c>key</c> must be a non-empty, non-whitespace string </item>
    /// </list>
    /// Throws <see cref="InvalidWalkthroughDefinitionException" /> describing the
    /// first violation found.
    /// </summary>
    public static void Validate(WalkthroughDefinition definition)
    {
        // A null definition throws ArgumentNullException, not
        // InvalidWalkthroughDefinitionException.
        ArgumentNullException.ThrowIfNull(definition);

        // Whitespace-only strings count as missing, here and for every other required field.
        if (string.IsNullOrWhiteSpace(definition.Id))
            throw new InvalidWalkthroughDefinitionException("Walkthrough id is required.");

        if (string.IsNullOrWhiteSpace(definition.Title))
            throw new InvalidWalkthroughDefinitionException("Walkthrough title is required.");

        // Steps is read without a null check, so a null list throws NullReferenceException rather
        // than the validation exception.
        if (definition.Steps.Count == 0)
            throw new InvalidWalkthroughDefinitionException(
                $"Walkthrough '{definition.Id}' has no steps.");

        // Checking stops at the first bad step; later steps are not examined and duplicate step
        // ids or input keys are not detected.
        for (var i = 0; i < definition.Steps.Count; i++)
        {
            var step = definition.Steps[i];

            // The index is used in the message because the step has no usable id to name it by.
            if (string.IsNullOrWhiteSpace(step.Id))
                throw new InvalidWalkthroughDefinitionException(
                    $"Step {i} in walkthrough '{definition.Id}' is missing an id.");

            if (string.IsNullOrWhiteSpace(step.Title))
                throw new InvalidWalkthroughDefinitionException(
                    $"Step '{step.Id}' is missing a title.");

            if (step.Link is { } link)
                ValidateLinkUrl(link, step.Id);

            if (step.Input is { } input)
            {
                if (string.IsNullOrWhiteSpace(input.Key))
                    throw new InvalidWalkthroughDefinitionException(
                        $"Input on step '{step.Id}' is missing a key.");

                // Case-sensitive and exact: "Text" or a null kind is rejected.
                if (input.Kind is not ("text" or "secret"))
                    throw new InvalidWalkthroughDefinitionException(
                        $"Input on step '{step.Id}' has unsupported kind '{input.Kind}'. " +
                        $"Expected 'text' or 'secret'.");
            }
        }
    }

    private static void ValidateLinkUrl(WalkthroughLink link, string stepId)
    {
        if (string.IsNullOrWhiteSpace(link.Url))
            throw new InvalidWalkthroughDefinitionException(
                $"Link on step '{stepId}' has an empty url.");

        // Requiring an absolute URI rejects relative paths such as "/docs" before the scheme is
        // checked.
        if (!Uri.TryCreate(link.Url, UriKind.Absolute, out var uri))
            throw new InvalidWalkthroughDefinitionException(
                $"Link url '{link.Url}' on step '{stepId}' is not a valid absolute URI.");

        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidWalkthroughDefinitionException(
                $"Link url '{link.Url}' on step '{stepId}' uses disallowed scheme '{uri.Scheme}'. " +
                $"Only http and https are permitted.");
    }
}
