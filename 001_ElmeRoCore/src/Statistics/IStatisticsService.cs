namespace ElmeRo.Core.Statistics;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The one seam every statistics screen calls, with both the V2 endpoints and the V1 equivalents
/// implemented behind it, mapped onto one result type.
/// </summary>
public interface IStatisticsService
{
    /// <summary>True when the active flavor answers the V2 endpoints.</summary>
    bool IsV2 { get; }

    /// <summary>True when staff figures can be read.</summary>
    bool SupportsStaff { get; }

    /// <summary>True when PDF export is available.</summary>
    bool SupportsPdf { get; }

    /// <summary>The headline block plus the KPIs, one payload.</summary>
    Task<StatsOverview> GetOverviewAsync(StatsParams p, CancellationToken ct = default);

    /// <summary>Player counts per cell.</summary>
    Task<IReadOnlyList<PlayersPoint>> GetPlayersSeriesAsync(StatsParams p, CancellationToken ct = default);

    /// <summary>Sold / Expired per cell.</summary>
    Task<IReadOnlyList<SubscriptionsPoint>> GetSubscriptionsSeriesAsync(StatsParams p, CancellationToken ct = default);

    /// <summary>Revenue per cell.</summary>
    Task<IReadOnlyList<RevenuePoint>> GetRevenueSeriesAsync(StatsParams p, CancellationToken ct = default);

    /// <summary>Revenue by card over the window.</summary>
    Task<IReadOnlyList<ByCardRow>> GetByCardAsync(StatsParams p, CancellationToken ct = default);

    /// <summary>Debt figures over the window.</summary>
    Task<DebtStats> GetDebtsAsync(StatsParams p, CancellationToken ct = default);

    /// <summary>Per-staff figures. Relevant only when <see cref="SupportsStaff"/>.</summary>
    Task<IReadOnlyList<StaffRow>> GetStaffAsync(StatsParams p, CancellationToken ct = default);

    /// <summary>The "expiring soon" table.</summary>
    Task<ExpiringPage> GetExpiringAsync(int days, int page, int perPage, CancellationToken ct = default);

    /// <summary>Renews one expiring row.</summary>
    Task RenewAsync(ExpiringRow row, CancellationToken ct = default);

    /// <summary>Downloads the PDF for the window.</summary>
    Task<byte[]> GetPdfAsync(StatsParams p, CancellationToken ct = default);

    /// <summary>Drops every cached point under this service.</summary>
    void Invalidate();

    /// <summary>
    /// Raised after the underlying figures change, so an open page can re-read them.
    /// </summary>
    event EventHandler? Changed;
}
