namespace TALTALOR.Common.State
{
    /// <summary>The life-cycle state a component reports.</summary>
    public enum CustomModuleState
    {
        Initialize,
        Shutdown
    }
}
