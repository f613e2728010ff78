namespace lannenor {
    /// <summary>
    /// Tells whether a message belongs to an EMF job or to a raw (TSPrintRDR) job.
    /// </summary>
    internal enum SolutionOptions {
        EmfJob = 0,
        RawJob = 1
    }
}
