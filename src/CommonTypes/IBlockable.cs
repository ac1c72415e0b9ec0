namespace BelraVex.ObmeRix.CommonTypes
{
    /// <summary>
    /// A task that may not start while others it waits for are running.
    /// </summary>
    public interface IBlockable
    {
        bool IsBlocked { get; }
    }

    /// <summary>
    /// A task with a relative cost.
    /// </summary>
    public interface IWeighted
    {
        uint Weight { get; }
    }
}
