namespace CoreLibraries.Controls
{
    /// <summary>
    /// Progress report of a long-running image job.
    /// </summary>
    public class ProgressStatus
    {
        public string Status { get; set; }

        public double Percentage { get; set; }
    }
}
