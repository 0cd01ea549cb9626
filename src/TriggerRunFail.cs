namespace Peltetix.SRRW
{
    // Fails the active mission, which ends the run.
    public class TriggerRunFail : SRConsoleCommand
    {
        /// <summary>
        /// The command is registered under both runfail and rf and takes no parameters.
        /// </summary>
        public TriggerRunFail() : base(true, true, true, "runfail", "runfail", "rf")
        {
        }

        protected override bool Process(out string result)
        {
            mission.TriggerMissionFail();
            result = "Run failed.";
            return true;
        }
    }
}
