// Stands in for the aspect weaver, which can't be had here: it places DataFlowAspect's advice on each
// SerializeData and DeserializeData call of the text nodes, in the form that is asked for, and no more.
using System;
using System.IO;
using AccessControl.Aspect.DataFlow;
using AccessControl.Node.Text;

namespace AccessControl.Example
{
    public static class Weaver
    {
        // Sender writes data to the stream through the Serialize advice
        public static void Send(string form, Program sender, Stream stream, Data data)
        {
            object[] args = { stream, data };
            if (form == "around")
                DataFlowAspect.SensitivityLevelSerialize("SerializeData", null, args, sender);
            else if (form == "before")
                sender.SerializeData(stream, (Data)DataFlowAspect.SensitivityLevelSerializeBefore("SerializeData", null, args, sender));
            else
                DataFlowAspect.SensitivityLevelSerializeDirect("SerializeData", null, args, sender);
        }

        // Receiver reads data from the stream through the Deserialize advice
        public static Data Receive(string form, Program receiver, Stream stream)
        {
            object[] args = { stream };
            if (form == "around")
                return (Data)DataFlowAspect.SensitivityLevelDeserialize("DeserializeData", null, args, receiver);
            if (form == "before")
                return (Data)DataFlowAspect.SensitivityLevelDeserializeAfter("DeserializeData", receiver.DeserializeData(stream), args, receiver);
            return (Data)DataFlowAspect.SensitivityLevelDeserializeDirect("DeserializeData", null, args, receiver);
        }

        // Example <form> <text> <level> <level> [<level>...]
        static void Main(string[] args)
        {
            if (args.Length < 4 || Array.IndexOf(new[] { "around", "before", "direct" }, args[0]) < 0)
            {
                Console.WriteLine("Example around|before|direct <text> <level> <level> [<level>...]");
                return;
            }
            Data data = new Data(args[1]);
            Program sender = new Program(int.Parse(args[2]));
            for (int i = 3; i < args.Length; i++)
            {
                Program receiver = new Program(int.Parse(args[i]));
                MemoryStream stream = new MemoryStream();
                Send(args[0], sender, stream, data);
                stream.Position = 0;
                data = Receive(args[0], receiver, stream);
                Console.WriteLine("{0} > {1}", args[i], data.Information);
                sender = receiver;
            }
        }
    }
}
