namespace BuildVirtualizer
{
    /// <summary>
    /// One &lt;Mapping&gt; of the team project's mapping file: builds of BuildType run on BuildMachine.
    /// </summary>
    public class Mapping
    {
        public string BuildType { get; set; }
        public string BuildMachine { get; set; }
    }
}
