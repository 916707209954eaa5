using System;
using System.Reflection;
using System.IO;
using AccessControl.Node.Text;


namespace AccessControl.Aspect.DataFlow
{

    /// <summary>
    /// Must stay serializable because the wrapper itself is written to the stream in place of Data,
    /// carrying the label across nodes.
    /// </summary>
    [Serializable]
    public class DataWrapper : Data
    {
        /// <summary>
        /// Public field and property share one value; the label travels with the serialized object.
        /// </summary>
        public int sensitivityLevel;

        public DataWrapper(string information, int sensitivityLevel)
            : base(information)
        {
            // The label is any int; higher means more sensitive, compared with >= against the
            // receiver's SecurityLevel.
            this.SensitivityLevel = sensitivityLevel;
        }

        public DataWrapper(Data data, int sensitivityLevel)
            : base(data.Information)
        {
            this.SensitivityLevel = sensitivityLevel;
        }

        public int SensitivityLevel
        {
            get { return sensitivityLevel; }
            set { this.sensitivityLevel = value; }
        }
    }



    /// <summary>
    /// Advice methods share one static receivedData, so only the most recently released data is
    /// remembered, across all Program instances in the process.
    /// </summary>
    public class DataFlowAspect
    {
        //Object that will hold the received data for persistence purposes between disparate calls
        private static DataWrapper receivedData;


        /**
        * Advice A: Serialize Data
        * -inserts at beginning of method call body
        * -OBJECT_THIS is target (Program), Params[] is parameters (Stream and Data)
        **/
        public static object SensitivityLevelSerialize(string member, object ResultVal, object[] Params,
            object OBJECT_THIS)
        {
            //Get target object reference
            var type = OBJECT_THIS.GetType();
            // GetMethod finds only a public instance member with this name; if it is overloaded
            // this throws AmbiguousMatchException, and if absent method is null and Invoke below
            // throws.
            var method = type.GetMethod(member, BindingFlags.Public | BindingFlags.Instance);

            //Cast sender object reference to Program
            Program sender = (Program)OBJECT_THIS;

            //Cast data parameter to Data
            Data data = (Data)Params[1];

            //Next, check whether there is data on the heap (receivedData stored from a scope elsewhere)
            //If so check whether the data from the receivedData is the same as the data here (which is a String)
            //If so, update the "local" dataSensitivityLevel with the one from the received data
            int localDataSensitivityLevel = sender.SecurityLevel;
            // Matching is by Information text alone, so any outgoing data whose string equals the
            // last released data inherits that data's label, not the sender's level.
            if (receivedData != null && receivedData.Information.Equals(data.Information))
            {
                // Keeping the received label on re-send stops a higher-level node from relabelling
                // data it was given; without this the data would leave with the sender's own
                // level.
                localDataSensitivityLevel = receivedData.SensitivityLevel;
            }

            //Create a new data object (that wraps around the existing Data type) to contain the sensitivity level
            Params[1] = new DataWrapper(data, localDataSensitivityLevel);

            //Invoke the target method with the wrapped data and return its result
            return method.Invoke(OBJECT_THIS, Params);
        }


        /**
        * Advice A2: Serialize Data (Before)
        * -inserts at beginning of method call body
        * -OBJECT_THIS is target (Program), Params[] is parameters (Stream and Data)
        **/
        public static object SensitivityLevelSerializeBefore(string member, object ResultVal, object[] Params,
            object OBJECT_THIS)
        {
            //Cast sender object reference to Program
            Program sender = (Program)OBJECT_THIS;

            //Cast data parameter to Data
            Data data = (Data)Params[1];

            //Next, check whether there is data on the heap (receivedData stored from a scope elsewhere)
            //If so check whether the data from the receivedData is the same as the data here (which is a String)
            //If so, update the "local" dataSensitivityLevel with the one from the received data
            int localDataSensitivityLevel = sender.SecurityLevel;
            // Same rule as in SensitivityLevelSerialize: an equal Information string adopts the
            // remembered label.
            if (receivedData != null && receivedData.Information.Equals(data.Information))
            {
                localDataSensitivityLevel = receivedData.SensitivityLevel;
            }

            //Create a new data object (that wraps around the existing Data type) to contain the sensitivity level
            return new DataWrapper(data, localDataSensitivityLevel);
        }


        /**
        * Advice A3: Serialize Data (Direct)
        * -inserts at beginning of method call body
        * -OBJECT_THIS is target (Program), Params[] is parameters (Stream and Data)
        **/
        public static object SensitivityLevelSerializeDirect(string member, object ResultVal, object[] Params,
            object OBJECT_THIS)
        {
            //Cast sender object reference to Program
            Program sender = OBJECT_THIS as Program;
            // The as-cast yields null for a non-Program target, so this line throws
            // NullReferenceException in that case.
            int localDataSensitivityLevel = sender.SecurityLevel;

