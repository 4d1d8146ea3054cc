namespace AlgoAdeAt25.AlgoAt25SF081
{
    /// <summary>
    /// Device information block of the AT25SF081 report (CollectDeviceInfo); it carries no fields yet.
    /// </summary>
    public class AlgoAt25Info
    {
    }
}
