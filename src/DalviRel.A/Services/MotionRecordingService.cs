/*
 * Records batches of motions only while InRecording is set. Each batch is kept as one
 * MotionRecordingHelper. Save writes the whole list as indented JSON. Load replaces it, and
 * enumeration then yields the loaded records in file order.
 */
using DalviRel.I.Services.DomainServices;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace DalviRel.A.Services
{
    /// <summary>
    /// Keeps the motions run while InRecording, one MotionRecordingHelper each; saves and loads them as a JSON file.
    /// </summary>
    public class MotionRecordingService : IMotionRecordingService
    {
        private List<MotionRecordingHelper> records_ = new List<MotionRecordingHelper>();

        public bool InRecording { get; set; }

        /// <summary>
        /// Clear is the only call that empties the list in place, so records build up across
        /// recording sessions until it is called.
        /// </summary>
        public void Clear()
        {
            records_.Clear();
        }

        public void Record(List<string> motionGUIDs, List<string> deviceIDs, List<string> axisIndexes, List<string> motionConfigs)
        {
            if (!InRecording)
                return;
            // Each list is copied, so a caller that reuses or edits its lists after Record leaves
            // the stored record unchanged.
            records_.Add(new MotionRecordingHelper
            {
                MotionGUIDs = new List<string>(motionGUIDs),
                DeviceIDs = new List<string>(deviceIDs),
                AxisIndexes = new List<string>(axisIndexes),
                MotionConfigs = new List<string>(motionConfigs)
            });
        }

        public void Save(string fileName)
        {
            File.WriteAllText(fileName, JsonConvert.SerializeObject(records_, Formatting.Indented));
        }

        public void Load(string fileName)
        {
            // The list is replaced, not appended to, so anything recorded before Load is gone.
            records_ = JsonConvert.DeserializeObject<List<MotionRecordingHelper>>(File.ReadAllText(fileName));
        }

        public IEnumerator<MotionRecordingHelper> GetEnumerator()
        {
            return records_.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