            //Cast data parameter to Data
            Data data = (Data)Params[1];

            //Next, check whether there is data on the heap (receivedData stored from a scope elsewhere)
            //If so check whether the data from the receivedData is the same as the data here (which is a String)
            //If so, update the "local" dataSensitivityLevel with the one from the received data
            if (receivedData != null && receivedData.Information.Equals(data.Information))
            {
                localDataSensitivityLevel = receivedData.SensitivityLevel;
            }

            //Create a new data object (that wraps around the existing Data type) to contain the sensitivity level and serialize
            //the DataWrapper (inherits from Data) object to the provided Stream
            sender.SerializeData((Stream)Params[0], new DataWrapper(data, localDataSensitivityLevel));

            // Serialization is done here directly, so there is no result to pass back.
            return null;
        }


        /**
        * Advice B: Deserialize Data
        * -inserts at end of method call body
        * -OBJECT_THIS is target (Program), Params[] is parameters (Stream)
        **/
        public static object SensitivityLevelDeserialize(string member, object ResultVal, object[] Params,
            object OBJECT_THIS)
        {

            //Get target object reference
            var type = OBJECT_THIS.GetType();
            // Same lookup rule as in SensitivityLevelSerialize: the member must be a single public
            // instance method.
            var method = type.GetMethod(member, BindingFlags.Public | BindingFlags.Instance);

            //Cast sender object object reference to Program
            Program sender = (Program)OBJECT_THIS;
            // Read before deserializing so the comparison uses the receiver's level at call time.
            int receiverSensitivityLevel = sender.SecurityLevel;

            //Deserialize the passed in Stream to get the data object
            DataWrapper receivedData = (DataWrapper)method.Invoke(OBJECT_THIS, Params);
            // The cast requires the sender to have written a DataWrapper; a plain Data on the
            // stream throws InvalidCastException here.
            int decodedSensitivityLevel = receivedData.SensitivityLevel;

            //Based on reference to receiving Program check whether the receiving Program is allowed to modify data based on security label
            if (decodedSensitivityLevel >= receiverSensitivityLevel)
            {
                //Store the data extracted from the data flowing in
                DataFlowAspect.receivedData = receivedData;

                // A fresh Data is returned so the caller never receives the label itself, while
                // the stored wrapper keeps it for later sends.
                return new Data(receivedData.Information);
            }
            else
            {
                //Return empty data
                return new Data("");
            }
        }


        /**
        * Advice B2: Deserialize Data (After)
        * -inserts at end of method call body
        * -OBJECT_THIS is target (Program), Params[] is parameters (Stream)
        **/
        public static object SensitivityLevelDeserializeAfter(string member, object ResultVal, object[] Params,
            object OBJECT_THIS)
        {
            //Cast sender object object reference to Program
            Program sender = (Program)OBJECT_THIS;
            // The receiver's own level is the threshold; data with a label of exactly this level
            // is released.
            int receiverSensitivityLevel = sender.SecurityLevel;

            //Take the deserialized data object from the method result
            DataWrapper receivedData = (DataWrapper)ResultVal;
            // ResultVal must already be a DataWrapper; a null result throws NullReferenceException
            // here.
            int decodedSensitivityLevel = receivedData.SensitivityLevel;

            //Based on reference to receiving Program check whether the receiving Program is allowed to modify data based on security label
            if (decodedSensitivityLevel >= receiverSensitivityLevel)
            {
                //Store the data extracted from the data flowing in
                DataFlowAspect.receivedData = receivedData;

                return new Data(receivedData.Information);
            }
            else
            {
                //Return empty data
                return new Data("");
            }
        }


        /**
        * Advice B3: Deserialize Data (Direct)
        * -inserts at end of method call body
        * -OBJECT_THIS is target (Program), Params[] is parameters (Stream)
        **/
        public static object SensitivityLevelDeserializeDirect(string member, object ResultVal, object[] Params,
            object OBJECT_THIS)
        {
            //Cast sender object object reference to Program
            Program sender = OBJECT_THIS as Program;
            // As with the serialize variant, a non-Program target gives null and throws here.
            int receiverSensitivityLevel = sender.SecurityLevel;

            //Deserialize the passed in Stream to get the data object
            DataWrapper receivedData = (DataWrapper)sender.DeserializeData((Stream)Params[0]);
            // Example: label 3 reaching a receiver at level 2 is released; label 1 at level 2
            // yields empty data and receivedData is left unchanged.
            int decodedSensitivityLevel = receivedData.SensitivityLevel;

            //Based on reference to receiving Program check whether the receiving Program is allowed to modify data based on security label
            if (decodedSensitivityLevel >= receiverSensitivityLevel)
            {
                //Store the data extracted from the data flowing in
                DataFlowAspect.receivedData = receivedData;

                return new Data(receivedData.Information);
            }
            else
            {
                //Return empty data
                return new Data("");
            }
        }
    }
}
