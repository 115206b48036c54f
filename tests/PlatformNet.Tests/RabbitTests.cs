using PlatformNet.Conn.Rabbit;
using System;
using System.Threading.Tasks;
using Xunit;

namespace PlatformNet.Tests
{
    public class RabbitTests
    {
        [Fact]
        public async Task SentMessageIsReceivedFromItsQueue()
        {
            Rabbit rabbit = new Rabbit("127.0.0.1", 5672, "admin", "public");
            string queue = "test." + Guid.NewGuid().ToString("N");
            // A unique queue name plus AutoDelete, so the queue goes away once it is no longer
            // used.
            rabbit.Send(new RabbitMessage { QueueName = queue, MessageBody = "hello 你好", AutoDelete = true });
            Assert.Equal("hello 你好", await rabbit.Receive(queue));
        }

        [Fact]
        public async Task ReceiveReturnsNullWhenNoBrokerAnswers()
        {
            // Port 1 has no broker. Receive gives null instead of throwing.
            Assert.Null(await new Rabbit("127.0.0.1", 1, "admin", "public").Receive("test"));
        }
    }
}
