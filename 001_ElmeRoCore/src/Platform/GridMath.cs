namespace ElmeRo.Core.Platform;

/// <summary>
/// Число колонок сетки карточек: по ширине
/// floor((width + spacing) / (minItemWidth + spacing)) в пределах maxColumns и count,
/// затем уменьшение, пока число строк от этого не меняется.
/// </summary>
public static class GridMath
{
   public static int Columns(double width, double minItemWidth, double spacing, int maxColumns, int count)
   {
      // An empty grid still reports one column, so callers never divide by zero.
      if (count <= 0) return 1;
      // An unmeasured width (infinite, NaN or not positive) takes as many columns as maxColumns
      // and count allow.
      var cols = double.IsInfinity(width) || double.IsNaN(width) || width <= 0
         ? Math.Min(maxColumns, count)
         : (int)Math.Floor((width + spacing) / (minItemWidth + spacing));
      cols = Math.Max(1, Math.Min(Math.Min(cols, maxColumns), count));
      var rows = (count + cols - 1) / cols;
      while (cols > 1 && (count + cols - 2) / (cols - 1) == rows) cols--;
      return cols;
   }
}
