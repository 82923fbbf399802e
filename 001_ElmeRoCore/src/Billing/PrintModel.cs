using System.Collections.Immutable;

namespace ElmeRo.Core.Billing;

/// <summary>A document to put on paper, made of a list of blocks.</summary>
public sealed record PrintableDocument(
    string Name,
    bool RightToLeft,
    PaperKind Paper,
    IReadOnlyList<PrintBlock> Blocks);

public abstract record PrintBlock
{
    protected PrintBlock()
    {
    }
}
