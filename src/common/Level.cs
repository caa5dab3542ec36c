namespace common
{
    /// <summary>
    /// How loud a figure is drawn. The numeric values are the indexes into Settings.Palette and
    /// the level numbers of Metrics' segments.
    /// </summary>
    enum Level
    {
        Normal = 0,
        Warn = 1,
        Critical = 2,
    }
}
