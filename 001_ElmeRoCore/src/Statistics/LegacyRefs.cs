namespace ElmeRo.Core.Statistics;

/// <summary>
/// Игрок в строках устаревших считалок: подписка и долг несут его с include=player,
/// список player/info — целиком. Дата создания приходит строкой.
/// </summary>
public sealed class LegacyPerson
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Phone { get; set; }
    public string? CreatedAt { get; set; }
}

/// <summary>
/// Карта подписки в устаревших строках (include=card). Цена и срок бывают строками
/// или пустыми — тогда null.
/// </summary>
public sealed class LegacyCard
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public decimal? Price { get; set; }
    public decimal? Days { get; set; }
}
