/*
 * Serializable setup for a map: which map to use, the initial tasks and mission logic, and the
 * starting area and task.
 */
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Data
{
    [System.Serializable]
    public class MapAssemblyData : GameElementData
    {
        public string map;
        public string[] initialTasks;
        public  string[] initialMissionLogic;
        public string startingArea;
        public string startingTask;

    }
}
