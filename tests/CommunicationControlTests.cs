using System;
using System.Collections.Concurrent;
using Agilent.TMFramework.Connectivity;
using Xunit;

// The pipe has one fixed name, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CommunicationControlTests
{
    const string Ping = "ping";

    /// <summary>
    /// A client and what it has received; Next skips the pings that Connect sends.
    /// </summary>
    sealed class Inbox : IDisposable
    {
        public readonly BlockingCollection<string> Messages = new BlockingCollection<string>();
        readonly CommunicationControl m_client;

        public Inbox()
        {
            m_client = new CommunicationControl(CommunicationControl.ConnectType.Client, Messages.Add);
        }

        public string Next()
        {
            string message;
            do
                Assert.True(Messages.TryTake(out message, 10000), "no message within 10 s");
            while (message == Ping);
            return message;
        }

        public void Dispose()
        {
            m_client.Dispose();
        }
    }

    static CommunicationControl NewServer()
    {
        return new CommunicationControl(CommunicationControl.ConnectType.Server, message => { });
    }

    // A client's constructor can return before the server has registered its connection, so
    // this pings until the new client has received one.
    static Inbox Connect(CommunicationControl server)
    {
        Inbox inbox = new Inbox();
        for (int i = 0; ; i++)
        {
            Assert.True(i < 100, "the client never received a ping");
            server.WriteToClients(Ping);
            if (inbox.Messages.TryTake(out _, 100))
                return inbox;
        }
    }

    [Fact]
    public void EveryClientReceivesEveryMessageInOrder()
    {
        using CommunicationControl server = NewServer();
        using Inbox first = Connect(server), second = Connect(server);
        // The second message is longer than a read's buffer, so it arrives in pieces.
        string longer = new string('x', 2500);
        server.WriteToClients("one");
        server.WriteToClients(longer);
        foreach (Inbox inbox in new[] { first, second })
        {
            Assert.Equal("one", inbox.Next());
            Assert.Equal(longer, inbox.Next());
        }
    }

    [Fact]
    public void MessageWrittenBeforeAnyClientReachesTheFirstClient()
    {
        using CommunicationControl server = NewServer();
        server.WriteToClients("held");
        using Inbox first = new Inbox();
        Assert.Equal("held", first.Next());
    }

    [Fact]
    public void ClientThatWentAwayIsDroppedAndTheOtherStillReceives()
    {
        using CommunicationControl server = NewServer();
        using Inbox kept = Connect(server);
        Connect(server).Dispose();
        server.WriteToClients("one");
        server.WriteToClients("two");
        Assert.Equal("one", kept.Next());
        Assert.Equal("two", kept.Next());
    }

    [Fact]
    public void ClientWithNoServerReturnsAndDisposes()
    {
        new Inbox().Dispose();
    }

    [Fact]
    public void ServerDisposesWithClientsConnectedAndOnlyOnce()
    {
        CommunicationControl server = NewServer();
        using Inbox first = Connect(server), second = Connect(server);
        server.Dispose();
        server.Dispose();
    }
}
