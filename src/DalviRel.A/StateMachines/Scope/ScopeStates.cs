namespace DalviRel.A.StateMachines
{
    /// <summary>The states of the oscilloscope's sampling.</summary>
    public enum ScopeStates
    {
        Init,
        Running,
        Stopping,
        Stopped
    }

    /// <summary>
    /// PrepareStop leads from Running to Stopping. StopDone reaches Stopped from either of them.
    /// </summary>
    public enum ScopeStateTriggers
    {
        Start,
        PrepareStop,
        StopDone
    }
}
