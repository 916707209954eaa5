using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace AccessControl.Node.Text
{
    /// <summary>
    /// The text node: it writes Data to a stream and reads it back; DataFlowAspect's advice is applied
    /// around both calls.
    /// </summary>
    public class Program
    {
        private int securityLevel;

        public Program(int securityLevel)
        {
            this.securityLevel = securityLevel;
        }

        public int SecurityLevel
        {
            get { return securityLevel; }
        }

        // Writes the Data object to the stream
        public void SerializeData(Stream stream, Data data)
        {
            new BinaryFormatter().Serialize(stream, data);
        }

        // Reads one Data object back from the stream
        public Data DeserializeData(Stream stream)
        {
            return (Data)new BinaryFormatter().Deserialize(stream);
        }
    }
}
