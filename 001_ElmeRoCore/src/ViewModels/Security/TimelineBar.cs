using CommunityToolkit.Mvvm.ComponentModel;

namespace ElmeRo.Core.ViewModels.Security;

public sealed record TimelineBar(string Bucket, int Count, double Ratio,
    string Label = "")
{
    /// <summary>
    /// An empty label falls back to the bucket, e.g. "Mon · 5".
    /// </summary>
    public string Tip => $"{(Label == "" ? Bucket : Label)} · {Count}";

    // Bar height: ratio scaled to 56, rounded, min 2
    public double Height => Math.Max(2, Math.Round(Ratio * 56));
}
