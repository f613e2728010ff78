namespace lannenor {
    /// <summary>
    /// Tells whether strings are returned with or without filtering.
    /// </summary>
    internal enum SolutionOptions {
        UnfilteredAsString = 0,
        FilteredAsString = 1,
        activeKeywords = UnfilteredAsString,
        optionsCache = FilteredAsString
    }
}
