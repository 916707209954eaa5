/*
 * Sends one text from a sender Program to a receiver Program through a MemoryStream with Weaver's
 * Send and Receive, in each advice form, and checks what the receiver gets back. Text passes when
 * the sender's level is at or above the receiver's, and comes out empty otherwise. Resent text
 * keeps the level it arrived with. Data written without advice makes the deserialize advice throw.
 */
using System;
using System.IO;
using AccessControl.Aspect.DataFlow;
using AccessControl.Example;
using AccessControl.Node.Text;
using Xunit;

namespace Security.Tests
{
    public class AccessControlTests
    {
        // One hop from sender to receiver through a stream, with the advice as the example weaves it
        private static string Pass(string form, Program sender, Program receiver, string text)
        {
            MemoryStream stream = new MemoryStream();
            Weaver.Send(form, sender, stream, new Data(text));
            // Send leaves the position at the end of what it wrote, so the read has to start again
            // from 0.
            stream.Position = 0;
            return Weaver.Receive(form, receiver, stream).Information;
        }

        [Theory]
        [InlineData("around")]
        [InlineData("before")]
        [InlineData("direct")]
        public void LabelAtOrAboveTheReceiverIsReleasedAndBelowIsWithheld(string form)
        {
            Assert.Equal(form + " up", Pass(form, new Program(3), new Program(2), form + " up"));
            Assert.Equal(form + " same", Pass(form, new Program(2), new Program(2), form + " same"));
            // With sender 1 below receiver 2 the text is withheld as an empty string, not as an
            // exception.
            Assert.Equal("", Pass(form, new Program(1), new Program(2), form + " down"));
        }

        [Fact]
        public void ResentDataKeepsTheReceivedLabelAndNewTextTheSendersLevel()
        {
            Program high = new Program(3), low = new Program(1), middle = new Program(2);
            Assert.Equal("kept", Pass("around", high, low, "kept"));
            // Low (1) resends what it got from high (3), so middle (2) still gets it. The fresh
            // text "own" from low carries level 1 and is withheld.
            Assert.Equal("kept", Pass("around", low, middle, "kept"));
            Assert.Equal("", Pass("around", low, middle, "own"));
        }

        [Fact]
        public void PlainDataOnTheStreamMakesTheDeserializeAdviceThrow()
        {
            Program node = new Program(1);
            MemoryStream stream = new MemoryStream();
            // SerializeData is called straight, so no advice wraps the Data before it goes on the
            // stream.
            node.SerializeData(stream, new Data("plain"));
            stream.Position = 0;
            Assert.Throws<InvalidCastException>(() => DataFlowAspect.SensitivityLevelDeserialize("DeserializeData", null, new object[] { stream }, node));
        }
    }
}
