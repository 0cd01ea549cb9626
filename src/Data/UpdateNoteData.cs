namespace Peltetix.SRRW.Data
{
    // One entry of the title screen's update notes; the texts are ids into the update note strings.
    [System.Serializable]
    public class UpdateNoteData : GameElementData
    {
        /// <summary>
        /// Each headerN goes with its bodyN, giving three sections after the title and blurb.
        /// </summary>
        public string title;
        public string blurb;
        public string header1;
        public string body1;
        public string header2;
        public string body2;
        public string header3;
        public string body3;
    }
}
