namespace ElmeRo.Core.ViewModels.Statistics
{
    using System;
    using System.Collections.Generic;
    using CommunityToolkit.Mvvm.ComponentModel;
    using ElmeRo.Core.Localization;

    /// <summary>One headline metric with its period-over-period delta.</summary>
    public sealed partial class KpiViewModel : ObservableObject
    {
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(NumericValue))]
        private decimal? _value;

        public KpiViewModel(string key, string labelKey, string icon, string accent, KpiFormat format = KpiFormat.Count, bool invert = false, string? link = null)
        {
            this.Key = key;
            this.LabelKey = labelKey;
            this.Icon = icon;
            this.Accent = accent;
            this.Format = format;
            this.Invert = invert;
            this.Link = link;
        }

        /// <summary>Stable metric key.</summary>
        public string Key { get; }

        public string LabelKey { get; }

        public string Icon { get; }

        /// <summary>Stat accent token.</summary>
        public string Accent { get; }

        public KpiFormat Format { get; }

        /// <summary>A rising value is <em>bad</em> – so a rise tones the arrow down.</summary>
        public bool Invert { get; }

        /// <summary>Optional route this KPI links to, or <c>null</c> when there is none.</summary>
        public string? Link { get; }

        public bool HasLink => this.Link != null;

        [ObservableProperty]
        private string _label = string.Empty;

        [ObservableProperty]
        private string _display = "—";

        [ObservableProperty]
        private bool _isLoading = true;

        [ObservableProperty]
        private bool _showDelta;

        [ObservableProperty]
        private decimal? _delta;

        [ObservableProperty]
        private string _deltaText = "—";

        [ObservableProperty]
        private string? _deltaLabel;

        [ObservableProperty]
        private DeltaTone _tone;

        [ObservableProperty]
        private DeltaTrend _trend;

        /// <summary>Series for the sparkline (may be empty until it arrives).</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasSpark))]
        private IReadOnlyList<double> _spark = Array.Empty<double>();

        /// <summary>
        /// A null value reads as 0 here, so bindings to the numeric form never see null.
        /// </summary>
        public double NumericValue => (double)(this.Value ?? 0);

        /// <summary>
        /// A sparkline needs at least two points to draw a line, so a single value counts as no
        /// spark.
        /// </summary>
        public bool HasSpark => this.Spark.Count >= 2;

        /// <summary>Renders the current value – money formatted as money, everything else as a number.</summary>
        public void Set(decimal? value, ILocalizer loc)
        {
            this.Value = value;
            // A null value shows the localized dash, while the field initializer holds a literal
            // dash until the first Set.
            this.Display = value == null ? loc["Dash"] : this.Format == KpiFormat.Money ? Overview.Formatters.Money(value, loc) : Overview.Formatters.Number(value);
        }

        /// <summary>Fills the delta line. A <c>null</c> <paramref name="delta"/> shows a dash with a flat trend and neutral tone.</summary>
        public void SetDelta(bool show, decimal? delta, string label)
        {
            this.ShowDelta = show;
            this.Delta = delta;
            this.DeltaLabel = label;
            // The label is stored even when there is no delta, so the caption can still render
            // beside the dash.
            if (delta == null)
            {
                this.DeltaText = "—";
                this.Trend = DeltaTrend.Flat;
                this.Tone = DeltaTone.Neutral;
                return;
            }

            this.DeltaText = FormatPct(delta.Value, true);
            this.Trend = delta > 0 ? DeltaTrend.Up : delta < 0 ? DeltaTrend.Down : DeltaTrend.Flat;

            // "Rising is bad" inverts which direction earns the red.
            this.Tone = delta == 0 ? DeltaTone.Neutral : delta > 0 != this.Invert ? DeltaTone.Good : DeltaTone.Bad;
        }

        /// <summary>
        /// The sign is added only for positive values because ToString already prints the minus; up
        /// to ten decimals, invariant culture, so 12.5 gives "+12.5%" and 3 gives "3%" on any
        /// locale.
        /// </summary>
        public static string FormatPct(decimal v, bool signed = false) => (signed && v > 0 ? "+" : string.Empty) + v.ToString("0.##########", System.Globalization.CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>Loaded/empty/error state of a chart panel.</summary>
    public sealed partial class PanelState : ObservableObject
    {
        public PanelState()
        {
        }

        /// <summary>True once the panel has finished a load; reset by <see cref="Clear"/>.</summary>
        public bool Loaded { get; private set; }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowContent), nameof(ShowEmpty), nameof(ShowError))]
        private bool _isLoading = true;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowContent), nameof(ShowEmpty), nameof(ShowError))]
        private bool _isEmpty;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowContent), nameof(ShowEmpty), nameof(ShowError))]
        private string? _error;

        public bool ShowError => !this.IsLoading && this.Error != null;

        /// <summary>
        /// Error takes precedence over empty, and both are hidden while loading, so at most one of
        /// the three Show flags is true.
        /// </summary>
        public bool ShowEmpty => !this.IsLoading && this.Error == null && this.IsEmpty;

        public bool ShowContent => !this.IsLoading && this.Error == null && !this.IsEmpty;

        /// <summary>Flips to the loading overlay only on the <em>first</em> load, so later refreshes don't flash a spinner over a live chart.</summary>
        public void Begin()
        {
            if (!this.Loaded)
            {
                this.IsLoading = true;
            }
        }

        /// <summary>
        /// IsLoading is cleared last, after Error and IsEmpty are in place.
        /// </summary>
        public void Succeed(bool empty)
        {
            this.Loaded = true;
            this.Error = null;
            this.IsEmpty = empty;
            this.IsLoading = false;
        }

        /// <summary>
        /// IsEmpty is left as it was; ShowError still wins because Error is non-null.
        /// </summary>
        public void Fail(string message)
        {
            this.Loaded = true;
            this.Error = message;
            this.IsLoading = false;
        }

        /// <summary>
        /// Resets to an empty, not-loading panel and clears Loaded, so the next Begin shows the
        /// spinner again.
        /// </summary>
        public void Clear()
        {
            this.Loaded = false;
            this.Error = null;
            this.IsEmpty = true;
            this.IsLoading = false;
        }
    }

    /// <summary>One line on a trend chart. <paramref name="Values"/> aligns index-for-index with the chart's labels.</summary>
    public sealed record ChartSeries(string Key, string Label, IReadOnlyList<double> Values, string Color, bool Dashed = false);

    /// <summary>A generic time-series payload — the chart panels' rendering contract.</summary>
    public sealed record ChartData(ChartKind Kind, IReadOnlyList<string> Labels, IReadOnlyList<ChartSeries> Series, bool Money = false)
    {
        /// <summary>
        /// Shared empty instance; its lists are empty arrays, so HasData is false.
        /// </summary>
        public static readonly ChartData Empty = new(ChartKind.Lines, Array.Empty<string>(), Array.Empty<ChartSeries>());

        /// <summary>
        /// Labels and series both need at least one entry; a label list with no series is still no
        /// data.
        /// </summary>
        public bool HasData => this.Labels.Count > 0 && this.Series.Count > 0;
    }
}
