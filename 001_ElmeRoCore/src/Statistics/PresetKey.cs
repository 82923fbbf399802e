namespace ElmeRo.Core.Statistics;

/// <summary>Which preset chip is active. <see cref="Custom"/> means the two date inputs own the range.</summary>
public enum PresetKey
{
    /// <summary>Local today.</summary>
    Today,

    /// <summary>The trailing seven days.</summary>
    Last7Days,

    /// <summary>The trailing thirty days.</summary>
    Last30Days,

    /// <summary>Local calendar month to date.</summary>
    ThisMonth,

    /// <summary>The previous local calendar month.</summary>
    LastMonth,

    /// <summary>Local calendar year to date.</summary>
    Year,

    /// <summary>The two date inputs.</summary>
    Custom,
}
