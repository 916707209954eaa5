using System;

namespace AccessControl.Node.Text
{
    /// <summary>
    /// The text a node sends; serializable so that it, or the DataWrapper in its place, goes on the stream.
    /// </summary>
    [Serializable]
    public class Data
    {
        private string information;

        public Data(string information)
        {
            this.information = information;
        }

        public string Information
        {
            get { return information; }
        }
    }
}
